/*
 * Reads delimited text into a DataTable and guesses each column's type from the data. Each line is
 * split into fields, and every data row refines ColumnMetaDataCollection's per-column type and
 * null flag before the raw row is kept. After the last line, columns that never got a type are
 * settled and the table is built. All rows are read before any column type is fixed, and the text
 * is converted only as rows are added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;

using System.IO;
using System.Collections.ObjectModel;

namespace BelroMex.General;

public class ColumnMetaData
{
  public ColumnDataType DataType { get; set; } = ColumnDataType.Unknown;
  public bool HasNull { get; set; } = false;

  public ColumnMetaData(int index)
  {
    this.Index = index;
  }

  public int Index { get; private set; }
}

public class ColumnMetaDataCollection : Collection<ColumnMetaData>
{
  public ColumnMetaDataCollection()
  {
    
  }

  /// <summary>
  /// Column types only widen. An Int column becomes Double on a decimal value, and a Double column
  /// stays Double on a whole number. A value that fits neither the current type nor a widening
  /// makes the column String, and a String column never changes again. Example: the values 1, then
  /// 2.5, then x give Int, Double, String.
  /// </summary>
  public void Update(string[] values)
  {
    if(this.Count < values.Length)
    {
      for(var i=this.Count; i<values.Length; i++)
      {
        this.Add(new ColumnMetaData(i));
      }
    }

    for (int i = 0; i < values.Length; i++)
    {
      if (this[i].DataType == ColumnDataType.StringType)
        continue;

      if(string.IsNullOrEmpty(values[i]) )
      {
        this[i].HasNull = true;
        continue;
      }

      // a column holding values of two kinds (but whole and decimal numbers) becomes StringType
      if (int.TryParse(values[i], out _) && !this[i].DataType.In (ColumnDataType.DoubleType, ColumnDataType.DateType))
      {
        this[i].DataType = ColumnDataType.IntType;
      }
      else if (double.TryParse(values[i], out _) && this[i].DataType != ColumnDataType.DateType)
      {
        this[i].DataType = ColumnDataType.DoubleType;
      }
      else if (DateTime.TryParse(values[i], out _) && this[i].DataType.In(ColumnDataType.Unknown, ColumnDataType.DateType))
      {
        this[i].DataType = ColumnDataType.DateType;
      }
      else
      {
        this[i].DataType = ColumnDataType.StringType;
      }
    }
  }

  /// <summary>
  /// A column in which every field was empty is still Unknown here and is made String.
  /// </summary>
  public void CompletedUpdates()
  {
    foreach(var column in this)
      if (column.DataType == ColumnDataType.Unknown)
        column.DataType = ColumnDataType.StringType;
  }

}

public class CSVImporter
{
  public char Delimeter { get; set; } = ',';
  public char QuoteDelimerter { get; set; } = '"';
  public bool ContainsHeaders { get; set; } = true;
  public string[] Headers { get; private set; } = null;

  readonly ColumnMetaDataCollection mMetaData = new ColumnMetaDataCollection();

  List<object[]> mData = null;

  public CSVImporter()
  {

  }

  public int NumberOfColumns { get
    {
      if (this.mMetaData == null)
        return 0;
      return this.mMetaData.Count;
    } }

  public DataTable ConvertToDataTable(Stream stream)
  {
    using (var sr = new StreamReader(stream))
    {
      return this.ConvertToDataTable(sr);
    }
  }

  public DataTable ConvertToDataTable(TextReader reader)
  {
    mData = new List<object[]>();
    mMetaData.Clear();


    if (this.ContainsHeaders)
      this.Headers = GetColumnData(reader.ReadLine() ?? "").ToArray();

    for (string line = reader.ReadLine(); line != null; line = reader.ReadLine())
    {
      ImportData(line);
    }

    this.mMetaData.CompletedUpdates();

    var dt = new DataTable();
    // a column past a row's last field is empty in that row
    var fewestFields = mData.Select(row => row.Length).DefaultIfEmpty(0).Min();

    // Columns come from the widest data row, not from the header. For header a,b and rows of three
    // fields the names are a, b and col2.
    for (int i = 0; i < mMetaData.Count; i++)
    {
      var colName = $"col{i}";
      if (Headers != null && i < Headers.Length)
        colName = Headers[i];

      Type dataType = typeof(String);
      switch (mMetaData[i].DataType)
      {
        case ColumnDataType.IntType: dataType = typeof(Int32); break;
        case ColumnDataType.DoubleType: dataType = typeof(double); break;
        case ColumnDataType.DateType: dataType = typeof(DateTime); break;
      }

      var col = dt.Columns.Add(colName, dataType);
      col.AllowDBNull = mMetaData[i].HasNull || i >= fewestFields;
    }

    // Text fields are converted to each column's type as the row is added, and a row shorter than
    // the table leaves its last columns null.
    foreach (var row in mData)
    {
      dt.Rows.Add(row);
    }
    return dt;
  }

  /// <summary>
  /// Splits on Delimeter outside quotes and drops the quote characters themselves. Example:
  /// "a""b",c yields a"b and c. The first quote opens, the second closes, the third reopens right
  /// after a quote and so adds one quote, and the fourth closes.
  /// </summary>
  IEnumerable<string> GetColumnData(string line)
  {
    StringBuilder sb = new StringBuilder();
    bool isQuoteMode = false;
    char previous = '\0';

    foreach (var ch in line)
    {
      if (isQuoteMode == false && ch == Delimeter)
      {
        yield return sb.ToString();
        sb.Clear();
      }
      else if (ch == QuoteDelimerter)
      {
        isQuoteMode = !isQuoteMode;
        // a doubled quote inside quotes stands for one quote
        if (isQuoteMode && previous == QuoteDelimerter)
          sb.Append(ch);
      }
      else
      {
        sb.Append(ch);
      }
      previous = ch;
    }

    yield return sb.ToString();
  }

  void ImportData(string line)
  {
    var items = GetColumnData(line).ToArray();
    mMetaData.Update(items);
    var values = new object[items.Length];
    for (var i = 0; i < items.Length; i++)
    {
      // Empty fields become DBNull unless the column is already String, where they stay as empty
      // text.
      values[i] = (string.IsNullOrEmpty(items[i]) && mMetaData[i].DataType != ColumnDataType.StringType) ? DBNull.Value : (object)items[i];
    }

    mData.Add(values);
  }
}
