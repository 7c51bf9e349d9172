/*
 * Checks the Excel exports by unzipping each produced .xlsx and reading the first sheet's cells
 * and the styles part. The same two Sale rows go through ExcelExport.ToExcel, an ExcelExport with
 * computed columns, and ExcelAttribute.ExportToExcel, with the generator script loaded from the
 * library's resources under the Python lock.
 */
using System.IO.Compression;
using System.Resources;
using System.Text;
using System.Xml.Linq;
using Python.Runtime;
using WPFExtensionLibrary.General;
using Xunit;

public class ExcelTests
{
    public class Sale
    {
        [Excel("Item")] public string Item { get; set; }
        [Excel("Price", "0.000")] public double Price { get; set; }
        /// <summary>
        /// It has no Excel attribute, so it must not appear among the exported columns.
        /// </summary>
        public string Note { get; set; } = "not exported";
    }

    /// <summary>
    /// The second item holds quotes, a comma and a newline, which must come through unchanged.
    /// </summary>
    static readonly Sale[] Sales = { new Sale { Item = "pen", Price = 1.5 }, new Sale { Item = "ink \"blue\", dark\nred", Price = 12 } };

    /// <summary>The sheet's cells in order (openpyxl writes strings inline), and whether a number format is defined.</summary>
    static (string Cells, bool HasFormat) ReadSheet(Stream xlsx)
    {
        using var zip = new ZipArchive(xlsx);
        XDocument Read(string name) => XDocument.Load(zip.GetEntry(name).Open());
        // Values of every c element in document order, header row first.
        var cells = Read("xl/worksheets/sheet1.xml").Descendants().Where(e => e.Name.LocalName == "c").Select(c => c.Value);
        // Only the "0.000" format on Price's attribute defines that formatCode.
        return (string.Join("|", cells), Read("xl/styles.xml").ToString().Contains("formatCode=\"0.000\""));
    }

    [Fact]
    public void ExportsWorkbooks()
    {
        // the test host folds a `path` given on the command line into PATH, so it is set here
        Environment.SetEnvironmentVariable("path", Stubs.Get("python", "install"));
        try
        {
            var bytes = ExcelExport.ToExcel(Sales);
            Assert.Equal(("Item|Price|pen|1.5|ink \"blue\", dark\nred|12", true), ReadSheet(new MemoryStream(bytes)));

            var export = new ExcelExport<Sale>();
            export.AddDef(s => s.Price * 2, "Double");
            export.AddDef(s => s.Item.ToUpper(), "Upper");
            // Columns added with AddDef take the place of the attribute columns, and no number
            // format is written for them.
            Assert.Equal(("Double|Upper|3|PEN|24|INK \"BLUE\", DARK\nRED", false), ReadSheet(new MemoryStream(export.ToExcel(Sales))));

            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xlsx");
            var manager = new ResourceManager("WPFExtensionLibrary.Properties.Resources", typeof(ExcelExport).Assembly);
            using (Py.GIL())
            {
                dynamic script = Py.CreateScope().Exec(Encoding.ASCII.GetString((byte[])manager.GetObject("ExcelGenerator")));
                ExcelAttribute.ExportToExcel(Sales, script, file);
            }
            Assert.Equal(("Item|Price|pen|1.5|ink \"blue\", dark\nred|12", true), ReadSheet(File.OpenRead(file)));
        }
        finally
        {
            // In finally, so that it runs even when an assertion fails.
            ExcelExport.ShutDown();
        }
    }
}
