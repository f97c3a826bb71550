using System;
using System.IO;
using System.Linq;
using System.Threading;
using Telreria;
using Telreria.Shared;
using TestSupport;
using Xunit;

namespace TechIDAgent.Tests
{
    /// <summary>The agent as a service (mono-service), through the pipes its clients use.</summary>
    public class ServicePipeTests : IClassFixture<StubHost>, IDisposable
    {
        readonly StubHost stub;
        readonly AgentMachine agent = new AgentMachine();

        public ServicePipeTests(StubHost stub)
        {
            this.stub = stub;
            agent.Run($"clientguid {StubHost.SampleClientGuid} host {stub.Address} hourtorun {(DateTime.Now.Hour + 5) % 24}");
            agent.StartService();
        }

        public void Dispose() => agent.Dispose();

        static T Eventually<T>(Func<T> ask, Func<T, bool> done, int seconds = 60)
        {
            T last = default;
            for (var end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(500))
            {
                try { if (done(last = ask())) return last; } catch (Exception) { }
            }
            return last;
        }

        [Fact]
        public void BrandingPipeAnswersTheClientsCompanyNameAndElevateIcon()
        {
            // Both questions over one connection, as TechIDNotify asks them.
            var (company, icon) = Eventually(() =>
            {
                using (var client = new TwoPipeClient(Consts.AgentPipeNameBranding))
                    return (client.SendAndReceive("CompanyName", 5000), client.SendAndReceive("ElevateIcon", 5000));
            }, answer => answer.Item1 == "Front Desk IT");
            Assert.Equal("Front Desk IT", company);
            Assert.EndsWith("elevate.png", icon);
            Assert.Equal(File.ReadAllBytes(Path.Combine(StubHost.SampleData, "images", "elevate.png")),
                File.ReadAllBytes(Path.Combine(agent.Folder, icon)));
        }

        /// <summary>One exchange, as the tile makes it; a connection made while the server re-accepts fails, and is tried again.</summary>
        RESTData.ElevateRequest Exchange(RESTData.ElevateRequest request)
        {
            RESTData.ElevateRequest answer = null;
            for (int i = 0; i < 10 && !TwoPipeClient.TypedExchange(Consts.AgentPipeNameElevate, request, out answer, 15000); i++) Thread.Sleep(500);
            Assert.NotNull(answer);
            return answer;
        }

        [Fact]
        public void ElevateRequestIsPendingThenApprovedWithTheDorriRiaAccountOrDenied()
        {
            var pending = Eventually(() => Exchange(new RESTData.ElevateRequest { Reason = "install printer driver" }), a => a != null);
            Assert.Equal("pending", pending.Status);
            Assert.Equal(Environment.MachineName, pending.MachineName);

            stub.Post($"stub/elevate/{pending.ElevateRequestId}/approve?message=go+ahead");
            var approved = Eventually(() => Exchange(pending), a => a.Status == "approved", 30);
            Assert.Equal("approved", approved.Status);
            Assert.Equal("DorriRia", approved.AdminUserName);
            var account = agent.Accounts().Single(a => a[0] == "user" && a[1] == "DorriRia");
            Assert.Equal(account[5], approved.AdminPassword);
            Assert.Contains("DorriRia", agent.Accounts().Single(a => a[1] == "Administrators")[6].Split(','));

            var second = Exchange(new RESTData.ElevateRequest { Reason = "games" });
            stub.Post($"stub/elevate/{second.ElevateRequestId}/deny?message=not+at+work");
            var denied = Exchange(second);
            Assert.Equal("denied", denied.Status);
            Assert.Equal("not at work", denied.Message);
            Assert.Equal("", denied.AdminPassword);
        }
    }
}
