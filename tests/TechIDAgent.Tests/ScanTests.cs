using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using TestSupport;
using Xunit;
using static TechIDAgent.Tests.AgentCommandTests;

namespace TechIDAgent.Tests
{
    /// <summary>The scan: the techs' accounts in the account store and what reaches the host.</summary>
    public class ScanTests : IClassFixture<StubHost>, IDisposable
    {
        readonly StubHost stub;
        readonly AgentMachine agent = new AgentMachine();
        readonly string enroll;

        public ScanTests(StubHost stub)
        {
            this.stub = stub;
            // An hour away from now, so only force or a first account gives a password.
            enroll = $"clientguid {StubHost.SampleClientGuid} host {stub.Address} hourtorun {(DateTime.Now.Hour + 5) % 24}";
        }

        public void Dispose() => agent.Dispose();

        Dictionary<string, string[]> Users() => agent.Accounts().Where(a => a[0] == "user").ToDictionary(a => a[1]);

        [Fact]
        public void ScanNowGivesEachTechAnAdminAccountAndSendsIt()
        {
            Assert.Equal(0, agent.Run(enroll + " scannow").ExitCode);

            var users = Users();
            Assert.Equal(new[] { "Alice.Archer", "Bob.Baker" }, users.Keys.OrderBy(k => k));
            Assert.All(users.Values, u => Assert.Equal("True", u[4]));
            Assert.Equal(16, users["Alice.Archer"][5].Length);
            var admins = agent.Accounts().Single(a => a[0] == "group" && a[1] == "Administrators")[6].Split(',');
            Assert.Contains("Alice.Archer", admins);
            Assert.Contains("Bob.Baker", admins);

            var host = HostAgent(stub, agent);
            Assert.Equal("LocalMachine", (string)host["Info"]["AccountType"]);
            var sent = host["AccountInfo"].AsArray();
            Assert.Equal(2, sent.Count);
            foreach (var ai in sent)
            {
                string tech = (string)ai["TechName"];
                string userName = Decrypt(tech, (string)ai["EncryptedUserName"]);
                Assert.Equal(users[userName][5], Decrypt(tech, (string)ai["EncryptedPassword"]));
            }
            Assert.Equal("2 techs, 2 accounts changed, 0 errors", (string)host["Status"].AsArray().Last()["Status"]);
        }

        [Fact]
        public void AnotherScanGivesNoNewPasswordsButForceDoes()
        {
            agent.Run(enroll + " scannow");
            var first = Users();
            agent.Run("scannow");
            Assert.Equal(first["Alice.Archer"][5], Users()["Alice.Archer"][5]);
            Assert.Equal(2, HostAgent(stub, agent)["AccountInfo"].AsArray().Count);

            agent.Run("forceonly scan");
            Assert.NotEqual(first["Alice.Archer"][5], Users()["Alice.Archer"][5]);
            Assert.NotEqual(first["Bob.Baker"][5], Users()["Bob.Baker"][5]);
            Assert.Equal(4, HostAgent(stub, agent)["AccountInfo"].AsArray().Count);
        }

        [Fact]
        public void DoNotRunScansNothing()
        {
            agent.Run(enroll + " donotrun scan");
            Assert.Empty(Users());
            Assert.Empty(HostAgent(stub, agent)["AccountInfo"].AsArray());
        }

        [Fact]
        public void JustInTimeKeepsOnlyTechsWithAnActiveRequestEnabled()
        {
            agent.Run(enroll);
            string domainGuid = (string)Show(agent)["TechIDAgent Default Instance"]["DomainGuid"];
            stub.Post("stub/account_request", "{\"DomainGuid\":\"" + domainGuid + "\",\"Username\":\"alice\",\"Minutes\":30}");

            agent.Run("jit scan");
            var users = Users();
            Assert.Equal("True", users["Alice.Archer"][4]);
            Assert.Equal("False", users["Bob.Baker"][4]);
        }

        [Fact]
        public void DisabledOrDeletedTechsGetTheirAccountDisabled()
        {
            string data = StubHost.CopySampleData(Path.Combine(agent.Folder, "data"));
            var techs = JsonNode.Parse(File.ReadAllText(Path.Combine(data, "techs.json"))).AsArray();
            techs[1]["Status"] = "delete";
            File.WriteAllText(Path.Combine(data, "techs.json"), techs.ToJsonString());

            using (var own = StubHost.WithData(data))
            {
                agent.Run($"clientguid {StubHost.SampleClientGuid} host {own.Address} scannow");
                Assert.Equal("True", Users()["Alice.Archer"][4]);
                Assert.Equal("False", Users()["Bob.Baker"][4]);
                var bob = HostAgent(own, agent)["AccountInfo"].AsArray().Single(a => (string)a["TechName"] == "bob");
                Assert.Equal("disable", (string)bob["Status"]);
            }
        }

        [Fact]
        public void SharedUserPasswordIsRotatedAndSentToEachTech()
        {
            File.WriteAllText(agent.AccountsFile, "user\tsvc\tService\t\tTrue\told-password\t\n");
            agent.Run(enroll + " donotrun");
            Assert.Contains("Found user (svc)", agent.Run("shareduser svc scannow").Output);

            string password = Users()["svc"][5];
            Assert.NotEqual("old-password", password);
            var shared = JsonNode.Parse(stub.Get("stub/state"))["Agents"].AsObject()
                .Select(p => p.Value).Single(a => (string)a["Info"]?["AccountType"] == "SharedLocalMachine" && a["AccountInfo"].AsArray().Count > 0
                    && a["AccountInfo"].AsArray().All(ai => Decrypt((string)ai["TechName"], (string)ai["EncryptedPassword"]) == password));
            Assert.Equal(new[] { "alice", "bob" }, shared["AccountInfo"].AsArray().Select(ai => (string)ai["TechName"]).OrderBy(n => n));
            Assert.All(shared["AccountInfo"].AsArray(), ai => Assert.Equal("svc", Decrypt((string)ai["TechName"], (string)ai["EncryptedUserName"])));
        }
    }
}
