/*
 * Unit tests for the data helpers: CSVImporter typing columns from their values, CodeGen compiling
 * and evaluating C# and JavaScript, Uri path parts, CloneEx, In, RecordToJson, generic Invoke and
 * the JSON extension methods. Each test builds its input in memory and compares the results with
 * literal values.
 */
using System.Data;
using System.Text;
using System.Text.Json.Nodes;
using BelroMex.General;
using BelroMex.Json;
using Xunit;

public class DataTests
{
    /// <summary>
    /// Serializable so CloneEx can copy it; Plain below lacks the attribute, which makes CloneEx
    /// refuse it.
    /// </summary>
    [Serializable]
    public class Point
    {
        public int X { get; set; }
        public string Label { get; set; }
    }

    public class Plain
    {
    }

    [Fact]
    public void CSVImporterTypesColumnsAndKeepsQuotedDelimiters()
    {
        // Two rows: the quoted name keeps its comma, price is empty in the second row, and code
        // holds 7 and then X1.
        var csv = "id,price,day,name,code\n1,2.5,2024-01-02,\"Smith, J\",7\n2,,2024-02-03,Lee,X1\n";
        var table = new CSVImporter().ConvertToDataTable(new StringReader(csv));

        Assert.Equal(new[] { "id", "price", "day", "name", "code" }, table.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
        // Each column is typed from all of its values: price stays double despite its empty cell,
        // while code becomes string because X1 is no number, so the 7 in row one is kept as "7".
        Assert.Equal(new[] { typeof(int), typeof(double), typeof(DateTime), typeof(string), typeof(string) },
            table.Columns.Cast<DataColumn>().Select(c => c.DataType));
        Assert.Equal(new object[] { 1, 2.5, new DateTime(2024, 1, 2), "Smith, J", "7" }, table.Rows[0].ItemArray);
        // An empty cell becomes DBNull, not zero.
        Assert.Equal(DBNull.Value, table.Rows[1]["price"]);
        Assert.Equal("X1", table.Rows[1]["code"]);
    }

    [Fact]
    public void CSVImporterWithoutHeadersNamesColumns()
    {
        // With ContainsHeaders off, the first line is data and the columns are named col0 and
        // col1; here the input is a Stream instead of a TextReader.
        var table = new CSVImporter { ContainsHeaders = false, Delimeter = ';' }.ConvertToDataTable(new MemoryStream(Encoding.ASCII.GetBytes("1;a\n2;b\n")));
        Assert.Equal(new[] { "col0", "col1" }, table.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
        Assert.Equal(2, table.Rows.Count);
    }

    [Fact]
    public void CSVImporterMakesMixedColumnsStringAndNamesExtraFields()
    {
        // The second row has a number under when and an extra third field: when becomes string, n
        // becomes double from 1 and 2.5, and the extra field adds col2.
        var table = new CSVImporter().ConvertToDataTable(new StringReader("when,n\n2024-01-02,1\n5,2.5,extra\n"));
        Assert.Equal(new[] { "when", "n", "col2" }, table.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
        Assert.Equal(new[] { typeof(string), typeof(double), typeof(string) }, table.Columns.Cast<DataColumn>().Select(c => c.DataType));
        Assert.Equal(new object[] { "5", 2.5, "extra" }, table.Rows[1].ItemArray);
    }

    [Fact]
    public void CodeGenCompilesAndEvaluates()
    {
        // Returning a string from an int method gives CS0029, the implicit-conversion error, and
        // ErrorMessage reports it.
        var broken = "public class Broken { public int Get() { return \"text\"; } }".Compile();
        Assert.False(broken.IsSuccess);
        Assert.Contains("CS0029", broken.ErrorMessage);

        Assert.Equal(7, "1 + 2 * 3".Eval<int>());
        Assert.Equal(6, "using System.Linq;\nnew[] { 1, 2, 3 }.Sum()".Eval<int>());
        // An unknown identifier makes Eval throw exactly Exception, the type Assert.Throws checks.
        Assert.Throws<Exception>(() => "missing + 1".Eval<int>());

        // console.log output is captured into the out string here, and into a given TextWriter in
        // the overload below.
        Assert.Equal(5.0, "console.log('adding'); 2 + 3".EvalJS<double>(out var log));
        Assert.Equal("adding", log.Trim());
        var writer = new StringWriter();
        Assert.Equal(3.0, "console.log('to writer'); 3".EvalJS<double>(writer));
        Assert.Equal("to writer", writer.ToString().Trim());
        // A JavaScript number also converts to int when int is requested.
        Assert.Equal(3, "1 + 2".EvalJS<int>());
    }

    [Fact]
    public void UriInfoGivesPathParts()
    {
        var info = new Uri("http://host/api/items/report.csv?x=1").GetExtendedInfo();
        // RootName is the last path segment and Count is 4 for /api/items/report.csv; GetPart past
        // the end gives an empty string instead of throwing.
        Assert.Equal(("report.csv", 4), (info.RootName, info.Count));
        Assert.Equal(("api", ""), (info.GetPart(1), info.GetPart(9)));
    }

    [Fact]
    public void CloneExCopiesOnlySerializableObjects()
    {
        var point = new Point { X = 3, Label = "p" };
        var copy = point.CloneEx();
        Assert.NotSame(point, copy);
        Assert.Equal((3, "p"), (copy.X, copy.Label));
        Assert.Throws<ArgumentException>(() => new Plain().CloneEx());
    }

    [Fact]
    public void InAndRecordToJson()
    {
        Assert.True(3.In(1, 2, 3));
        Assert.False("d".In("a", "b"));

        var table = new DataTable();
        table.Columns.Add("id", typeof(int));
        table.Columns.Add("name", typeof(string));
        table.Rows.Add(1, "pen");
        using var reader = table.CreateDataReader();
        reader.Read();
        // Every value is written as a JSON string, so the int 1 appears as "1".
        Assert.Equal("{\"id\":\"1\",\"name\":\"pen\"}", reader.RecordToJson().ToJsonString());
    }

    [Fact]
    public void InvokeCallsAGenericMethod()
    {
        // Invoke closes the generic Array.Empty over int and calls it with no arguments.
        var result = typeof(Array).GetMethod(nameof(Array.Empty)).Invoke(typeof(int), null, Array.Empty<object>());
        Assert.IsType<int[]>(result);
    }

    [Fact]
    public void JsonExtensionConvertsObjects()
    {
        var json = Encoding.UTF8.GetBytes("{\"X\":4,\"Label\":\"q\"}").ToJson();
        Assert.Equal((4, "q"), (json.ToObject<Point>().X, json.ToObject<Point>().Label));
        // GetValue converts a JSON node to a type chosen at run time.
        Assert.Equal(4, json["X"].GetValue(typeof(int)));

        // AddInstance puts a serialized object under a named property of an object, or appends it
        // to an array.
        json.AddInstance("point", new Point { X = 5 });
        var list = new JsonArray();
        list.AddInstance(new Point { X = 6 });
        Assert.Equal((5, 6), ((int)json["point"]["X"], (int)list[0]["X"]));

        // an empty body or an array gives an empty object
        Assert.Empty(Array.Empty<byte>().ToJson());
        Assert.Empty(Encoding.UTF8.GetBytes("[1,2]").ToJson());
    }
}
