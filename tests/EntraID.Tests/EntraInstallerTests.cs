using System.Diagnostics;
using System.Text.Json.Nodes;
using TestSupport;
using Xunit;

namespace EntraID.Tests
{
    /// <summary>
    /// The stand-ins at the addresses the code names: the central host on https://ch001.techid.example/
    /// and Graph and ARM on 127.0.0.2, with az on PATH (stubs/entra-setup.sh).
    /// </summary>
    public sealed class EntraStandIns : IDisposable
    {
        public readonly StubHost Host = StubHost.WithData(StubHost.SampleData, "--https-port 443");
        readonly Process azure;

        public EntraStandIns()
        {
            string dll = Path.Combine(StubHost.RepoRoot, "stubs", "Azure", "bin", "Debug", "Azure.Stub.dll");
            azure = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --data \"{Path.Combine(StubHost.RepoRoot, "stubs", "Azure", "data.json")}\"") { UseShellExecute = false, RedirectStandardOutput = true })!;
            for (int i = 0; i < 100; i++)
            {
                try { Graph("stub/state"); return; } catch (HttpRequestException) { Thread.Sleep(200); }
            }
            Dispose();
            throw new Exception("Graph and ARM stand-in did not start");
        }

        public string Graph(string path)
        {
            using var http = new HttpClient();
            return http.GetStringAsync("https://graph.microsoft.com/" + path).GetAwaiter().GetResult();
        }

        public void Dispose()
        {
            try { azure.Kill(); azure.WaitForExit(5000); } catch { }
            Host.Dispose();
        }
    }

    public class EntraInstallerTests : IClassFixture<EntraStandIns>
    {
        const string TenantId = "7c1d2e3f-4a5b-4c6d-8e9f-0a1b2c3d4e5f";
        readonly EntraStandIns standIns;

        public EntraInstallerTests(EntraStandIns standIns) => this.standIns = standIns;

        /// <summary>The wizard in a terminal (it ends on ReadKey), with its answers on stdin; returns what it printed.</summary>
        static string Wizard(string home, string answers)
        {
            string dll = Path.Combine(AppContext.BaseDirectory, "ZenleZo.EntraID.Installer.dll");
            var psi = new ProcessStartInfo("script", $"-qec \"dotnet '{dll}'\" /dev/null")
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = home,
            };
            psi.Environment["HOME"] = home;
            using var p = Process.Start(psi)!;
            p.StandardInput.Write(answers);
            p.StandardInput.Flush();
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return output;
        }

        [Fact]
        public void WizardLinksTheTenantAsANewAgentAndTakesItOverOnlyOnceItsKeyIsCleared()
        {
            string home = Path.Combine(Path.GetTempPath(), "entra-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(home);
            // A bad ClientGuid ends the run.
            string output = Wizard(home, "not-a-guid\n");
            Assert.Contains("Invalid ClientGuid", output);
            Assert.DoesNotContain("Logging into EntraID", output);

            // No logout, no convert, a new link, no InstanceName, the default domain, not JIT, a
            // FriendlyName, defaults, not hybrid.
            string answers = $"{StubHost.SampleClientGuid}\nn\nn\ny\nn\n\nn\nContoso cloud\n\n\n\n\nn\n\nx";
            Assert.Contains("Done. Press any key to exit. Agent options", Wizard(home, answers));

            // A second link on the tenant posts a new key for the same DomainGuid: refused until
            // the key is cleared in the portal.
            output = Wizard(home, answers);
            Assert.Contains("Take over failed.", output);
            Assert.DoesNotContain("Done. Press any key", output);
            standIns.Host.Post("stub/clearkey/" + TenantId);
            output = Wizard(home, answers);
            Assert.Contains("Take over worked.", output);
            Assert.Contains("Done. Press any key to exit. Agent options", output);

            var agent = JsonNode.Parse(standIns.Host.Get("stub/state"))!["Agents"]![TenantId]!;
            Assert.Equal("{azureprimary}&DomainGuid=" + TenantId, (string?)agent["CallURL"]);
            Assert.Equal("contosodental.onmicrosoft.com", (string?)agent["Info"]!["Name"]);
            var options = agent["Options"]!;
            Assert.Equal("Contoso cloud", (string?)options["FriendlyName"]!["Value"]);
            Assert.Equal("AzureAD", (string?)options["AccountType"]!["Value"]);

            var primary = new Telreria.RSA(File.ReadAllText(Path.Combine(StubHost.SampleData, "keys", "azureprimary.xml")).Trim());
            Assert.Equal(TenantId, primary.DecryptS((string?)options["enc.TenantId"]!["Value"]));
            string secret = primary.DecryptS((string?)options["enc.ClientSecret"]!["Value"]);
            var apps = JsonNode.Parse(standIns.Graph("stub/state"))!["applications"]!.AsArray();
            Assert.Contains(apps, a => (string?)a!["passwordCredentials"]![0]!["secretText"] == secret);
            var domainKey = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(primary.DecryptS((string?)options["enc.DomainPrivateKey"]!["Value"])));
            Assert.Equal((string?)agent["Info"]!["PublicKey"], new Telreria.RSA(domainKey).PublicKey);
        }
    }
}
