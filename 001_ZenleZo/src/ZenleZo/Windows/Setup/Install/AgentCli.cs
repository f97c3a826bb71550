/*
 * Runs TechIDAgent.exe as a child process with arguments taken from an ICommandLineOption, sends
 * its output lines to the supplied log delegate, and returns the exit code with the captured
 * stdout and stderr. LinkToInstallation must be called first to set the executable path, or
 * RunAsync throws. With DryRun set, the command is only logged and a zero exit code is returned
 * without starting anything. Cancelling kills the whole process tree. An unsuccessful result logs
 * an error and throws unless throwOnError is false.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using Telreria;
using LogLevels = Telreria.BasicLogger.LogLevels;

namespace ZenleZo.Windows.Setup.Install;

    public class AgentCli(Action<string, LogLevels> log)
    {

        public Action<string,LogLevels> Log { get; set; } = log;
        public bool DryRun { get; set; } = false;

        /// <summary>
        /// Stays null until LinkToInstallation is called, and RunAsync refuses to run while it is
        /// null.
        /// </summary>
        private string? AgentExecutable;
        /// <summary>
        /// Link to an already installed TechIDAgent.exe in the path
        /// </summary>
        /// <param name="path">The path to the existing installation</param>
        public void LinkToInstallation(string path)
        {
            AgentExecutable = Path.Combine(path, "TechIDAgent.exe");
        }
        /// <summary>
        /// Run the TechIDAgent install process.
        /// </summary>
        /// <param name="cmd">Launch arguments as string</param>
        /// <param name="quiet">Log to progress log, or supress?</param>
        /// <param name="ct">Cancellation token for bailing out</param>
        /// <returns>Exit code, STOut, and StdErr</returns>
        /// <exception cref="OperationCanceledException"></exception>
        /// <exception cref="AgentCliException"></exception>
        public async Task<AgentResult> RunAsync(ICommandLineOption cmd, bool quiet=false, bool throwOnError=true, CancellationToken ct = default)
        {
            if (AgentExecutable == null)
                throw new InvalidOperationException("Cannot run Agent without attaching to an existing executable.");
            // LogString is used for the log and the exception, while CommandString is what the
            // process actually receives.
            var displayStr = cmd.LogString;
            Log($"  [cmd] TechIDAgent.exe {displayStr}", LogLevels.Info);
            if (DryRun)
            {
                // The delay still honours the token, so a cancelled dry run throws instead of
                // returning.
                await Task.Delay(100, ct);
                return new AgentResult { ExitCode = 0, StdOut = "" };
            }
            var stdout = new StringBuilder();
            var stderr = new StringBuilder();

            using var process = new Process();
            process.StartInfo = new ProcessStartInfo
            {
                FileName               = AgentExecutable,
                Arguments              = cmd.CommandString,
                RedirectStandardOutput = true,
                RedirectStandardError  = true,
                UseShellExecute        = false,
                CreateNoWindow         = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding  = Encoding.UTF8,
                WorkingDirectory       = Path.GetDirectoryName(AgentExecutable) ?? Environment.CurrentDirectory
            };

            // Continuations run asynchronously, so the awaiting code is not run inline on the
            // process event threads.
            var exited   = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
            var outClosed= new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            var errClosed= new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

            // Without this flag, Exited is never raised and the await on the exited task would
            // never finish.
            process.EnableRaisingEvents = true;
            process.Exited += (_, _) => exited.TrySetResult(process.ExitCode);

            process.OutputDataReceived += (_, e) =>
            {
                // A null line marks the end of the stream, which completes outClosed.
                if (e.Data == null) { outClosed.TrySetResult(true); return; }
                stdout.AppendLine(e.Data);
                if (!quiet) Log($"[STDOUT] {e.Data}", LogLevels.Info);
            };
            process.ErrorDataReceived += (_, e) =>
            {
                if (e.Data == null) { errClosed.TrySetResult(true); return; }
                stderr.AppendLine(e.Data);
                // Stderr lines are logged as warnings even when quiet is set.
                Log(e.Data, LogLevels.Warning);
            };

            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            // Set up after Start so Kill has a process. Errors are swallowed because the process
            // may exit between the HasExited check and Kill.
            using var reg = ct.Register(() => { try { if (!process.HasExited) process.Kill(entireProcessTree: true); } catch { } });

            int exitCode = await exited.Task.ConfigureAwait(false);

            // Exited can fire before the last redirected lines arrive. This waits up to 5 seconds
            // for both streams to close so the builders are complete, but never hangs on them.
            await Task.WhenAny(
                Task.WhenAll(outClosed.Task, errClosed.Task),
                Task.Delay(5000)
            ).ConfigureAwait(false);

            var result = new AgentResult
            {
                ExitCode = exitCode,
                StdOut   = stdout.ToString().Trim(),
                StdErr   = stderr.ToString().Trim()
            };

            // A process killed by cancellation still completes the exited task. This check turns
            // that case into OperationCanceledException instead of returning the killed process's
            // result.
            ct.ThrowIfCancellationRequested();

            if (!result.Success)
            {
                Log($"TechIDAgent.exe {displayStr} exited with code {exitCode}",LogLevels.Error);
                if (throwOnError)
                    throw new AgentCliException(displayStr, exitCode, result.StdErr);
            }
            return result;
        }

        /// <summary>
        /// Wraps the raw argument string in a CommandLineAction.
        /// </summary>
        public async Task<AgentResult> RunAsync(string cmd, bool quiet=false, bool throwOnError = true, CancellationToken ct = default)
            => await RunAsync(new CommandLineAction(cmd), quiet, throwOnError, ct);
    }
