/*
 * Small helpers: the path pieces of a Uri, cloning by a serialization round trip, membership
 * tests, and turning a data record into JSON.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;

using System.IO;
using System.Security.Cryptography;
using System.Runtime.Serialization;

namespace BelroMex.General;

public class UriInfo
{
  public UriInfo(Uri uri)
  {
    this.Uri = uri;
    this.RootName = Path.GetFileName(uri.AbsolutePath);
    // Splitting the absolute path keeps a leading empty part: /a/b.txt gives "", a and b.txt, with
    // RootName b.txt and Count 3.
    this.PathParts = uri.AbsolutePath.Split('/');
  }

  public Uri Uri { get; private set; }

  public string RootName { get; private set; }

  public string[] PathParts { get; private set; }

  public int Count { get { return this.PathParts.Length; } }

  public string GetPart(int index)
  {
    if (index < 0 || index >= this.PathParts.Length)
      return "";
    return this.PathParts[index];
  }
}

public static class ExtensionFeatures
{
  public static UriInfo GetExtendedInfo(this Uri src)
  {
    return new UriInfo(src);
  }

  /// <summary>
  /// The type must carry [Serializable] or implement ISerializable. The copy itself is made by
  /// DataContractSerializer, which writes to memory and reads back from a fresh stream at position
  /// 0.
  /// </summary>
  public static T CloneEx<T>(this T src) where T: class
  {
    if (!IsSerializable(src.GetType()))
      throw new ArgumentException(src.GetType().FullName + " is not marked as serializable, and therefore cannot be cloned.");

    MemoryStream m = new MemoryStream();
    DataContractSerializer b = new DataContractSerializer(src.GetType());
    b.WriteObject(m, src);
    m = new MemoryStream(m.ToArray());
    return (T)b.ReadObject(m);
  }

  public static bool IsSerializable(this Type src)
  {
    return src.GetCustomAttribute(typeof(SerializableAttribute)) != null ||
               typeof(System.Runtime.Serialization.ISerializable).IsAssignableFrom(src);
  }

  public static bool In<T>(this T src, params T[] values)
  {
    for (int i = 0; i < values.Length; i++)
      if (src.Equals(values[i]))
        return true;

    return false;
  }

  /// <summary>
  /// Every value is stored as its ToString text, so DBNull becomes an empty string, and a repeated
  /// column name makes JsonObject.Add throw.
  /// </summary>
  public static JsonObject RecordToJson(this System.Data.IDataReader reader)
  {
    var result = new JsonObject();

    for(int i=0; i<reader.FieldCount; i++)
    {
      result.Add(reader.GetName(i),reader.GetValue(i).ToString());
    }
    return result;
  }
}
