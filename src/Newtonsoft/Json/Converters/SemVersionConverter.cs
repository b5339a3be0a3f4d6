/*
 * Serializes a SemVersion as a JSON string built from its ToString result. CanRead returns false,
 * so Json.NET never calls ReadJson and reads such values without this converter.
 */
using System;
using PelsaNix;
using Newtonsoft.Json;


namespace Newtonsoft.Json.Converters
{
    internal class SemVersionConverter : JsonConverter
    {
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) { 
            string semVersion = value.ToString(); 
            writer.WriteValue(semVersion); 
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            throw new NotImplementedException("Unnecessary because CanRead is false. The type will skip the converter.");
        }

        public override bool CanRead { get { return false; } }

        /// <summary>
        /// Matches only the exact SemVersion type, not types derived from it.
        /// </summary>
        public override bool CanConvert(Type objectType) { 
            return objectType == typeof(SemVersion); 
        }
    }
}
