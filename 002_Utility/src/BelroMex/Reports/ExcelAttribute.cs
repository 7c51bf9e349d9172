using System;
using System.Collections;
using System.IO;
using System.Reflection;

namespace WPFExtensionLibrary.General {

   /// <summary>
   /// Used to mark items in a class to be exported to an excel worksheet
   /// </summary>
   [AttributeUsage(AttributeTargets.Property)]
   public class ExcelAttribute : Attribute {

      /// <summary>
      /// Number format applied to cells created based on this property
      /// </summary>
      public string Format { get; set; } = "";

      /// <summary>
      /// Creates the attribute and populates the header and format
      /// </summary>
      public ExcelAttribute(string header, string format = "") {
         Header = header;
         Format = format;
      }

      /// <summary>
      /// The value of the header
      /// </summary>
      public string Header { get; set; }

      /// <summary>
      /// Called to export an object to excel.  At some point this logic might need to be folded into 
      /// the WPF Extension layer but currently we are trying to preserve platform independence as much
      /// as possible.
      /// </summary>
      public static void ExportToExcel(IEnumerable sourceData, dynamic pythonScript, string outputFile) {
         // Headers and formats come from the first item's type. Each row uses its own item's
         // properties, so items of different types give misaligned columns. An empty sequence
         // passes an empty CSV and null formats to the script.
         StringWriter csv = new StringWriter();

         bool first = true;
         string[] formats = null;
         foreach (var item in sourceData) {
            if (first) {
               // GetData walks the same GetProperties list, so row values line up with these
               // headers for items of the same type. formats[i] belongs to column i.
               formats = WriteOutHeader(item, csv);
            }
            first = false;

            csv.WriteLine(ExcelExport.CsvLine(GetData(item)));
         }

         // Bound at runtime through dynamic. The script must provide save_to_excel taking CSV
         // text, an output path and the formats.
         pythonScript.save_to_excel(csv.ToString(), outputFile, formats);
      }

      /// <summary>
      /// Only properties marked with ExcelAttribute are included, with their raw values.
      /// </summary>
      private static object[] GetData(object source) {
         var ret = new System.Collections.Generic.List<object>();
         foreach (var prop in source.GetType().GetProperties()) {
            var attr = prop.GetCustomAttribute<ExcelAttribute>();
            if (attr != null)
               ret.Add(prop.GetValue(source));
         }

         return ret.ToArray();
      } 

      private static string[] WriteOutHeader(object source, TextWriter csv) {
         var formats = new System.Collections.Generic.List<string>();
         var headers = new System.Collections.Generic.List<string>();
         foreach (var prop in source.GetType().GetProperties()) {
            var attr = prop.GetCustomAttribute<ExcelAttribute>();
            if (attr != null) {
               headers.Add(attr.Header);
               formats.Add(attr.Format);
            }
         }

         csv.WriteLine(ExcelExport.CsvLine(headers));
         return formats.ToArray();
      }
   }

   
   public class ExcelExport<TObjectType> : ExcelExport where TObjectType : class {   
      
      /// <summary>
      /// Forwards to the base Add with the element type fixed to TObjectType.
      /// </summary>
      public void AddDef(Func<TObjectType, object> f, string header, string format ="") {
         Add<TObjectType>(f, header, format);
      }
   

   }
}
