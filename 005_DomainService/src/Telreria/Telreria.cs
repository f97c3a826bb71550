/*
 * Provides static helpers for blocking HTTP transfers and for JSON handling with one shared set of
 * serializer options. Downloads fetch a URL into a string or a file, and throw when the server
 * answers with a non-success status. The upload sends a file, or only its last bytes, as multipart
 * form data through a RESTClient. Before posting, it fetches the server's time, signs the filename
 * together with that time, and puts both into the client's query collection. The JSON methods read
 * and write through DefaultJSONOptions, so changing those options changes every call.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Telreria
{
    public class HttpHelper
    {
        /// <summary>
        /// Blocks until the whole response body has been read, and throws HttpRequestException for
        /// any non-success status.
        /// </summary>
        public static string DownloadString(string url)
        {
            using (HttpClient client = new HttpClient())
            {
                using (HttpResponseMessage response = client.GetAsync(url).Result)
                {
                    // Ensure the response status code indicates success (200 OK)
                    response.EnsureSuccessStatusCode();

                    // Read the content as a string
                    return response.Content.ReadAsStringAsync().Result;
                }
            }
        }
        /// <summary>
        /// A non-success status throws before the destination is opened, so an existing file is
        /// left untouched; on success, FileMode.Create truncates any existing file.
        /// </summary>
        public static void DownloadFile(string fileUrl, string destinationPath)
        {
            using (HttpClient client = new HttpClient())
            {
                using (HttpResponseMessage response = client.GetAsync(fileUrl).Result)
                {
                    response.EnsureSuccessStatusCode();

                    // Read the content as a stream
                    using (Stream contentStream = response.Content.ReadAsStreamAsync().Result)
                    {
                        // Open or create the destination file
                        using (Stream fileStream = new FileStream(destinationPath, System.IO.FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            // Copy the content stream to the file stream
                            contentStream.CopyTo(fileStream);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Returns true only for a success status; returns false for a failure status or if the
        /// post does not finish within 30 seconds. Throws FileNotFoundException when the path does
        /// not exist.
        /// </summary>
        public static bool UploadFile(RESTClient rc, string filePath, string uploadUrl, string privatekey, long tailBytes = -1)
        {
            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException("File not found.", filePath);
            }

            using (FileStream fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, useAsync: true))
            {
                // For a 1000-byte file, tailBytes 200 seeks to offset 800 and sends the last 200
                // bytes; -1, or any value of at least 1000, sends the whole file, and 0 sends an
                // empty body.
                if (tailBytes >= 0 && tailBytes < fileStream.Length)
                {
                    fileStream.Seek(origin: SeekOrigin.End, offset: -tailBytes);
                }
                string filename = Path.GetFileName(filePath);
                using (MultipartFormDataContent content = new MultipartFormDataContent())
                {
                    StreamContent streamContent = new StreamContent(fileStream);
                    streamContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
                    content.Add(streamContent, "file", filename);

                    // Create RSA signature for the filename
                    Telreria.RSA rsa = new Telreria.RSA();
                    rsa.PrivateKey = privatekey;
                    // The signed text is the filename, " --- " and this time string, so the same
                    // file signed at another time gets a different signature.
                    string time = rc.Get("/management/time", new System.Collections.Specialized.NameValueCollection());
                    string signature = rsa.CreateSignature(filename + " --- " + time, true);
                    // These entries are set in the client's shared collection and are never
                    // removed here; a second call on one RESTClient replaces them.
                    rc.nvc.Set("Time", time);
                    rc.nvc.Set("Signature", signature);

                    // Every entry in rc.nvc, not only Time and Signature, goes into the query
                    // string.
                    var postTask = rc.client.PostAsync(uploadUrl + "?" + rc.nvc.ToString(), content);
                    if (postTask.Wait(TimeSpan.FromSeconds(30)))
                    {
                        HttpResponseMessage response = postTask.Result;                        
                        if (response.IsSuccessStatusCode)
                        {
                            Console.WriteLine($"Upload succeeded: {response.StatusCode}");
                            string locationAvailable = response.Headers.Location?.ToString();
                            return true;
                        }
                        else
                        {
                            var readSvTask = response.Content.ReadAsStringAsync();
                            string body = "unknown";
                            // If the error body cannot be read within 5 seconds, the message shows
                            // "unknown" instead.
                            if (readSvTask.Wait(TimeSpan.FromSeconds(5)))
                            {
                                body = readSvTask.Result;
                            }

                            Console.WriteLine($"Upload failed: {(int)response.StatusCode} {response.ReasonPhrase}\n{body}");
                        }
                        return false;
                    }
                    else
                    {
                        return false;
                    }
                }
            }
        }
    }

    public class JSON
    {
        /// <summary>
        /// Field names are used exactly as declared in both directions, and reading matches them
        /// case-insensitively.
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
        /// Copies five of the default settings onto the caller's options. ReferenceHandler and any
        /// other settings on opts keep their values.
        /// </summary>
        public static void SetDefaultJsonOptions(JsonSerializerOptions opts)
        {
            opts.AllowTrailingCommas = DefaultJSONOptions.AllowTrailingCommas;
            opts.IncludeFields = DefaultJSONOptions.IncludeFields;
            opts.PropertyNameCaseInsensitive = DefaultJSONOptions.PropertyNameCaseInsensitive;
            opts.DictionaryKeyPolicy = DefaultJSONOptions.DictionaryKeyPolicy;
            opts.PropertyNamingPolicy = DefaultJSONOptions.PropertyNamingPolicy;
        }

        public static void Serialize<T>(Utf8JsonWriter s, T input) { System.Text.Json.JsonSerializer.Serialize(s, input, DefaultJSONOptions); }
        public static string Serialize<T>(T input) { return System.Text.Json.JsonSerializer.Serialize(input, DefaultJSONOptions); }
        public static void Serialize<T>(StreamWriter sw, T input)
        {
            // This writes straight to the base stream and skips the writer's buffer, so text still
            // held in the writer is flushed first.
            sw.Flush();
            System.Text.Json.JsonSerializer.Serialize(sw.BaseStream, input, typeof(T), DefaultJSONOptions);
        }

        public static string SerializePretty<T>(T input)
        {
            // A copy is made because JsonSerializerOptions cannot be changed once it has been
            // used, and setting WriteIndented on the shared instance would also affect every other
            // call.
            var opts = new JsonSerializerOptions(DefaultJSONOptions);
            opts.WriteIndented = true;
            return System.Text.Json.JsonSerializer.Serialize(input, opts);
        }

        /// <summary>
        /// Works on raw text: "OwnerGuid":null, becomes
        /// "OwnerGuid":"00000000-0000-0000-0000-000000000000",. Only keys ending in Guid that are
        /// followed by a comma match, so the last property before a closing brace is left as it is.
        /// </summary>
        public static string FixPossibleNullGuids(string json)
        {
            return json.Replace("Guid\":null,", $"Guid\":\"{Guid.Empty}\",").Replace("Guid\":\"\",", $"Guid\":\"{Guid.Empty}\",");
        }

        /// <summary>
        /// Any exception returns defaultValue, including one thrown for null input. JSON text
        /// "null" does not throw, so it yields default(T) rather than defaultValue.
        /// </summary>
        public static T TryDeserialize<T>(string input, T defaultValue)
        {
            try
            {
                return Deserialize<T>(input);
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        public static T Deserialize<T>(String input) { return System.Text.Json.JsonSerializer.Deserialize<T>(input, DefaultJSONOptions); }
    }
}
