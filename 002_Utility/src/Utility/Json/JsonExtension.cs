/*
 * Bridges System.Text.Json nodes and objects: it parses request bytes, adds serialized instances
 * to objects and arrays, and reads node values by a runtime type.
 */
using System;

using System.Text.Json;
using System.Text.Json.Nodes;

using JsonSerializer = System.Text.Json.JsonSerializer;
using System.Reflection;
using BelroMex.General;

namespace BelroMex.Json
{
  public static class JsonExtension
  {
    public static JsonObject ToJson(this byte[] buffer)
    {
       // an empty body, or one that is not an object, gives an empty object
       var text = System.Text.Encoding.UTF8.GetString(buffer);
       return (string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text) as JsonObject) ?? new JsonObject();

    }


    /// <summary>
    /// The instance is serialized to text and parsed back to get a node, and a repeated property
    /// name makes Add throw.
    /// </summary>
    public static void AddInstance(this JsonObject json, string propertyName, object instance)
    {
      var text = JsonSerializer.Serialize(instance);
      JsonNode node = JsonNode.Parse(text);
      json.Add(propertyName, node);
    }

    public static void AddInstance(this System.Text.Json.Nodes.JsonArray json, object instance)
    {
      var text = JsonSerializer.Serialize(instance);
      JsonNode node = JsonNode.Parse(text);
      json.Add(node);
    }

    public static T ToObject<T>(this JsonNode src) where T:class
    {
      return JsonSerializer.Deserialize<T>(src);
    }

    /// <summary>
    /// Calls GetValue&lt;T&gt; with T chosen at run time, through the Invoke helper that closes the
    /// generic method.
    /// </summary>
    public static object GetValue(this JsonNode src, Type dataType)
    {
      var ev = typeof(JsonValue).GetMethod("GetValue");
      return ev.Invoke(dataType, src, null);
    }
  }
}
