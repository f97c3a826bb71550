using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using TestSupport;
using Xunit;

namespace TechIDAgent.Tests
{
    /// <summary>runupdater and forceupdater against a stand-in host offering one release.</summary>
    public class UpdaterTests : IDisposable
    {
        readonly AgentMachine agent = new AgentMachine();
        StubHost stub;

        public void Dispose()
        {
            stub?.Dispose();
            agent.Dispose();
        }

        /// <summary>The sample data with a release of the run folder's agent (stubs/TechIDHost/make_release.py).</summary>
        void Offer(string version, string hash = null)
        {
            string data = StubHost.CopySampleData(Path.Combine(agent.Folder, "data"));
            var script = Path.Combine(StubHost.RepoRoot, "stubs", "TechIDHost", "make_release.py");
            using (var p = Process.Start(new ProcessStartInfo("python3", $"\"{script}\" \"{data}\" {version}" + (hash != null ? " --hash " + hash : "")) { UseShellExecute = false }))
                p.WaitForExit();
            stub = StubHost.WithData(data);
            agent.Run($"clientguid {StubHost.SampleClientGuid} host {stub.Address}");
        }

        string Installed(string version) => Path.Combine(agent.Folder, "Telreria Software", "TechIDAgent_" + version);

        string HandOverLog(string version)
        {
            string log = Path.Combine(Installed(version), "Telreria Software", "Logs", "TechIDAgent.log");
            for (int i = 0; i < 60 && !(File.Exists(log) && File.ReadAllText(log).Contains("command line: update")); i++) Thread.Sleep(500);
            return File.Exists(log) ? File.ReadAllText(log) : "";
        }

        [Fact]
        public void TheCurrentVersionIsNotTakenAgain()
        {
            Offer(Telreria.Consts.Version);
            Assert.Contains("is current", agent.Run("doupdate runupdater").Output);
            Assert.False(Directory.Exists(Installed(Telreria.Consts.Version)));
        }

        [Fact]
        public void ANewerReleaseIsDownloadedCheckedUnpackedAndRunWithUpdate()
        {
            Offer("7.999windows");
            var (code, output) = agent.Run("doupdate runupdater");
            Assert.Equal(0, code);
            Assert.Contains("Updating to version 7.999windows", output);
            Assert.True(File.Exists(Path.Combine(Installed("7.999windows"), "TechIDAgent.exe")));
            Assert.Contains("command line: update", HandOverLog("7.999windows"));
        }

        [Fact]
        public void AWrongHashStopsTheUpdate()
        {
            Offer("7.999windows", new string('0', 64));
            Assert.Contains("hash does not match", agent.Run("runupdater").Output);
            Assert.False(Directory.Exists(Installed("7.999windows")));
        }

        [Fact]
        public void DoNotUpdateStopsEvenAForcedUpdate()
        {
            Offer("7.999windows");
            var (code, output) = agent.Run("donotupdate forceupdater");
            Assert.Equal(0, code);
            Assert.Contains("Updates are turned off", output);
            Assert.False(Directory.Exists(Installed("7.999windows")));
        }
    }
}
