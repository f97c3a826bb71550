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
        public void RefusedRequestThrowsUnauthorizedException()
        {
            var host = NewHost(Guid.NewGuid().ToString());
            Assert.Throws<UnauthorizedException>(() => host.tech.GetClientOption("CompanyName"));
        }

        [Fact]
        public void DomainCallsWaitForTheDomainGuid()
        {
            var host = new TechIDHost(StubHost.SampleClientGuid, stub.Address);
            Assert.Equal(Guid.Empty, host.DomainGuid);
            Assert.False(host.domain.PostStatus("starting", false));
        }
    }
}
