/*
 * Native declarations for credential packing in credui, LSA connections, package lookup and SSPI
 * package enumeration in secur32, SID lookup in advapi32, and device join information in netapi32,
 * along with the structures they marshal. Results must be released through the matching
 * declaration here: LSA handles with LsaDeregisterLogonProcess, package arrays with
 * FreeContextBuffer, SID strings with LocalFree, and join information with
 * NetFreeAadJoinInformation.
 */
using System;
using System.Runtime.InteropServices;

namespace Telreria.WindowsCredentialProvider
{
    public static class PInvoke
    {
        /// <summary>
        /// Usually called twice. The first call, with a zero pointer and size, fails and reports
        /// the needed byte count in pcbPackedCredentials. The second passes a buffer of that size.
        /// SetLastError lets Marshal.GetLastWin32Error read the reason for a failure.
        /// </summary>
        [DllImport("credui", CharSet = CharSet.Unicode, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool CredPackAuthenticationBuffer(
            int dwFlags,
            string pszUserName,
            string pszPassword,
            IntPtr pPackedCredentials,
            ref int pcbPackedCredentials);

        /// <summary>
        /// The LSA calls return an NTSTATUS in the uint, where 0 means success. They set no
        /// last-error code.
        /// </summary>
        [DllImport("secur32.dll", SetLastError = false)]
        public static extern uint LsaConnectUntrusted(
            out IntPtr lsaHandle);

        /// <summary>
        /// The package name is ANSI with byte lengths, so it is passed as an LSA_STRING such as
        /// LsaStringWrapper._string.
        /// </summary>
        [DllImport("secur32.dll", SetLastError = false)]
        public static extern uint LsaLookupAuthenticationPackage(
            [In] IntPtr lsaHandle,
            [In] ref LSA_STRING packageName,
            out uint authenticationPackage);

        [DllImport("secur32.dll", SetLastError = false)]
        public static extern uint LsaDeregisterLogonProcess([In] IntPtr lsaHandle);

        /// <summary>
        /// Owns an unmanaged ANSI copy of the string. For ASCII text the byte count equals the
        /// character count, so "Kerberos" gives Length and MaximumLength of 8, with the null
        /// terminator outside both.
        /// </summary>
        public class LsaStringWrapper : IDisposable
        {
            public LSA_STRING _string;

            public LsaStringWrapper(string value)
            {
                _string = new LSA_STRING();
                _string.Length = (ushort)value.Length;
                _string.MaximumLength = (ushort)value.Length;
                _string.Buffer = Marshal.StringToHGlobalAnsi(value);
            }

            ~LsaStringWrapper() // finalizer
            {
                Dispose(false);
            }

            private void Dispose(bool disposing)
            {
                // Zeroing the pointer makes a repeated Dispose, or a later finalizer run, do
                // nothing.
                if (_string.Buffer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(_string.Buffer);
                    _string.Buffer = IntPtr.Zero;
                }

                if (disposing)
                {
                    GC.SuppressFinalize(this);
                }
            }

            public void Dispose()
            {
                Dispose(true);
            }
        }

        /// <summary>
        /// Opens a trusted LSA connection. The returned handle is released with
        /// LsaDeregisterLogonProcess, like one from LsaConnectUntrusted.
        /// </summary>
        [DllImport("secur32.dll", SetLastError = false)]
        public static extern uint LsaRegisterLogonProcess(
            ref LSA_STRING logonProcessName,
            out IntPtr lsaHandle,
            out ulong securityMode);

        /// <summary>
        /// ppPackageInfo points to cPackages consecutive SecPkgInfo records. Read them with
        /// Marshal.PtrToStructure at a stride of Marshal.SizeOf, and release them as one block with
        /// FreeContextBuffer.
        /// </summary>
        [DllImport("secur32.dll", CharSet = CharSet.Unicode)]
        public static extern uint EnumerateSecurityPackagesW(
            out uint cPackages,
            out IntPtr ppPackageInfo);

        [DllImport("secur32.dll", SetLastError = false)]
        public static extern uint FreeContextBuffer(
            IntPtr pvContextBuffer);

        /// <summary>
        /// Name and Comment point into the same buffer, so read them with Marshal.PtrToStringUni
        /// before that buffer is freed.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct SecPkgInfo
        {

            public uint fCapabilities;	// Capability bitmask
            public ushort wVersion;	// Version of driver
            public ushort wRPCID;		// ID for RPC Runtime 
            public uint cbMaxToken;	// Size of authentication token (max)
            public IntPtr Name;		// Text name
            public IntPtr Comment;		// Comment 
        }

        /// <summary>
        /// Used to get SID for local machine.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool LookupAccountName(
            string lpSystemName,
            string lpAccountName,
            IntPtr Sid,
            ref uint cbSid,
            IntPtr ReferencedDomainName,
            ref uint cchReferencedDomainName,
            out int peUse);

        /// <summary>
        /// Used to covert SID for local machine to a string (or could be used for any other purpose too, just the default we needed.)
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool ConvertSidToStringSid(
            IntPtr Sid,
            out IntPtr StringSid);

        /// <summary>
        /// Releases the string from ConvertSidToStringSid, and returns IntPtr.Zero on success.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr LocalFree(IntPtr hMem);

        // netapi32
        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        public static extern int NetGetAadJoinInformation(string pcszTenantId, out IntPtr ppJoinInfo);

        [DllImport("netapi32.dll")]
        public static extern void NetFreeAadJoinInformation(IntPtr pJoinInfo);

        /// <summary>
        /// Field order must match the native structure. The marshaller copies the strings out,
        /// while pJoinCertificate and pUserInfo stay raw pointers, valid only until
        /// NetFreeAadJoinInformation.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct DSREG_JOIN_INFO
        {
            public int joinType;
            public IntPtr pJoinCertificate;
            [MarshalAs(UnmanagedType.LPWStr)] public string pszDeviceId;
            [MarshalAs(UnmanagedType.LPWStr)] public string pszIdpDomain;
            [MarshalAs(UnmanagedType.LPWStr)] public string pszTenantId;
            [MarshalAs(UnmanagedType.LPWStr)] public string pszJoinUserEmail;
            [MarshalAs(UnmanagedType.LPWStr)] public string pszTenantDisplayName;
            [MarshalAs(UnmanagedType.LPWStr)] public string pszMdmEnrollmentUrl;
            [MarshalAs(UnmanagedType.LPWStr)] public string pszMdmTermsOfUseUrl;
            [MarshalAs(UnmanagedType.LPWStr)] public string pszMdmComplianceUrl;
            [MarshalAs(UnmanagedType.LPWStr)] public string pszUserSettingSyncUrl;
            public IntPtr pUserInfo;
        }

        // For determining logon type
        internal struct KERB_INTERACTIVE_UNLOCK_LOGON
        {
            /// <summary>
            /// Logon comes first, so the start of an unlock buffer reads as a
            /// KERB_INTERACTIVE_LOGON, and its MessageType tells which form was received.
            /// </summary>
            public KERB_INTERACTIVE_LOGON Logon;
            public LUID LogonId;
        }

        internal struct KERB_INTERACTIVE_LOGON
        {
            public KERB_LOGON_SUBMIT_TYPE MessageType;
            public UNICODE_STRING LogonDomainName;
            public UNICODE_STRING UserName;
            public UNICODE_STRING Password;
        }

        internal enum KERB_LOGON_SUBMIT_TYPE : Int32
        {
            KerbInteractiveLogon = 2,
            KerbWorkstationUnlockLogon = 7,
        }

        /// <summary>
        /// Length and MaximumLength count bytes, two per UTF-16 character, and the buffer need not
        /// be null-terminated.
        /// </summary>
        internal struct UNICODE_STRING
        {
            public UInt16 Length;
            public UInt16 MaximumLength;
            public IntPtr Buffer;
        }

        public struct LSA_STRING
        {
            public UInt16 Length;
            public UInt16 MaximumLength;
            public IntPtr Buffer;
        }

        internal struct LUID
        {
            public UInt32 LowPart;
            public Int32 HighPart;
        }
    }
}
