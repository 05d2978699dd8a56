/*
 * Checks that the ribbon XML parses, and that every callback it names exists on TableGisRibbon as
 * a public instance method. Each method must have the return type and single parameter type that
 * Excel expects for its attribute. The market group must also be present.
 */
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using ExcelDna.Integration.CustomUI;
using Xunit;

namespace NorleRix.Tests
{
    public class RibbonTests
    {
        [Fact]
        public void CustomUI_ParsesAndEveryCallbackExistsWithExcelsSignature()
        {
            var ribbon = new TableGisRibbon();
            var ui = XDocument.Parse(ribbon.GetCustomUI("Microsoft.Excel.Workbook"));
            // Each callback attribute is paired with its required return type. onLoad takes an
            // IRibbonUI, and every other callback takes an IRibbonControl.
            var expected = new[] { ("onLoad", typeof(void)), ("onAction", typeof(void)), ("getVisible", typeof(bool)),
                ("getLabel", typeof(string)), ("getContent", typeof(string)), ("getImage", typeof(object)) };
            int checkedCount = 0;
            foreach (var (attr, returns) in expected)
                foreach (var name in ui.Descendants().Select(e => (string)e.Attribute(attr)).Where(n => n != null).Distinct())
                {
                    var mi = typeof(TableGisRibbon).GetMethod(name, BindingFlags.Public | BindingFlags.Instance);
                    Assert.True(mi != null, name);
                    Assert.Equal(returns, mi.ReturnType);
                    Assert.Equal(attr == "onLoad" ? typeof(IRibbonUI) : typeof(IRibbonControl), mi.GetParameters().Single().ParameterType);
                    checkedCount++;
                }
            // Requiring at least six checks keeps the test from passing on XML that names no
            // callbacks.
            Assert.True(checkedCount >= 6);
            Assert.Contains(ui.Descendants(), e => (string)e.Attribute("id") == "grpMarket");
        }
    }
}
