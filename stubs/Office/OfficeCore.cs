// Stand-in for the Office core types (Microsoft.Office.Core, stdole) that Excel hands the add-in:
// custom XML parts stored in a workbook and the control passed to ribbon callbacks. Office is a
// host program these machines lack; only the members the add-in calls are declared, and Office,
// or a test's own objects, implement them.

namespace Microsoft.Office.Core
{
    /// <summary>Base of Office's dispatch objects; the add-in calls none of its members.</summary>
    public interface _IMsoDispObj
    {
    }

    /// <summary>The custom XML parts of a workbook (Workbook.CustomXMLParts).</summary>
    public interface CustomXMLParts : _CustomXMLParts
    {
    }

    /// <summary>One custom XML part: its root namespace and its XML.</summary>
    public interface CustomXMLPart
    {
        string NamespaceURI { get; }
        string XML { get; }
        void Delete();
    }

    /// <summary>The ribbon control whose callback Office calls.</summary>
    public interface IRibbonControl
    {
        string Id { get; }
        object Context { get; }
        string Tag { get; }
    }
}

namespace stdole
{
    /// <summary>A picture handed to Office (ribbon images); present so the namespace exists.</summary>
    public interface IPictureDisp
    {
    }
}
