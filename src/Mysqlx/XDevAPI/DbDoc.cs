/*
 * Holds a JSON document as nested dictionaries, lists and plain values, built from JSON text, an
 * object or another DbDoc, and reads, sets and serializes members through that form. JsonLiteral
 * wraps one value and serializes it through the same conversion, so documents and literals print
 * as System.Text.Json writes the plain form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using MySqlX.Common;

namespace MySqlX.XDevAPI
{
  /// <summary>
  /// A JSON document, from JSON text, an object's properties or another document.
  /// </summary>
  public class DbDoc
  {
    private readonly Dictionary<string, object> values;

    public DbDoc(object value = null)
    {
      // A string is taken as JSON text, and its root must be an object or the cast throws.
      if (value is string json)
        using (JsonDocument document = JsonDocument.Parse(json))
          values = (Dictionary<string, object>)FromJson(document.RootElement);
      else
        values = value == null ? new Dictionary<string, object>() : (Dictionary<string, object>)Plain(value);
    }

    public void SetValue(string key, object value) => values[key] = Plain(value);

    // the value at a path such as a.b
    public JsonLiteral this[string path]
    {
      get
      {
        object value = values;
        // Each step goes one member deeper; a missing member or a non-object step gives null, so
        // "a.b" on {"a":1} yields a literal of null.
        foreach (string member in path.Split('.'))
          value = value is Dictionary<string, object> members && members.TryGetValue(member, out object found) ? found : null;
        return new JsonLiteral(value);
      }
    }

    public override string ToString() => JsonSerializer.Serialize(values);

    // dictionaries, lists and plain values, as System.Text.Json writes them
    internal static object Plain(object value)
    {
      switch (value)
      {
        // Only the top level is copied; nested dictionaries and lists are shared with the source
        // document.
        case DbDoc doc: return new Dictionary<string, object>(doc.values);
        case JsonLiteral literal: return literal.Value;
        default: return Tools.Plain(value);
      }
    }

    private static object FromJson(JsonElement element)
    {
      switch (element.ValueKind)
      {
        case JsonValueKind.Object: return element.EnumerateObject().ToDictionary(p => p.Name, p => FromJson(p.Value));
        case JsonValueKind.Array: return element.EnumerateArray().Select(FromJson).ToList();
        case JsonValueKind.String: return element.GetString();
        // Whole numbers that fit a long stay long, so 3 gives 3L and 3.5 gives a double.
        case JsonValueKind.Number: return element.TryGetInt64(out long l) ? l : (object)element.GetDouble();
        case JsonValueKind.True: return true;
        case JsonValueKind.False: return false;
        // JSON null, and any other kind, give null.
        default: return null;
      }
    }
  }

  /// <summary>
  /// A JSON value: a document's member, or a value set into one.
  /// </summary>
  public class JsonLiteral
  {
    public JsonLiteral(object value)
    {
      Value = value;
    }

    public object Value { get; }

    /// <summary>
    /// A null value converts to 0.
    /// </summary>
    public long AsLong => Convert.ToInt64(Value);

    public override string ToString() => JsonSerializer.Serialize(DbDoc.Plain(Value));
  }
}
