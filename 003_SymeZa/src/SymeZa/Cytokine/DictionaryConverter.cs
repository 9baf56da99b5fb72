using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json;

namespace SymeZa.Cytokine
{
  /// <summary>
  /// Makes JSON objects, nested ones included, deserialize to Dictionary&lt;string, object&gt;
  /// instead of JObject.
  /// </summary>
  class DictionaryConverter : CustomCreationConverter<IDictionary<string, object>>
  {
    public override IDictionary<string, object> Create(Type objectType)
    {
      return new Dictionary<string, object>();
    }

    public override bool CanConvert(Type objectType)
    {
      // in addition to handling IDictionary<string, object>
      // we want to handle the deserialization of dict value
      // which is of type object
      return objectType == typeof(object) || base.CanConvert(objectType);
    }

    public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
    {
      // A JSON null also goes to the base, which returns null.
      if (reader.TokenType == JsonToken.StartObject
        || reader.TokenType == JsonToken.Null) {
        return base.ReadJson(reader, objectType, existingValue, serializer);
      }

      // if the next token is not an object
      // then fall back on standard deserializer (strings, numbers etc.)
      return serializer.Deserialize(reader);
    }
  }

  internal static class DictionaryExtensions
  {
    /// <summary>
    /// A missing key gives default(TValue).
    /// </summary>
    public static TValue GetValueOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key)
    {
      TValue value;
      dictionary.TryGetValue(key, out value);
      return value;
    }

    public static TValue GetValueOrFallback<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, TValue fallback)
    {
      // A key present with a null value returns null, not fallback.
      if (dictionary.ContainsKey(key)) {
        return dictionary[key];
      }
      return fallback;
    }

    /// <summary>
    /// How deep the copy goes depends on each Clone. A null value throws, and src's comparer is not
    /// carried over.
    /// </summary>
    public static Dictionary<TKey, TValue> DeepCopy<TKey, TValue>(this Dictionary<TKey, TValue> src)
      where TKey : ICloneable
      where TValue : ICloneable {
      return src.ToDictionary(i => (TKey)i.Key.Clone(), i => (TValue)i.Value.Clone());
    }
  }

}
