using System.Text.Json.Nodes;
using Telreria;
using Telreria.Shared.REST;
using TestSupport;
using Xunit;

namespace REST.Tests
{
    public class RESTClientTests : IClassFixture<StubHost>
    {
        readonly StubHost stub;

        public RESTClientTests(StubHost stub) => this.stub = stub;

        TechIDHost NewHost(string clientGuid)
        {
            var host = new TechIDHost(clientGuid, stub.Address);
            host.DomainGuid = Guid.NewGuid();
            host.DomainRSA.CreateKey();
            return host;
        }

        [Fact]
        public void PostOptionRoundTripsWithClientDomainAndSignatureInTheQuery()
        {
            var host = NewHost(StubHost.SampleClientGuid);
            Assert.Equal(1, host.domain.PostOption("FriendlyName", "Front desk"));

            var stored = JsonNode.Parse(stub.Get("stub/state"))["Agents"][host.DomainGuid.ToString()]["Options"]["FriendlyName"];
            Assert.Equal("Front desk", (string)stored["Value"]);
            // Stored under the query's DomainGuid (the ClientGuid let it in), signed by the agent.
            Assert.False(string.IsNullOrEmpty((string)stored["Signature"]));
        }

        [Fact]
        public void RefusedRequestThrowsUnauthorizedException()
        {
            var host = NewHost(Guid.NewGuid().ToString());
            Assert.Throws<UnauthorizedException>(() => host.tech.GetClientOption("CompanyName"));
        }

        [Fact]
        public void EmptyBodyDeserializesToTheDefault()
        {
            var host = NewHost(StubHost.SampleClientGuid);
            // No option named so: the host answers an empty body.
            Assert.Equal("", host.tech.GetClientOption("NoSuchOption"));
            var fallback = new RESTData.LastChangeResult { MinutesSinceLastChange = -5 };
            Assert.Same(fallback, host.Deserialize("", fallback));
            Assert.Same(fallback, host.Deserialize("not json", fallback));
        }
    }
}
