using System.Data;
using System.Net;
using System.Resources;
using System.Text;
using BelroMex.General;
using BelroMex.Network;
using Python.Runtime;
using WPFExtensionLibrary.General;

// An example of the Utility library: a WebServer serves a CSV, GetCSV reads it back into a DataTable,
// CodeGen evaluates a C# expression over it, and the rows are exported to Excel both ways.
// Usage: Example [port] [expression]   (Python is found through the `path` variable, see README)
var port = args.Length > 0 ? int.Parse(args[0]) : 18080;
var expression = args.Length > 1 ? args[1] : "12 * 3 + 4.5";

var server = new WebServer(port);
server.RegisterPageHandler("/prices.csv", request =>
{
    request.ResponseContentType = "text/csv";
    request.Write("item,price,sold\npen,1.5,2024-03-01\n\"blue ink\",12,2024-03-02\npaper,4.25,\n");
});

var table = new WebClient().GetCSV(server.Address + "prices.csv");
foreach (DataColumn column in table.Columns)
    Console.WriteLine($"column {column.ColumnName}: {column.DataType.Name}");
foreach (DataRow row in table.Rows)
    Console.WriteLine("row " + string.Join(" | ", row.ItemArray));

Console.WriteLine($"{expression} = {expression.Eval<double>()}");

var prices = table.Rows.Cast<DataRow>().Select(r => new Price { Item = (string)r["item"], Amount = (double)r["price"] }).ToList();
var workbook = ExcelExport.ToExcel(prices);
File.WriteAllBytes("prices.xlsx", workbook);
Console.WriteLine($"prices.xlsx: {workbook.Length} bytes");

var script = new ResourceManager("WPFExtensionLibrary.Properties.Resources", typeof(ExcelExport).Assembly).GetObject("ExcelGenerator");
using (Py.GIL())
{
    dynamic module = Py.CreateScope().Exec(Encoding.ASCII.GetString((byte[])script));
    ExcelAttribute.ExportToExcel(prices, module, Path.GetFullPath("prices-export.xlsx"));
}
Console.WriteLine("prices-export.xlsx written");
ExcelExport.ShutDown();
server.Shutdown();

class Price
{
    [Excel("Item")] public string Item { get; set; }
    [Excel("Price", "0.000")] public double Amount { get; set; }
}
