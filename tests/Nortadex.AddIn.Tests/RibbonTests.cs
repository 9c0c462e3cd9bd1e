using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Xunit;

namespace Nortadex.AddIn.Tests
{
    /// <summary>
    /// Office finds ribbon callbacks by name at run time, so a misspelt one fails silently in
    /// Excel. The built add-in is read here, without running it.
    /// </summary>
    public class RibbonTests
    {
        [Fact]
        public void Every_callback_named_in_the_ribbon_xml_is_a_public_method_of_the_ribbon()
        {
            // CodeBase is where the tests were built; Location may be xunit's shadow copy.
            var dll = Path.Combine(Path.GetDirectoryName(new System.Uri(typeof(RibbonTests).Assembly.CodeBase).LocalPath),
                "../../../../../Nortadex.AddIn.Vsto/bin/Debug/net48/Nortadex.AddIn.Vsto.dll");
            var addIn = Assembly.LoadFrom(Path.GetFullPath(dll));
            var ribbon = addIn.GetType("Nortadex.AddIn.Vsto.Ribbon.AuditRibbon");

            var xml = XDocument.Load(addIn.GetManifestResourceStream("Nortadex.AddIn.Vsto.Ribbon.AuditRibbon.xml"));
            var callbacks = xml.Descendants().SelectMany(e => e.Attributes())
                .Where(a => new[] { "onLoad", "onAction", "getEnabled", "getPressed", "getLabel" }.Contains(a.Name.LocalName))
                .ToList();

            Assert.Equal(20, xml.Descendants().Count(e => e.Attribute("onAction") != null));
            foreach (var callback in callbacks)
            {
                var method = ribbon.GetMethod(callback.Value, BindingFlags.Public | BindingFlags.Instance);
                Assert.True(method != null, callback.Value);
                // Toggle buttons' onAction also receive the pressed state.
                var toggle = callback.Parent.Name.LocalName == "toggleButton" && callback.Name.LocalName == "onAction";
                Assert.Equal(toggle ? 2 : 1, method.GetParameters().Length);
            }
        }
    }
}
