using System;
using System.IO.Pipes;
using System.Threading;

namespace Telreria.Shared
{
	/// <summary>
	/// Pairs with TwoPipeServer: writes requests to "{channelName}.req" and reads
	/// responses from "{channelName}.resp".
	/// Timeouts: timeoutMs bounds each pipe connect and, via a CancellationTokenSource,
	/// the response read.
	/// </summary>
	public sealed class TwoPipeClient : IDisposable
	{
		/// <summary>
		/// Must equal TwoPipeServer.MaxBytes.
		/// </summary>
		private const int MaxBytes = 1024 * 1024;
		private readonly string _reqName;
		private readonly string _respName;
		private NamedPipeClientStream _req;
		private NamedPipeClientStream _resp;
		private readonly object _lock = new object();

		public TwoPipeClient(string channelName)
		{
			_reqName = "Ipc_" + channelName + ".req";
			_respName = "Ipc_" + channelName + ".resp";
		}

		private static NamedPipeClientStream NewClient(string name,
			PipeDirection dir)
		{
			return new NamedPipeClientStream(
				serverName: ".",
				pipeName: name,
				direction: dir,
				options: PipeOptions.Asynchronous
			);
		}

		private void EnsureConnected(int timeoutMs)
		{
			// Reuses the pair only while both ends are connected; if either has dropped, both are
			// rebuilt so the server sees a fresh .resp/.req pair.
			if (_req != null && _req.IsConnected && _resp != null && _resp.IsConnected) return;
			try { _resp?.Dispose(); } catch { }
			try { _req?.Dispose(); } catch { }
			// The response pipe is connected first because the server accepts it before creating
			// the request pipe.
			_resp = NewClient(_respName, PipeDirection.In);
			_req = NewClient(_reqName, PipeDirection.Out);
			// Each connect has its own timeoutMs budget, so connecting alone can take up to twice
			// timeoutMs.
			_resp.Connect(timeoutMs);
			_req.Connect(timeoutMs);
		}

		/// <summary>Send one request and wait (up to timeoutMs) for its response.</summary>
		public string SendAndReceive(string message, int timeoutMs = 5000)
		{
			if (message == null) throw new ArgumentNullException("message");
			// The lock keeps each write and its read together, so replies cannot be matched to
			// another caller's request.
			lock (_lock)
			{
				EnsureConnected(timeoutMs);
				// The write has no timeout; only the read below is cancelled after timeoutMs.
				Io.WriteUtf8(_req, message, MaxBytes);

				var cts = new CancellationTokenSource(timeoutMs);
				// A cancelled read becomes a TimeoutException; the pipes are closed, so a late reply
				// is never read as the answer to the next request, which connects anew.
				try { return IoAsync.ReadUtf8Async(_resp, MaxBytes, cts.Token).GetAwaiter().GetResult(); }
				catch (OperationCanceledException) { Dispose(); throw new TimeoutException("Timed out waiting for response."); }
				finally { cts.Dispose(); }
			}
		}

		public void Dispose()
		{
			try { _req?.Dispose(); } catch { }
			try { _resp?.Dispose(); } catch { }
			_req = null;
			_resp = null;
		}
        /// <summary>
        /// Serializes input to JSON, sends it over the pipe, and deserializes the response.
        /// Returns false (with output left at default) on any failure/timeout.
        /// </summary>
        public static bool TypedExchange<I, O>(string channel, I input, out O output, int timeoutMs = 5000, BasicLogger logger = null)
        {
            try
            {
                logger?.Log(" making ipc call", BasicLogger.LogLevels.Unspecified);
                // A new client per call, so every typed exchange connects and disconnects once.
                using (var client = new TwoPipeClient(channel))
                {
                    var req_json = JSON.Serialize(input);
                    logger?.Log(" --> " + (req_json?.Length ?? 0) + " chars", BasicLogger.LogLevels.Unspecified);
                    var resp_json = client.SendAndReceive(req_json, timeoutMs);
                    logger?.Log(" <-- " + (resp_json?.Length ?? 0) + " chars", BasicLogger.LogLevels.Unspecified);
                    output = JSON.Deserialize<O>(resp_json);
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Any failure (connect, timeout, bad JSON) is logged with its full exception text
                // and reported as false.
                logger?.Log($" FAIL DUE TO: {ex}" , BasicLogger.LogLevels.Unspecified);
                output = default;
                return false;
            }
        }
    }
}
