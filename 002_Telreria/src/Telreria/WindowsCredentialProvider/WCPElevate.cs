using CredentialProvider.Interop;
using System;
using System.Runtime.InteropServices;

namespace Telreria.WindowsCredentialProvider
{
    /// <summary>
    /// The elevate credential provider that LogonUI or CredUI creates (CLSID IDs.Elevate): one
    /// WCPElevateTile in an administrator prompt (CPUS_CREDUI).
    /// </summary>
    [ComVisible(true)]
    [Guid(IDs.Elevate)]
    [ClassInterface(ClassInterfaceType.None)]
    [ProgId(Names.Elevate)]
    public class WCPElevate : ICredentialProvider
    {
        private readonly BasicLogger log = new BasicLogger("TechIDAgent", "elevate", BasicLogger.LogLevels.Info, "", false, true);
        private WCPElevateTile tile;
        private ICredentialProviderEvents credentialProviderEvents;
        private uint adviseContext;

        public int SetUsageScenario(_CREDENTIAL_PROVIDER_USAGE_SCENARIO cpus, uint dwFlags)
        {
            log.Log($"SetUsageScenario {cpus} flags {dwFlags}", BasicLogger.LogLevels.Debug);
            if (cpus != _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI)
                return HResultValues.E_NOTIMPL;
            tile = new WCPElevateTile(this, cpus, log, false);
            return HResultValues.S_OK;
        }

        /// <summary>An inbound credential is not used: the tile always asks a technician.</summary>
        public int SetSerialization(ref _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcs)
        {
            return HResultValues.E_NOTIMPL;
        }

        public int Advise(ICredentialProviderEvents pcpe, uint upAdviseContext)
        {
            credentialProviderEvents = pcpe;
            adviseContext = upAdviseContext;
            return HResultValues.S_OK;
        }

        public int UnAdvise()
        {
            credentialProviderEvents = null;
            return HResultValues.S_OK;
        }

        public int GetFieldDescriptorCount(out uint pdwCount)
        {
            pdwCount = (uint)(tile?.Fields.Count ?? 0);
            return HResultValues.S_OK;
        }

        /// <summary>Writes a CoTaskMem copy of the tile's descriptor at dwIndex to *ppcpfd; the host frees it.</summary>
        public int GetFieldDescriptorAt(uint dwIndex, IntPtr ppcpfd)
        {
            if (tile == null || ppcpfd == IntPtr.Zero || dwIndex >= tile.Fields.Count)
                return HResultValues.E_INVALIDARG;
            IntPtr descriptor = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(_CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR)));
            Marshal.StructureToPtr(tile.Fields[(int)dwIndex], descriptor, false);
            Marshal.WriteIntPtr(ppcpfd, descriptor);
            return HResultValues.S_OK;
        }

        public int GetCredentialCount(out uint pdwCount, out uint pdwDefault, out int pbAutoLogonWithDefault)
        {
            pdwCount = tile == null ? 0u : 1u;
            pdwDefault = 0;
            pbAutoLogonWithDefault = 0;
            return HResultValues.S_OK;
        }

        public int GetCredentialAt(uint dwIndex, out ICredentialProviderCredential ppcpc)
        {
            ppcpc = dwIndex == 0 ? tile : null;
            return ppcpc == null ? HResultValues.E_INVALIDARG : HResultValues.S_OK;
        }

        /// <summary>Called by the tile when an answer arrives: the host asks for the credentials again.</summary>
        public void Update()
        {
            credentialProviderEvents?.CredentialsChanged(adviseContext);
        }
    }
}
