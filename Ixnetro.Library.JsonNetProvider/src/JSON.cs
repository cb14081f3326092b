/*
 * Wraps Json.NET behind IJsonProvider, turning objects into JSON text and back. Serialization
 * builds new settings on every call and reads the reference-preservation and date-format choices
 * from Config keys. Deserialization uses a fixed, lenient serializer that skips nulls, unknown
 * members and reference loops. The generic DeSerialize goes through the Type-based overload and
 * casts its result.
 */
using System;
using System.IO;
using IXNETRO.Library.Configuration;
using IXNETRO.Library.Interface;
using IXNETRO.Library.Web.Converters;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Ixnetro.Library.JsonNetProvider
{
    public class JSON : IJsonProvider
    {
        public string Serialize(object value, bool ignoreNullData, bool indented)
        {
            var settings = new JsonSerializerSettings()
            {
                NullValueHandling = ignoreNullData ? NullValueHandling.Ignore : NullValueHandling.Include,
                PreserveReferencesHandling = Config.GetNullableEnum<PreserveReferencesHandling>("Ixnetro.Library.JsonNetProvide.PreserveReferencesHandling") ?? PreserveReferencesHandling.None,
            };

            // Only an explicit true selects JavaScript dates; a missing key (null) or false falls
            // back to ISO 8601 dates.
            if (Config.GetNullableBoolean("Ixnetro.Library.JsonNetProvide.UseJavaScriptDateTimeConverter") == true)
                settings.Converters.Add(new JavaScriptDateTimeConverter());
            else
                settings.Converters.Add(new IsoDateTimeConverter());

            settings.Converters.Add(new EntityKeyMemberConverter());
            settings.Converters.Add(new DataSetConverter());
            settings.Converters.Add(new StringEnumConverter());

            settings.Converters.Add(new EnumerableConverter());
            
            return JsonConvert.SerializeObject(value, indented ? Formatting.Indented : Formatting.None, settings);

        }

        public object DeSerialize(string value, Type type)
        {
            var serializer = new JsonSerializer();
            serializer.NullValueHandling = NullValueHandling.Ignore;
            // Replace makes Json.NET create new objects and collections for members rather than
            // fill instances the constructor already built.
            serializer.ObjectCreationHandling = ObjectCreationHandling.Replace;
            serializer.MissingMemberHandling = MissingMemberHandling.Ignore;
            serializer.ReferenceLoopHandling = ReferenceLoopHandling.Ignore;

            serializer.Converters.Add(new EnumerableConverter());

            var stringReader = new StringReader(value);
            var jsonReader = new JsonTextReader(stringReader);
            

            object result = null;
            // With no target type, JsonConvert parses the string directly, so the serializer
            // settings and converter above play no part.
            if (type == null)
                result = JsonConvert.DeserializeObject(value);
            else result = serializer.Deserialize(jsonReader, type);

            jsonReader.Close();

            return result;
        }

        public T DeSerialize<T>(string value)
        {
            // Unboxing a null result into a value-type T throws NullReferenceException.
            return (T)DeSerialize(value, typeof(T));
        }
    }
}
