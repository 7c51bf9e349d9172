using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace WPFExtensionLibrary.General
{
    public static class SerializationHelp
    {
        public static byte[] Serialize(this object src)
        {
            var m = new MemoryStream();

            var bf = new BinaryFormatter();
            bf.Serialize(m, src);

            return m.ToArray();
        }

        public static T Deserialize<T>(this byte[] src) where T : class
        {
            var m = new MemoryStream(src);

            var bf = new BinaryFormatter();
            return bf.Deserialize(m) as T;
        }
    }

}
