using System.Collections;
using System.Collections.Generic;
using System.Xml;
using Microsoft.Office.Core;
using Excel = Microsoft.Office.Interop.Excel;

namespace Nortadex.AddIn.Tests
{
    /// <summary>A workbook of the tests' own: its custom XML parts held in memory, as Excel keeps them.</summary>
    public sealed class TestWorkbook : Excel.Workbook
    {
        public XmlParts Parts { get; } = new XmlParts();
        public string Name => "Classeur1.xlsx";
        public string FullName => "/tmp/Classeur1.xlsx";
        public Excel.Sheets Sheets => null;
        public Excel.Windows Windows => null;
        public CustomXMLParts CustomXMLParts => Parts;

        public sealed class XmlParts : CustomXMLParts
        {
            internal readonly List<Part> Items = new List<Part>();

            public CustomXMLPart Add(string XML = "", object SchemaCollection = null)
            {
                var part = new Part(this, XML);
                Items.Add(part);
                return part;
            }

            // The workbook's parts as a copy, so a part deleted while enumerating does not break it.
            public IEnumerator GetEnumerator() => new List<Part>(Items).GetEnumerator();
        }

        public sealed class Part : CustomXMLPart
        {
            private readonly XmlParts _owner;

            internal Part(XmlParts owner, string xml)
            {
                _owner = owner;
                XML = xml;
                var doc = new XmlDocument();
                doc.LoadXml(xml);
                NamespaceURI = doc.DocumentElement.NamespaceURI;
            }

            public string NamespaceURI { get; }
            public string XML { get; }
            public void Delete() => _owner.Items.Remove(this);
        }
    }
}
