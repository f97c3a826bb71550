using System;
using System.Runtime.InteropServices;
using CredentialProvider.Interop;
using Telreria.WindowsCredentialProvider;
using Xunit;

namespace DorriRia.Tests
{
    /// <summary>WCPElevate's ICredentialProvider calls, as LogonUI or CredUI makes them.</summary>
    public class ProviderTests : ICredentialProviderEvents
    {
        uint changedContext;

        public int CredentialsChanged(uint upAdviseContext)
        {
            changedContext = upAdviseContext;
            return 0;
        }

        [Fact]
        public void ProviderServesOneTileOnlyInAnAdministratorPrompt()
        {
            ICredentialProvider provider = new WCPElevate();
            Assert.Equal(HResultValues.E_NOTIMPL, provider.SetUsageScenario(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON, 0));
            Assert.Equal(HResultValues.S_OK, provider.SetUsageScenario(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI, 0));
            var none = new _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION();
            Assert.Equal(HResultValues.E_NOTIMPL, provider.SetSerialization(ref none));

            Assert.Equal(HResultValues.S_OK, provider.GetFieldDescriptorCount(out uint count));
            Assert.Equal(7u, count);
            IntPtr slot = Marshal.AllocCoTaskMem(IntPtr.Size);
            Assert.Equal(HResultValues.S_OK, provider.GetFieldDescriptorAt(2, slot));
            var reason = Marshal.PtrToStructure<_CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR>(Marshal.ReadIntPtr(slot));
            Assert.Equal(_CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_EDIT_TEXT, reason.cpft);
            Assert.Equal("Why does this need to run as Administrator?", reason.pszLabel);
            Assert.Equal(HResultValues.E_INVALIDARG, provider.GetFieldDescriptorAt(count, slot));
            Assert.Equal(HResultValues.E_INVALIDARG, provider.GetFieldDescriptorAt(0, IntPtr.Zero));
            Marshal.FreeCoTaskMem(slot);

            Assert.Equal(HResultValues.S_OK, provider.GetCredentialCount(out uint credentials, out uint defaultCredential, out int autoLogon));
            Assert.Equal((1u, 0u, 0), (credentials, defaultCredential, autoLogon));
            Assert.Equal(HResultValues.S_OK, provider.GetCredentialAt(0, out ICredentialProviderCredential tile));
            Assert.IsType<WCPElevateTile>(tile);
            Assert.Equal(HResultValues.E_INVALIDARG, provider.GetCredentialAt(1, out _));

            provider.Advise(this, 42);
            ((WCPElevate)provider).Update();
            Assert.Equal(42u, changedContext);
        }
    }
}
