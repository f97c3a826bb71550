/*
 * Wraps System.Text.Json so that serialization and deserialization share one options object,
 * DefaultJSONOptions: fields included, member and dictionary key names kept as written,
 * case-insensitive name matching when reading, trailing commas accepted and reference cycles
 * dropped. SetDefaultJsonOptions copies most of these settings onto another options object, and
 * SerializePretty works on a copy.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Telreria
{
    public class JSON
    {
        /// <summary>
        /// Public, static and shared by every method here; System.Text.Json makes an options
        /// instance read-only after its first use, so later changes to it throw.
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
        /// Copies five settings; ReferenceHandler and any other setting on opts stay as they were.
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
            JsonSerializer.Serialize(s, input, DefaultJSONOptions);
        }

        public static string Serialize<T>(T input)
        {
            return JsonSerializer.Serialize(input, DefaultJSONOptions);
        }

        public static void Serialize<T>(StreamWriter sw, T input)
        {
            // Writes straight to the base stream, so anything already buffered in the StreamWriter
            // is flushed first.
            sw.Flush();
            JsonSerializer.Serialize(sw.BaseStream, input, typeof(T), DefaultJSONOptions);
        }

        public static string SerializePretty<T>(T input)
        {
            // The copy constructor gives a separate, writable instance, so turning on indentation
            // leaves the shared options untouched.
            JsonSerializerOptions PrettyPrint = new JsonSerializerOptions(DefaultJSONOptions);
            PrettyPrint.WriteIndented = true;

            return JsonSerializer.Serialize(input, PrettyPrint);
        }

        public static string FixPossibleNullGuids(string json)
        {
            // Text replacement for properties whose names end in Guid: a null or empty value
            // becomes the text of Guid.Empty. Only the exact form with no spaces and a following
            // comma matches, so the last property of an object is left as is.
            return json.Replace("Guid\":null,", $"Guid\":\"{Guid.Empty}\",").Replace("Guid\":\"\",", $"Guid\":\"{Guid.Empty}\",");
        }

        public static T? TryDeserialize<T>(string input, T? defaultValue)
        {
            try
            {
                // A null result or any exception yields defaultValue.
                return Deserialize<T>(input) ?? defaultValue;
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        public static T? Deserialize<T>(string input)
        {
            return JsonSerializer.Deserialize<T>(input, DefaultJSONOptions);
        }

        public static T? Deserialize<T>(Span<byte> input)
        {
            return JsonSerializer.Deserialize<T?>(input, DefaultJSONOptions);
        } 
    }
}
