/*
 * Reads the view markup and the logo embedded in the application assembly and checks them without
 * opening a window: each element the code looks up by name must exist with the expected type, and
 * the logo must be a PNG at least 615 pixels wide and 610 high.
 */
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace Alvonix.Tests
{
    public class ViewTests
    {
        // Each element that DesktopApp.Run finds by name, with the type it casts to.
        static readonly string[][] Named = {
            new[] { "Button", "DevicesNav", "EnvironmentNav", "ReportNav", "SystemNav", "ScanButton", "ClearButton", "ExportButton", "CopyButton", "SystemButton", "AdminButton", "OriginalButton", "AboutButton" },
            new[] { "TextBlock", "StatusText", "CpuText", "OsText", "UpdatedText", "DeviceTotal", "ProblemTotal", "UnknownTotal", "VisibleCount", "EmptyText" },
            new[] { "TextBox", "SearchBox", "DetailsText" },
            new[] { "ComboBox", "StateFilter" }, new[] { "DataGrid", "DeviceGrid" },
            new[] { "ItemsControl", "CpuChecks", "ProtectionChecks", "MemoryChecks" },
            new[] { "Image", "BrandImage" }, new[] { "ProgressBar", "ScanProgress" } };

        [Fact]
        public void ViewHoldsEveryNamedElementAndLogoFitsTheCrop()
        {
            var app = typeof(Engine).Assembly;
            XDocument view;
            using (var s = app.GetManifestResourceStream("Main.xaml")) view = XDocument.Load(s);
            XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
            // Maps each x:Name to its element's tag; ToDictionary throws on a repeated name, so
            // duplicate names also fail the test.
            var names = view.Descendants().Where(e => e.Attribute(x + "Name") != null).ToDictionary(e => e.Attribute(x + "Name").Value, e => e.Name.LocalName);
            foreach (var group in Named)
                foreach (var name in group.Skip(1))
                    Assert.Equal(group[0] + " " + name, (names.ContainsKey(name) ? names[name] : "missing") + " " + name);
            var png = new byte[24];
            using (var s = app.GetManifestResourceStream("logo.png")) s.Read(png, 0, 24);
            // Bytes 1 to 3 of the PNG signature spell "PNG".
            Assert.Equal("PNG", System.Text.Encoding.ASCII.GetString(png, 1, 3));
            // The IHDR chunk gives the width and the height as big-endian numbers at bytes 16 and 20.
            Assert.InRange((png[16] << 24) | (png[17] << 16) | (png[18] << 8) | png[19], 615, int.MaxValue);
            Assert.InRange((png[20] << 24) | (png[21] << 16) | (png[22] << 8) | png[23], 610, int.MaxValue);
        }
    }
}
