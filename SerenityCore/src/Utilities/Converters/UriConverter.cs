/*
 * Newtonsoft.Json converter that writes a Uri as its absolute string and reads back only absolute
 * URI strings, wrapping parse failures in JsonSerializationException.
 */
using System;
using Newtonsoft.Json;

namespace SerenityCore.Utilities.Converters
{
    public class UriConverter : JsonConverter
    {
        public override void
            WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
        {
            // AbsoluteUri is defined only for absolute Uri instances; a relative Uri throws
            // InvalidOperationException here.
            if (value == null)
                writer.WriteNull();
            else if (value is Uri uri)
                writer.WriteValue(uri.AbsoluteUri);
            else
                throw new JsonSerializationException("Expected Uri object value");
        }

        public override object? ReadJson(
            JsonReader reader,
            Type objectType,
            object? existingValue,
            JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
                return null;

            if (reader.TokenType == JsonToken.String)
            {
                try
                {
                    // A relative string such as "/files" fails UriKind.Absolute; the error is
                    // rewrapped with the original exception kept as the inner exception.
                    return new Uri((string)reader.Value!, UriKind.Absolute);
                }
                catch (Exception ex)
                {
                    throw new JsonSerializationException(
                        $"Cannot convert {reader.Value} to {objectType.Name}",
                        ex);
                }
            }

            // Reached for any token other than null or string, such as a number or object.
            throw new JsonSerializationException(
                $"Cannot convert {reader.Value} to {objectType.Name}");
        }

        public override bool CanConvert(Type objectType)
        {
            // Also matches types derived from Uri.
            return typeof(Uri).IsAssignableFrom(objectType);
        }
    }
}
