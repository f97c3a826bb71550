using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;

using System.Net.Http.Headers;

namespace Telreria
{
    public class HttpHelper
    {
        /// <summary>
        /// Calls a URI and grabs the string result.
        /// </summary>
        /// <param name="url">The URI to grab the result from.</param>
        /// <returns>The string representation of the resource.</returns>
        public static string DownloadString(string url)
        {
            // Blocks on the async call with .Result, so failures surface as AggregateException; a
            // non-success status throws HttpRequestException.
            using (var client = new HttpClient())
            {
                using (var response = client.GetAsync(url).Result)
                {
                    response.EnsureSuccessStatusCode();
                    return response.Content.ReadAsStringAsync().Result;
                }
            }
        }

        /// <summary>
        /// Downloads a file from a URI.
        /// </summary>
        /// <param name="fileUrl">The URI to download from.</param>
        /// <param name="destinationPath">The file path to write the download to.</param>
        public static void DownloadFile(string fileUrl, string destinationPath)
        {
            using (var client = new HttpClient())
            {
                // Destination file is created or overwritten only after a success status is
                // confirmed.
                using (var response = client.GetAsync(fileUrl).Result)
                {
                    response.EnsureSuccessStatusCode();

                    // Open a stream to read content from the response.
                    using (var contentStream = response.Content.ReadAsStreamAsync().Result)
                    {
                        // Create a file stream to write the downloaded content.
                        using (var fileStream = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            // Copy the content of the response to the file stream.
                            contentStream.CopyTo(fileStream);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Signs and uploads a file, or only its last tailBytes bytes when tailBytes is between 0
        /// and the file length; a negative value sends the whole file. Returns true only on a
        /// success status within 30 seconds.
        /// </summary>
        public static bool UploadFile(RESTClient rc, string filePath, string uploadUrl, string privatekey, long tailBytes = -1)
        {
            if (!File.Exists(filePath))
                throw new FileNotFoundException("File not found.", filePath);

            // Stream stays open until the request finishes, because StreamContent reads from it
            // while sending.
            using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16, useAsync: true))
            {
                if (tailBytes >= 0 && tailBytes < fs.Length)
                    fs.Seek(-tailBytes, SeekOrigin.End);

                string fileName = Path.GetFileName(filePath);

                using (var content = new MultipartFormDataContent())
                {
                    // Build a content part with explicit headers
                    var fileContent = new StreamContent(fs);
                    fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

                    // For a multipart/form-data request, the MultipartFormDataContent header
                    // that specifies the boundaries for the message is automatically added.
                    // You may also consider adding a custom "Content-Disposition" header in the
                    // fileContent if your server needs specific field names.
                    content.Add(fileContent, "file", fileName);

                    RSA rsa = new RSA();
                    rsa.PrivateKey = privatekey;

                    // Timestamp comes from the server so the signature is checked against the
                    // server's clock, not the local one.
                    string timestamp = rc.Get("/management/time", new System.Collections.Specialized.NameValueCollection());
                    // Signed text is the file name, the literal " --- ", then the timestamp; the
                    // receiver must rebuild exactly this string.
                    string sig = rsa.CreateSignature(fileName + " --- " + timestamp, true);

                    // Set in the client's shared collection, replacing the entries of an earlier
                    // upload on the same RESTClient.
                    rc.nvc.Set("Time", timestamp);
                    rc.nvc.Set("Signature", sig);

                    // Send the POST request and await the response.
                    var sendTask = rc.client.PostAsync(uploadUrl + "?" + rc.nvc.ToString(), content);

                    // Wait with a max time of 30 seconds
                    var completed = sendTask.Wait(TimeSpan.FromSeconds(30));

                    // On timeout the send task is not cancelled and false is returned while the
                    // request may still complete.
                    if (completed)
                    {
                        HttpResponseMessage response = sendTask.Result;

                        if (response.IsSuccessStatusCode)
                        {
                            Console.WriteLine($"Upload succeeded: {response.StatusCode}");
                            return true;
                        }
                        else
                        {
                            // Read response content for diagnostics
                            var readTask = response.Content.ReadAsStringAsync();
                            string responseBody = "unknown";
                            if (readTask.Wait(TimeSpan.FromSeconds(5)))
                            {
                                responseBody = readTask.Result;
                            }
                            Console.WriteLine($"Upload failed: {(int)response.StatusCode} {response.ReasonPhrase}\n{responseBody}");
                        }
                    }
                }
            }

            return false;
        }
    }
}
