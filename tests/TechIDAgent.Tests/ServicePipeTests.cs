using System;
using System.IO;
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
    }
}
