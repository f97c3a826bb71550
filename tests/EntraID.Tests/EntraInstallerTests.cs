using System.Diagnostics;
using System.Net.Http.Headers;
using System.Text.Json.Nodes;
using Microsoft.Graph;
using TechIDAgent.EntraID.Shared;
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
        public readonly string Token;

        public EntraStandIns()
        {
            string dll = Path.Combine(StubHost.RepoRoot, "stubs", "Azure", "bin", "Debug", "Azure.Stub.dll");
            azure = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --data \"{Path.Combine(StubHost.RepoRoot, "stubs", "Azure", "data.json")}\"") { UseShellExecute = false, RedirectStandardOutput = true })!;
            Az("login");
            Token = (string)JsonNode.Parse(Az("account get-access-token --resource https://graph.microsoft.com/"))!["accessToken"]!;
            for (int i = 0; i < 100; i++)
            {
                try { Graph("stub/state"); return; } catch (HttpRequestException) { Thread.Sleep(200); }
            }
            Dispose();
            throw new Exception("Graph and ARM stand-in did not start");
        }

        public static string Az(string arguments)
        {
            using var p = Process.Start(new ProcessStartInfo("az", arguments) { UseShellExecute = false, RedirectStandardOutput = true })!;
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return output;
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

        GraphServiceClient Graph(string token) => new GraphServiceClient(
            new HttpClient { DefaultRequestHeaders = { Authorization = new AuthenticationHeaderValue("bearer", token) } },
            baseUrl: "https://graph.microsoft.com/v1.0/");

        [Fact]
        public async Task ResourceGroupSearchFindsTheFunctionAppOfEachMatchingGroup()
        {
            var search = new ResourceGroupSearch(standIns.Token, "https://management.azure.com/");
            await search.FindResourceGroupsAsync("techidmgr");
            var found = Assert.Single(search.ResourceGroups);
            Assert.Equal(("5e6f7a8b-9c0d-4e1f-a2b3-c4d5e6f7a8b9", "techidmgr-contoso", "techidmgr-contoso-func"),
                (found.SubscriptionId, found.ResourceGroupName, found.FunctionAppName));

            await Assert.ThrowsAsync<HttpRequestException>(() => new ResourceGroupSearch("not-a-token", "https://management.azure.com/").FindResourceGroupsAsync(""));
        }

        [Fact]
        public async Task AppRegistrationIsCreatedWithASecretAndMadeGlobalAdministrator()
        {
            var graph = Graph(standIns.Token);
            var made = await AzureAppRegistration.CreateAzureApplicationAsync(graph, "ZenleZo.EntraID.Secondary");
            await AzureAppRegistration.AssignGlobalAdministratorRoleAsync(graph, made["Service principal ID"]);

            var state = JsonNode.Parse(standIns.Graph("stub/state"))!;
            var app = state["applications"]!.AsArray().Single(a => (string?)a!["appId"] == made["Application (client) ID"])!;
            Assert.Equal("ZenleZo.EntraID.Secondary", (string?)app["displayName"]);
            Assert.Equal(made["Client secret"], (string?)app["passwordCredentials"]![0]!["secretText"]);
            Assert.True(DateTimeOffset.Parse(made["EndDateTime"]) > DateTimeOffset.UtcNow.AddYears(1));
            var role = state["roleAssignments"]!.AsArray().Single(r => (string?)r!["principalId"] == made["Service principal ID"])!;
            Assert.Equal(AzureAppRegistration.GlobalAdministratorRoleId, (string?)role["roleDefinitionId"]);
        }

        [Fact]
        public void WizardLinksTheTenantAsANewAgent()
        {
            string home = Path.Combine(Path.GetTempPath(), "entra-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(home);
            string dll = Path.Combine(AppContext.BaseDirectory, "ZenleZo.EntraID.Installer.dll");
            // A bad ClientGuid first: it is asked again. Then: no logout, no convert, a new link,
            // no InstanceName, the default domain, not JIT, a FriendlyName, defaults, not hybrid.
            string answers = $"not-a-guid\n{StubHost.SampleClientGuid}\nn\nn\ny\nn\n\nn\nContoso cloud\n\n\n\n\nn\n\nx";
            var psi = new ProcessStartInfo("script", $"-qec \"dotnet '{dll}'\" /dev/null")
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = home,
            };
            psi.Environment["HOME"] = home;
            using (var p = Process.Start(psi)!)
            {
                p.StandardInput.Write(answers);
                p.StandardInput.Flush();
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                Assert.Contains("Invalid ClientGuid", output);
                Assert.Contains("Done. Press any key to exit. Agent options", output);
            }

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
