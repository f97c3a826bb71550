using System.Net.Http;
using System.Text.Json;

namespace ZenleZo.Windows.Setup.Install
{
    /// <summary>
    /// Captured result of a Agent CLI entrypoint.
    /// Exit codes follow https://sysexits.com/
    /// </summary>
    public class AgentResult
    {
        public int ExitCode { get; set; }

        /// <summary>Captured stdout when the call is not interactive; otherwise empty.</summary>
        public string StdOut { get; set; } = "";

        /// <summary>Captured stderr.</summary>
        public string StdErr { get; set; } = "";

        /// <summary>
        /// Only exit code 0 counts as success.
        /// </summary>
        public bool Success => ExitCode == 0;

        /// <summary>StdOut parsed as JSON (Entrypoint JSON map). Null if nothing was captured.</summary>
        public JsonElement Json() => JsonDocument.Parse(string.IsNullOrWhiteSpace(StdOut) ? "null" : StdOut).RootElement;

        /// <summary>StdOut deserialized into a typed model.</summary>
        public T? JsonAs<T>() => string.IsNullOrWhiteSpace(StdOut)
            ? default
            : JsonSerializer.Deserialize<T>(StdOut);
    }
}
