using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using TestSupport;
using Xunit;

namespace TechIDAgent.Tests
{
    /// <summary>The agent's command line, one group of commands a test, each on its own store.</summary>
    public class AgentCommandTests : IClassFixture<StubHost>, IDisposable
    {
        readonly StubHost stub;
        readonly AgentMachine agent = new AgentMachine();
        readonly string enroll;

        public AgentCommandTests(StubHost stub)
        {
            this.stub = stub;
            enroll = $"clientguid {StubHost.SampleClientGuid} host {stub.Address}";
        }

        public void Dispose() => agent.Dispose();

        internal static JsonNode Show(AgentMachine agent)
        {
            var (code, output) = agent.Run("show");
            Assert.Equal(0, code);
            return JsonNode.Parse(output.Substring(output.IndexOf('{'), output.LastIndexOf('}') - output.IndexOf('{') + 1));
        }

        internal static JsonNode HostAgent(StubHost stub, AgentMachine agent) =>
            JsonNode.Parse(stub.Get("stub/state"))["Agents"][(string)Show(agent)["TechIDAgent Default Instance"]["DomainGuid"]];

        internal static string Decrypt(string tech, string encrypted) =>
            new Telreria.RSA(File.ReadAllText(Path.Combine(StubHost.SampleData, "keys", tech + ".xml")).Trim()).DecryptS(encrypted);

        [Fact]
        public void SetAndUploadStoresOptionsAndShowPrintsThem()
        {
            var (code, output) = agent.Run(enroll + " friendlyname \"Front desk\" passwordlength 12 show");
            Assert.Equal(0, code);
            Assert.Contains("\"PasswordLength\": \"12\"", output);
            var root = Show(agent)["TechIDAgent Default Instance"];
            Assert.Equal("Front desk", (string)root["FriendlyName"]);
            Assert.Equal("set", (string)root["DomainPrivateKey"]);

            var options = HostAgent(stub, agent)["Options"];
            Assert.Equal("Front desk", (string)options["FriendlyName"]["Value"]);
            Assert.Equal("12", (string)options["PasswordLength"]["Value"]);
        }

        [Fact]
        public void IdentityCommands()
        {
            agent.Run(enroll);
            string guid = (string)Show(agent)["TechIDAgent Default Instance"]["DomainGuid"];
            var key = agent.Run("showdomainprivatekey").Output;
            Assert.Contains("<RSAKeyValue>", key);

            agent.Run("domainguid reset");
            Assert.Null(Show(agent)["TechIDAgent Default Instance"]["DomainGuid"]);

            var own = new Telreria.RSA(true).PrivateKey;
            agent.Run("setdomainprivatekey " + own);
            Assert.Contains(own, agent.Run("showdomainprivatekey").Output);

            Assert.Equal(Telreria.Consts.Version, agent.Run("version").Output.Trim());
            Assert.Equal(Telreria.Consts.BaseVersionString, agent.Run("build_version").Output.Trim());
            Assert.Contains("product-docs", agent.Run("help").Output);
        }

        [Fact]
        public void InstanceAndSharedUser()
        {
            Assert.Equal(0, agent.Run(enroll + " instance Branch loglevel Debug").ExitCode);
            var show = Show(agent);
            var instance = show.AsObject().First(p => p.Key.StartsWith("TechIDAgent Instance:", StringComparison.OrdinalIgnoreCase)).Value;
            Assert.Equal("Debug", (string)instance["LogLevel"]);
            Assert.Null(show["TechIDAgent Default Instance"]["LogLevel"]);

            var (code, output) = agent.Run("shareduser bob");
            Assert.Equal(0, code);
            Assert.Contains("ERROR: User (bob) does not exist", output);

            agent.Run("removeinstance Branch");
            Assert.DoesNotContain(Show(agent).AsObject(), p => p.Key.StartsWith("TechIDAgent Instance:"));
        }

