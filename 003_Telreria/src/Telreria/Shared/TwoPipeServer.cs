using System;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

namespace Telreria.Shared
{
	/// <summary>
	/// Server owns the request pipe ({channelName}.req) and the response pipe
	/// ({channelName}.resp) and spins a background loop that reads a string from
	/// the request pipe, passes it to Worker, then writes the returned string back
	/// over the response pipe.
	/// Failures do not exit the loop:
	///   - EndOfStreamException: the peer went away; both streams are closed and
	///     the loop accepts a new connection.
	///   - IOException: the loop backs off 5 seconds before trying again.
	/// After every pass the loop pauses 500ms before creating the next pipes.
	/// </summary>
	public sealed class TwoPipeServer : IDisposable
	{
		/// <summary>
		/// Caps each message in either direction at 1 MiB (1024 * 1024 bytes); the same limit is
		/// set in TwoPipeClient and the two must stay equal.
		/// </summary>
		private const int MaxBytes = 1024 * 1024;
		private readonly string _reqName;
		private readonly string _respName;
		private readonly CancellationTokenSource _cts = new CancellationTokenSource();
		private readonly Thread _thread;
		public Func<string, string> Worker { get; private set; }
		private readonly bool _allow_admin;
		private readonly bool _allow_all;

		public TwoPipeServer(string channelName,
			Func<string, string> worker,
			bool allow_admin = false,
			bool allow_all = false)
		{
			_reqName = "Ipc_" + channelName + ".req";
			_respName = "Ipc_" + channelName + ".resp";
			_allow_admin = allow_admin;
			_allow_all = allow_all;
			// A null worker is swapped for one that echoes the request inside a fixed message, so
			// the loop always has a reply to send.
			Worker = worker ?? (s => "No worker to handle (" + s + ")");
			// A background thread, so a live loop does not keep the process from exiting.
			_thread = new Thread(ServerLoop)
			{
				IsBackground = true,
				Name = "TwoPipeServer(" + _reqName + "," + _respName + ")"
			};
			_thread.Start();
		}

		private static NamedPipeServerStream NewServer(string name,
			PipeDirection dir,
			bool allow_admin = false,
			bool allow_all = false)
		{
			// One instance per name means only one client pair can be connected at a time; a
			// second client waits until the loop re-accepts.
			return new NamedPipeServerStream(name,
				dir,
				maxNumberOfServerInstances: 1,
				transmissionMode: PipeTransmissionMode.Byte,
				options: PipeOptions.Asynchronous,
				inBufferSize: 0,
				outBufferSize: 0,
				pipeSecurity: BuildPipeSecurity(allow_admin, allow_all)
			);
		}

		private static PipeSecurity BuildPipeSecurity(bool allow_admin, bool allow_all)
		{
			// The ACL always grants full control to the creating user and LocalSystem; the flags
			// below only add read/write for Administrators or Everyone.
			var security = new PipeSecurity();
			using (var current = WindowsIdentity.GetCurrent())
			{
				SecurityIdentifier user;
				// Where the platform has no Windows accounts (Mono) there is no ACL to build; the pipe's
				// socket then gets the process's default mode, so other users are refused.
				try { user = current.User; } catch (NotImplementedException) { return null; }
				security.AddAccessRule(new PipeAccessRule(user, PipeAccessRights.FullControl, AccessControlType.Allow));
			}
			security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
				PipeAccessRights.FullControl, AccessControlType.Allow));
			if (allow_admin)
				security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
					PipeAccessRights.ReadWrite, AccessControlType.Allow));
			if (allow_all)
				security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null),
					PipeAccessRights.ReadWrite, AccessControlType.Allow));
			return security;
		}


		private void ServerLoop()
		{
			var token = _cts.Token;
			while (!token.IsCancellationRequested)
			{
				NamedPipeServerStream serverResp = null;
				NamedPipeServerStream serverReq = null;
				try
				{
					// The response pipe is accepted before the request pipe, matching the client,
					// which connects .resp first; if either side swapped the order, both would
					// wait on a pipe the other has not opened.
					serverResp = NewServer(_respName, PipeDirection.Out, _allow_admin, _allow_all);
					serverResp.WaitForConnection();

					serverReq = NewServer(_reqName, PipeDirection.In, _allow_admin, _allow_all);
					serverReq.WaitForConnection();

					// One connection serves many request/response pairs in strict turn, so a reply
					// always answers the most recent request.
					while (!token.IsCancellationRequested)
					{
						var request = Io.ReadUtf8(serverReq, MaxBytes);
						var response = Worker(request);
						Io.WriteUtf8(serverResp, response, MaxBytes);
					}
				}
				catch (EndOfStreamException)
				{
					// the peer went away - fall through to close both streams
					// and loop around for a re-accept.
				}
				catch (IOException)
				{
					// pipe failure - back off before creating the next instances.
					token.WaitHandle.WaitOne(TimeSpan.FromMilliseconds(5000));
				}
				catch (ObjectDisposedException)
				{
					// streams were disposed - exit
					return;
				}
				catch (Exception)
				{
					// any other failure: close both streams and start over
				}
				finally
				{
					// Disposal errors are swallowed so they cannot end the loop.
					try { serverReq?.Dispose(); } catch { }
					try { serverResp?.Dispose(); } catch { }
				}
				// Also runs after a cancel, where the signalled handle returns at once.
				token.WaitHandle.WaitOne(TimeSpan.FromMilliseconds(500));
			}
		}

		public void Dispose()
		{
			// The join is bounded at 1 second; the loop may still be blocked in WaitForConnection
			// and then outlives Dispose, still reading the token, so the token source is disposed
			// only once the loop has ended.
			_cts.Cancel();
			// bounded join
			try { _thread.Join(millisecondsTimeout: 1000); } catch { }
			if (!_thread.IsAlive) _cts.Dispose();
		}
	}
}
