/*
 * A StringWriter that caches its ToString text until the next Write or WriteLine of a string,
 * reports ASCII as its Encoding, and passes each written string to OnChanged.
 */
using System;
using System.IO;
using System.Text;

namespace WPFExtensionLibrary.General
{
    public class StringWriterEx : StringWriter
    {
        public override Encoding Encoding => Encoding.ASCII;

        public override void Write(string text)
        {
            base.Write(text);
            mCache = null;
            OnChanged?.Invoke(text);
        }

        public override void WriteLine(string value)
        {
            base.Write(value + NewLine);
            mCache = null;
            // OnChanged receives the line without the newline that was written.
            OnChanged?.Invoke(value);
        }

        public override string ToString()
        {
            if(mCache == null)
                mCache = base.ToString();

            return mCache;
        }
        private string mCache = null;
        public Action<string> OnChanged { get; set; } = null;
    }
}
