/*
 * Builds a file from a sequence of objects and returns its bytes. Columns are registered as
 * getter, header and format entries, either one at a time through Add<T> or from the properties of
 * a type that carry ExcelAttribute. ToExcel writes the header row and one row per item as CSV
 * text, then passes that text and the per-column formats to create_excel in an embedded Python
 * script. The Python environment and script are started on the first export and shared by every
 * instance through static fields until ShutDown releases them.
 */
using BelroMex;
using Python.Runtime;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using WPFExtensionLibrary.Properties;

namespace WPFExtensionLibrary.General
{
    public class ExcelExport
    {
        /// <summary>
        /// Columns come only from properties of the compile-time type T that carry ExcelAttribute.
        /// If T has none, the header and every row are empty lines.
        /// </summary>
        public static byte[] ToExcel<T>(IEnumerable<T> source)
        {
            ExcelExport eEx = new ExcelExport();
            eEx.Add(typeof(T));
            return eEx.ToExcel((IEnumerable)source);
        }

        /// <summary>
        /// The getter is wrapped to take object, so a row whose runtime type is not T throws
        /// InvalidCastException on the cast. Columns keep the order in which Add was called.
        /// </summary>
        public void Add<T>(Func<T, object> f, string header, string format = "") where T : class
        {
            mEntries.Add(new ExportEntry(
                (x) => f((T)x),
                header,
                format
            ));
        }

        public byte[] ToExcel(IEnumerable data)
        {
            StringWriter sw = new StringWriter();
            List<string> formats = new List<string>();

            var headers = new List<string>();
            foreach (var e in mEntries)
            {
                headers.Add(e.Header);
                formats.Add(e.Format);
            }
            sw.WriteLine(CsvLine(headers));

            // One array is reused for every row. This works because CsvLine turns it into text
            // before the next row overwrites it.
            var values = new object[mEntries.Count];
            foreach (var d in data)
            {
                for (int i = 0; i < mEntries.Count; i++)
                    values[i] = mEntries[i].GetValue(d);
                sw.WriteLine(CsvLine(values));
            }
            // Formats are collected in the same loop as headers, so format i belongs to column i.
            return ToExcel(sw.ToString(), formats.ToArray());
        }

        //  one CSV line; a value holding a comma, quote or line break is quoted, its quotes doubled
        internal static string CsvLine(IEnumerable values)
        {
            // A null value becomes an empty field. The value a"b,c contains a quote and a comma,
            // so it is written as "a""b,c".
            return string.Join(",", values.Cast<object>().Select(value => value?.ToString() ?? "").Select(text =>
                text.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0 ? text : "\"" + text.Replace("\"", "\"\"") + "\""));
        }
        /// <summary>
        /// These fields are static, so all instances share one script. The GIL taken on the first
        /// start is held until ShutDown.
        /// </summary>
        private static dynamic mScript;
        private static Py.GILState mGilState;

        private void StartEnvironment()
        {
            // Only the first export initialises Python and runs the script; later calls reuse
            // mScript.
            if (mScript == null)
            {
                PythonUtilities.InitializePythonEnvironment();

                mGilState = Py.GIL();

                PyModule pythonContext = Py.CreateScope();
                // The script resource is decoded as ASCII and executed in a new scope, and mScript
                // keeps what Exec returns.
                mScript = pythonContext.Exec(Encoding.ASCII.GetString(Resources.ExcelGenerator));
            }
        }

        /// <summary>
        /// Does nothing if no export has started the environment. Otherwise it drops the script,
        /// releases the GIL and shuts the engine down.
        /// </summary>
        public static void ShutDown()
        {
            if (mScript != null && mGilState != null)
            {
                mScript = null;
                
                mGilState.Dispose();

                PythonEngine.Shutdown();
            }
        }

        private byte[] ToExcel(string csv, string[] formats)
        {
            StartEnvironment();
            // The value returned by create_excel is converted to byte[] through the dynamic call's
            // return conversion.
            return mScript.create_excel(csv, formats);
        }
        private List<ExportEntry> mEntries = new List<ExportEntry>();

        private class ExportEntry
        {
            public ExportEntry(Func<object, object> getValue, string header, string format)
            {
                this.GetValue = getValue;
                this.Header = header;
                this.Format = format;
            }

            public Func<object, object> GetValue { get; private set; }
            public string Header { get; private set; }
            public string Format { get; private set; }
        }

        /// <summary>
        /// Only attributed properties become columns. Because pi is declared inside the loop, each
        /// getter captures its own property.
        /// </summary>
        public void Add(Type sourceType)
        {
            var pis = sourceType.GetProperties();
            for(int i = 0; i < pis.Length; i++)
            {
                var pi = pis[i];
                var ca = pi.GetCustomAttribute<ExcelAttribute>();
                if (ca != null)
                {
                    this.Add<object>((o) => pi.GetValue(o), ca.Header, ca.Format);
                }
            }
        }
    }
}
