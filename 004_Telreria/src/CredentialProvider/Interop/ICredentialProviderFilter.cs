/*
 * Declares the COM interface of a Windows credential provider filter, plus the serialization
 * struct and usage-scenario enum its methods take. PreserveSig makes each method return its
 * HRESULT as an int instead of throwing.
 */
using System;
using System.Runtime.InteropServices;

namespace CredentialProvider.Interop
{
    [ComImport]
    [Guid("A5DA53F9-D475-4080-A120-910C4A739880")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ICredentialProviderFilter
    {
        /// <summary>
        /// rgclsidProviders refers to the first of cProviders CLSIDs, and rgbAllow to a parallel
        /// int array that the filter writes. WCPFilter walks both with Unsafe.Add.
        /// </summary>
        [PreserveSig]
        [return: MarshalAs(UnmanagedType.Error)]
        int Filter(
            [In] _CREDENTIAL_PROVIDER_USAGE_SCENARIO cpus,
            [In] uint dwFlags,
            [In] ref Guid rgclsidProviders,
            [In, Out] ref int rgbAllow,
            [In] uint cProviders);

        [PreserveSig]
        [return: MarshalAs(UnmanagedType.Error)]
        int UpdateRemoteCredential(
            [In] ref _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcsIn,
            out _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcsOut);
    }

    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    public struct _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION
    {
        public uint ulAuthenticationPackage;
        public Guid clsidCredentialProvider;
        public uint cbSerialization;

        public IntPtr rgbSerialization;
    }

    public enum _CREDENTIAL_PROVIDER_USAGE_SCENARIO
    {
        CPUS_INVALID = 0,

        CPUS_LOGON = 1,

        CPUS_UNLOCK_WORKSTATION = 2,

        CPUS_CHANGE_PASSWORD = 3,

        CPUS_CREDUI = 4,

        CPUS_PLAP = 5
    }
}