        [Fact]
        public void ForceAndSchedule()
        {
            agent.Run(enroll + " instance Branch hourtorun \"2, 14\"");
            var (code, output) = agent.Run("force");
            Assert.Equal(0, code);
            Assert.Contains("Forcing DomainService Instance:", output);
            var show = Show(agent);
            Assert.Equal("1", (string)show["TechIDAgent Default Instance"]["FORCE"]);
            var instance = show.AsObject().First(p => p.Key.StartsWith("TechIDAgent Instance:")).Value;
            Assert.Equal("1", (string)instance["FORCE"]);
            Assert.Equal("2, 14", (string)instance["HourToRun"]);
        }

        [Fact]
        public void ResetAllAndSysprep()
        {
            agent.Run(enroll + " instance Branch friendlyname Branch");
            agent.Run("sysprep");
            var show = Show(agent);
            Assert.Null(show["TechIDAgent Default Instance"]["DomainGuid"]);
            Assert.Equal("NOT set", (string)show["TechIDAgent Default Instance"]["DomainPrivateKey"]);

            agent.Run("reset_all", "n\n");
            Assert.NotNull(Show(agent)["TechIDAgent Default Instance"]["ClientGuid"]);
            agent.Run("setdomainprivatekey " + new Telreria.RSA(true).PrivateKey);
            agent.Run("reset_all", "y\n");
            show = Show(agent);
            Assert.Equal("NOT set", (string)show["TechIDAgent Default Instance"]["DomainPrivateKey"]);
            Assert.Null(show["TechIDAgent Default Instance"]["ClientGuid"]);
            Assert.DoesNotContain(show.AsObject(), p => p.Key.StartsWith("TechIDAgent Instance:"));
        }

        [Fact]
        public void SecondFactorReachesTheHostEncryptedForTheTech()
        {
            agent.Run(enroll);
            var (code, output) = agent.Run("settechsecondfactor alice 424242");
            Assert.Contains("Second factor set for alice", output);
            var sent = HostAgent(stub, agent)["SecondFactors"].AsArray().Single();
            Assert.Equal("alice", (string)sent["TechName"]);
            Assert.Equal("424242", Decrypt("alice", (string)sent["EncryptedSecondFactor"]));
        }

        [Fact]
        public void CredProviderRegistersWhatTheOptionsAsk()
        {
            agent.Run(enroll + " dorriria credprovider");
            Assert.Equal("yes", (string)Show(agent)["Options for DorriRia"]["Elevate provider registered"]);
            Assert.True(Directory.Exists(Path.Combine(agent.Registry, "LocalMachine", "software", "microsoft", "windows", "currentversion",
                "authentication", "credential provider filters", "{df9eb5ba-c8f9-4fbb-a553-66fb09f4bc4e}")));

            agent.Run("nodorriria credprovider");
            Assert.Equal("no", (string)Show(agent)["Options for DorriRia"]["Elevate provider registered"]);
            Assert.False(Directory.Exists(Path.Combine(agent.Registry, "LocalMachine", "software", "microsoft", "windows", "currentversion",
                "authentication", "credential provider filters", "{df9eb5ba-c8f9-4fbb-a553-66fb09f4bc4e}")));
        }

        [Theory]
        [InlineData("friendlyname x", "ClientGuid must be set before setting any options")]
        [InlineData("ENROLL passwordlength 5", "passwordlength outside acceptable range (8-128)")]
        [InlineData("ENROLL stability nightly", "Invalid stability value \"nightly\"")]
        [InlineData("ENROLL frobnicate", "Invalid commandline parameter \"frobnicate\"")]
        [InlineData("install", "install failed")]
        public void MistakesAreReportedWithExitCodeOne(string arguments, string message)
        {
            var (code, output) = agent.Run(arguments.Replace("ENROLL", enroll));
            Assert.Equal(1, code);
            Assert.Contains(message, output);
        }
    }
}
