using System;
using System.Net.Http;
using System.Text.Json;

namespace ZenleZo.Windows.Setup.Install
{
    /// <summary>
    /// Thrown when the Agent CLI exits non-zero.
    /// Carries the exit code, the command that was run, and captured StdErr for diagnostics.
    /// </summary>
    public class AgentCliException : Exception
    {
        /// <summary>
        /// This is the Agent CLI process exit code. It is non-zero whenever this exception is
        /// thrown.
        /// </summary>
        public int ExitCode { get; }
        public string Command { get; }
        public string StdErr { get; }

        public AgentCliException(string command, int exitCode, string stdErr)
            : base($"TechIDAgent.exe {command} exited with code {exitCode}: {stdErr}")
        {
            Command = command;
            ExitCode = exitCode;
            StdErr = stdErr;
        }
    }
}
