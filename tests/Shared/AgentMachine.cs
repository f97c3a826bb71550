using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace TestSupport
{
    /// <summary>
    /// One agent machine: its own registry (MONO_REGISTRY_PATH), account store (TECHID_ACCOUNTS_FILE)
    /// and working folder, running TechIDAgent.exe from its start as the README does.
    /// </summary>
    public sealed class AgentMachine : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "agent-" + Guid.NewGuid().ToString("N"));
        public readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TechIDAgent.exe");
        public string Registry => Path.Combine(Folder, "registry");
        public string AccountsFile => Path.Combine(Folder, "accounts.txt");

        Process service;

        public AgentMachine() { Directory.CreateDirectory(Folder); }

        /// <summary>Runs the agent as the service TechIDAgent, hosted by mono-service, until Dispose.</summary>
        public void StartService() =>
            service = Process.Start(StartInfo("mono-service", $"--no-daemon -l:\"{Path.Combine(Folder, "service.lock")}\" \"{Exe}\""));

        public ProcessStartInfo StartInfo(string file, string arguments)
        {
            var psi = new ProcessStartInfo(file, arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true,
                WorkingDirectory = Folder,
            };
            psi.EnvironmentVariables["MONO_REGISTRY_PATH"] = Registry;
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            psi.EnvironmentVariables["TECHID_ACCOUNTS_FILE"] = AccountsFile;
            return psi;
        }

        /// <summary>Runs "mono TechIDAgent.exe args"; returns the exit code and what it printed.</summary>
        public (int ExitCode, string Output) Run(string arguments, string input = "")
        {
            using (var p = Process.Start(StartInfo("mono", $"\"{Exe}\" {arguments}")))
            {
                p.StandardInput.Write(input);
                p.StandardInput.Close();
                var stderr = p.StandardError.ReadToEndAsync();
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return (p.ExitCode, output + stderr.Result);
            }
        }

        /// <summary>The account store's lines: kind, name, display name, description, enabled, password, members.</summary>
        public string[][] Accounts() => File.Exists(AccountsFile)
            ? File.ReadAllLines(AccountsFile).Select(l => l.Split('\t')).ToArray() : new string[0][];

        public void Dispose()
        {
            try { service?.Kill(); service?.WaitForExit(5000); } catch { }
            try { Directory.Delete(Folder, true); } catch { }
        }
    }
}
