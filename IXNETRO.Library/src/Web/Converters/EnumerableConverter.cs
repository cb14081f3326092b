/*
 * Makes Json.NET write enumerables as JSON arrays and read arrays back into a new list or array.
 * CanConvert picks the types it handles. WriteJson passes each item back through the same
 * serializer, so items keep their own converters. ReadJson loads the whole array as a JArray,
 * converts each token to the element type, and copies the result into an array when the target is
 * an array.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IXNETRO.Library.Web.Converters
{
    /// <summary>
    /// Writes any enumerable that is not a string, a dictionary or a JSON token as a JSON array,
    /// and reads a JSON array into an array, a List&lt;T&gt; or an IEnumerable&lt;T&gt;.
    /// </summary>
    public class EnumerableConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            // Strings and dictionaries are enumerable too, but they are left to their own JSON
            // forms, and JSON tokens are left as they are.
            return typeof(IEnumerable).IsAssignableFrom(objectType) && objectType != typeof(string)
                && !typeof(IDictionary).IsAssignableFrom(objectType) && !typeof(JToken).IsAssignableFrom(objectType);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            writer.WriteStartArray();
            foreach (var item in (IEnumerable)value)
            {
                serializer.Serialize(writer, item);
            }
            writer.WriteEndArray();
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // A JSON null gives null, not an empty collection.
            if (reader.TokenType == JsonToken.Null)
                return null;

            // For example, int[] gives int, List<string> gives string, and a non-generic ArrayList
            // gives object. For a generic type, the first type argument is taken as the element
            // type.
            var elementType = objectType.IsArray ? objectType.GetElementType()
                : objectType.IsGenericType ? objectType.GetGenericArguments()[0] : typeof(object);
            var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(elementType));
            foreach (var token in JArray.Load(reader))
            {
                list.Add(token.ToObject(elementType, serializer));
            }

            // A List<T> is returned for every non-array target; it can be assigned to List<T>,
            // IList<T>, ICollection<T> or IEnumerable<T>.
            if (!objectType.IsArray)
                return list;
            var array = Array.CreateInstance(elementType, list.Count);
            list.CopyTo(array, 0);
            return array;
        }
    }
}
