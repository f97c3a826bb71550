/*
 * Wraps System.Text.Json so every serialize and deserialize call shares one options object. With
 * these options, fields are included, property and dictionary names are written as declared,
 * matching on read ignores case, trailing commas are accepted, and a repeated reference in a cycle
 * is written as null. Stream, writer and string overloads all use these options, except
 * SerializePretty, which uses an indented copy.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.IO;

namespace Telreria
{
    public class JSON
    {
        /// <summary>
        /// This object is a mutable static. System.Text.Json locks an options instance after its
        /// first use, so changing these properties afterwards throws InvalidOperationException.
        /// </summary>
        public static JsonSerializerOptions DefaultJSONOptions = new JsonSerializerOptions()
        {
            AllowTrailingCommas = true,
            IncludeFields = true,
            PropertyNameCaseInsensitive = true,
            DictionaryKeyPolicy = null,
            PropertyNamingPolicy = null,
            ReferenceHandler = ReferenceHandler.IgnoreCycles
        };

        /// <summary>
        /// Copies five of the settings onto opts; opts keeps its own ReferenceHandler.
        /// </summary>
        public static void SetDefaultJsonOptions(JsonSerializerOptions opts)
        {
            opts.AllowTrailingCommas = DefaultJSONOptions.AllowTrailingCommas;
            opts.IncludeFields = DefaultJSONOptions.IncludeFields;
            opts.PropertyNameCaseInsensitive = DefaultJSONOptions.PropertyNameCaseInsensitive;
            opts.DictionaryKeyPolicy = DefaultJSONOptions.DictionaryKeyPolicy;
            opts.PropertyNamingPolicy = DefaultJSONOptions.PropertyNamingPolicy;
        }

        public static void Serialize<T>(Utf8JsonWriter s, T input)
        {
            System.Text.Json.JsonSerializer.Serialize(s, input, options: DefaultJSONOptions);
        }

        public static string Serialize<T>(T input)
        {
            return JsonSerializer.Serialize<T>(input, options: DefaultJSONOptions);
        }

        public static void Serialize<T>(StreamWriter sw, T input)
        {
            // Writes to the underlying stream, bypassing the writer's own buffer, so text already
            // written through sw is flushed first.
            sw.Flush();
            // Writes UTF-8 bytes straight to BaseStream, whatever encoding sw was created with.
            System.Text.Json.JsonSerializer.Serialize(sw.BaseStream, input, typeof(T), options: DefaultJSONOptions);
        }

        public static string SerializePretty<T>(T input)
        {
            // Copying the options keeps WriteIndented off the shared instance, which may already
            // be locked.
            var opts = new JsonSerializerOptions(DefaultJSONOptions);
            opts.WriteIndented = true;
            return JsonSerializer.Serialize<T>(input, options: opts);
        }

        /// <summary>
        /// Plain text replacement: any property name ending in Guid whose value is null or "" gets
        /// Guid.Empty. For example, "OwnerGuid":null, becomes the empty Guid string. Only the
        /// compact form matches, with no space after the colon and a comma after the value.
        /// </summary>
        public static string FixPossibleNullGuids(string json)
        {
            return json
                .Replace("Guid\":null,", $"Guid\":\"{System.Guid.Empty}\",")
                .Replace("Guid\":\"\",", $"Guid\":\"{System.Guid.Empty}\",");
        }

        /// <summary>
        /// Any exception, such as malformed JSON or null input, returns defaultValue. The JSON text
        /// "null" does not throw, so for a reference type it returns null instead.
        /// </summary>
        public static T TryDeserialize<T>(string input, T defaultValue)
        {
            try
            {
                return JSON.Deserialize<T>(input);
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Throws JsonException on malformed input and ArgumentNullException on null.
        /// </summary>
        public static T Deserialize<T>(string input)
        {
            return JsonSerializer.Deserialize<T>(input, options: DefaultJSONOptions);
        }
    }
}
