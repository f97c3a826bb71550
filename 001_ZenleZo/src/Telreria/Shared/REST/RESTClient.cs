using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;

namespace Telreria
{
    /// <summary>
    /// Base of the REST clients of the central host: one HttpClient on the host address, and a
    /// query string (nvc) sent with every call. A 401 answer throws UnauthorizedException, any
    /// other failure throws HttpRequestException.
    /// </summary>
    public class RESTClient
    {
        /// <summary>Host address per ClientGuid, set by callers that name the host explicitly.</summary>
        public static Dictionary<string, string> HostAddressClientGuidCache = new Dictionary<string, string>();

        /// <summary>Gets one line per request.</summary>
        public static Action<string, BasicLogger.LogLevels> LoggingFunction;

        public NameValueCollection nvc = HttpUtility.ParseQueryString(string.Empty);
        public HttpClient client;

        public RESTClient(string hostAddress, double timeout)
        {
            if (!string.IsNullOrWhiteSpace(hostAddress)) Setup(hostAddress, timeout);
        }

        public Uri BaseAddress => client?.BaseAddress;

        /// <summary>Points the client at hostAddress (seconds of timeout per request).</summary>
        public void Setup(string hostAddress, double timeout)
        {
            if (!hostAddress.EndsWith("/")) hostAddress += "/";
            client = new HttpClient { BaseAddress = new Uri(hostAddress), Timeout = TimeSpan.FromSeconds(timeout) };
        }

        /// <summary>The address cached for clientGuid, else defaultAddress, else Consts.TechIDHostAddress.</summary>
        public string GetHostAddress(string clientGuid, string defaultAddress)
        {
            if (HostAddressClientGuidCache.TryGetValue(clientGuid, out string address)) return address;
            return string.IsNullOrWhiteSpace(defaultAddress) ? Consts.TechIDHostAddress : defaultAddress;
        }

        public virtual void SetLastStatusCode(HttpResponseMessage response, string location)
        {
            LoggingFunction?.Invoke($"{response.RequestMessage?.Method} {location} -> {(int)response.StatusCode}",
                response.IsSuccessStatusCode ? BasicLogger.LogLevels.Debug : BasicLogger.LogLevels.Warning);
        }

        public string Get(string endpoint, NameValueCollection query)
        {
            return Send(HttpMethod.Get, endpoint, null, query).GetAwaiter().GetResult();
        }

        public Task<string> _Get(string endpoint)
        {
            return Send(HttpMethod.Get, endpoint, null, null);
        }

        public string Post(string endpoint, HttpContent content)
        {
            return Send(HttpMethod.Post, endpoint, content, null).GetAwaiter().GetResult();
        }

        public string Put(string endpoint, HttpContent content)
        {
            return Send(HttpMethod.Put, endpoint, content, null).GetAwaiter().GetResult();
        }

        /// <summary>The default for an empty body or one that is not JSON of type T.</summary>
        public T Deserialize<T>(string json, T defaultValue)
        {
            if (string.IsNullOrWhiteSpace(json)) return defaultValue;
            try
            {
                T value = JSON.Deserialize<T>(json);
                return value == null ? defaultValue : value;
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        private async Task<string> Send(HttpMethod method, string endpoint, HttpContent content, NameValueCollection query)
        {
            if (client == null) throw new InvalidOperationException("No host address set");
            var all = HttpUtility.ParseQueryString(string.Empty);
            all.Add(nvc);
            if (query != null) all.Add(query);
            string location = endpoint.TrimStart('/') + (all.Count > 0 ? "?" + all : "");
            using (var request = new HttpRequestMessage(method, location) { Content = content })
            using (var response = await client.SendAsync(request).ConfigureAwait(false))
            {
                SetLastStatusCode(response, endpoint);
                string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                    throw new UnauthorizedException($"{method} {endpoint} refused: {body}");
                if (!response.IsSuccessStatusCode)
                    throw new HttpRequestException($"{method} {endpoint} failed with {(int)response.StatusCode} {response.ReasonPhrase}");
                return body;
            }
        }
    }
}
