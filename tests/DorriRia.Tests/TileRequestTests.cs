using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using CredentialProvider.Interop;
using Telreria.WindowsCredentialProvider;
using TestSupport;
using Xunit;

namespace DorriRia.Tests
{
    /// <summary>The tile's request and its answers, through the agent's ELEVATE pipe (agent under mono-service).</summary>
    public class TileRequestTests : IClassFixture<StubHost>, IDisposable
    {
        const uint IndexReason = 2, IndexRequest = 4, IndexFeedbackText = 5;
        readonly StubHost stub;
        readonly AgentMachine agent = new AgentMachine();

        public TileRequestTests(StubHost stub)
        {
            this.stub = stub;
            agent.Run($"clientguid {StubHost.SampleClientGuid} host {stub.Address} hourtorun {(DateTime.Now.Hour + 5) % 24}");
            agent.StartService();
        }

        public void Dispose() => agent.Dispose();

        static WCPElevateTile NewTile(string reason)
        {
            var provider = new WCPElevate();
            provider.SetUsageScenario(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI, 0);
            provider.GetCredentialAt(0, out ICredentialProviderCredential credential);
            var tile = (WCPElevateTile)credential;
            tile.SetStringValue(IndexReason, reason);
            return tile;
        }

        int Pending() => (int)System.Text.Json.Nodes.JsonNode.Parse(stub.Get("stub/state"))["ElevateRequests"].AsArray()
            .Last(r => (string)r["Status"] == "pending")["ElevateRequestId"];

        static string Feedback(WCPElevateTile tile, string startsWith)
        {
            string text = "";
            for (int i = 0; i < 120 && !text.StartsWith(startsWith); i++, Thread.Sleep(500)) tile.GetStringValue(IndexFeedbackText, out text);
            return text;
        }

        [Fact]
        public void ApprovedRequestSerializesTheDorriRiaAccount()
        {
            var tile = NewTile("install printer driver");
            // Wait for the agent's pipes, then send as the host does when the user submits.
            for (int i = 0; i < 60 && !File.Exists(Path.Combine(agent.Folder, "Telreria Software", "Branding", "data.json")); i++) Thread.Sleep(500);
            // Like LogonUI, the host goes on waiting while the answer is NOT_FINISHED, whatever the HRESULT.
            tile.GetSerialization(out var response, out _, out string status, out _);
            Assert.Equal(_CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_NO_CREDENTIAL_NOT_FINISHED, response);

            stub.Post($"stub/elevate/{Pending()}/approve?message=go+ahead");
            Assert.Equal("Request approved: go ahead", Feedback(tile, "Request approved"));
            tile.SetSelected(out int autoLogon);
            Assert.Equal(1, autoLogon);

            Assert.Equal(HResultValues.S_OK, tile.GetSerialization(out response, out var serialization, out status, out _));
            Assert.Equal(_CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_RETURN_CREDENTIAL_FINISHED, response);
            Assert.Equal(new Guid(IDs.Elevate), serialization.clsidCredentialProvider);
            byte[] block = new byte[serialization.cbSerialization];
            Marshal.Copy(serialization.rgbSerialization, block, 0, block.Length);
            string Text(int at) => System.Text.Encoding.Unicode.GetString(block, (int)BitConverter.ToUInt64(block, at + 8), BitConverter.ToUInt16(block, at));
            Assert.Equal(Environment.MachineName, Text(8));
            Assert.Equal("DorriRia", Text(24));
            Assert.Equal(agent.Accounts().Single(a => a[1] == "DorriRia")[5], Text(40));
        }

        [Fact]
        public void DeniedRequestShowsTheMessageAndGivesNoCredential()
        {
            var tile = NewTile("games");
            Assert.Equal(HResultValues.S_OK, Enumerable.Range(0, 60).Select(_ => { Thread.Sleep(500); return tile.CommandLinkClicked(IndexRequest); })
                .First(_ => { try { Pending(); return true; } catch { return false; } }));
            stub.Post($"stub/elevate/{Pending()}/deny?message=not+at+work");
            Assert.Equal("Request denied: not at work", Feedback(tile, "Request denied"));

            tile.GetFieldState(IndexReason, out var reasonState, out _);
            Assert.Equal(_CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN, reasonState);
            Assert.Equal(HResultValues.S_OK, tile.GetSerialization(out var response, out _, out string status, out _));
            Assert.Equal((_CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_NO_CREDENTIAL_NOT_FINISHED, "Your request was denied."), (response, status));
        }
    }
}
