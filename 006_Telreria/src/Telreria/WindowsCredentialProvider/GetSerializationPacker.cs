using CredentialProvider.Interop;
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace Telreria.WindowsCredentialProvider
{
    internal class GetSerializationPacker
    {

        BasicLogger Log;
        public GetSerializationPacker(BasicLogger log)
        {
            Log = log;
        }

        [DllImport("secur32.dll", CharSet = CharSet.Unicode)]
        static extern int LsaEnumerateLogonSessions(
            out uint logonSessionCount,
            out IntPtr logonSessionList);

        [DllImport("secur32.dll")]
        static extern int LsaGetLogonSessionData(
            ref LUID logonId,
            out IntPtr ppLogonSessionData);

        [DllImport("secur32.dll")]
        static extern int LsaFreeReturnBuffer(IntPtr buffer);

        [DllImport("kernel32.dll")]
        static extern uint WTSGetActiveConsoleSessionId();



        private static void InitUnicodeString(string s, out UNICODE_STRING us)
        {
            if (s == null) s = string.Empty;

            us = new UNICODE_STRING();
            us.Length = checked((ushort)(s.Length * 2));
            us.MaximumLength = checked((ushort)(s.Length * 2));
            us.Buffer = Marshal.StringToCoTaskMemUni(s); // allocates
        }

        private static void FreeUnicodeString(ref UNICODE_STRING us)
        {
            if (us.Buffer != IntPtr.Zero)
            {
                Marshal.FreeCoTaskMem(us.Buffer);
                us.Buffer = IntPtr.Zero;
            }
            us.Length = 0;
            us.MaximumLength = 0;
        }

        // Copies the UNICODE bytes from 'src' string buffer into dest buffer (dest must have space)
        private static void CopyUnicodeStringBytes(UNICODE_STRING src, IntPtr dest)
        {
            if (src.Length > 0)
            {
                byte[] b = new byte[src.Length];
                Marshal.Copy(src.Buffer, b, 0, src.Length);
                Marshal.Copy(b, 0, dest, src.Length);
            }
        }



        internal enum KERB_LOGON_SUBMIT_TYPE : int
        {
            KerbInteractiveLogon = 2,
            KerbWorkstationUnlockLogon = 7 
        }

        [StructLayoutAttribute(LayoutKind.Sequential)]
        internal struct LUID
        {
            public uint LowPart;
            public int HighPart;
        }

        internal struct KERB_INTERACTIVE_LOGON
        {
            public KERB_LOGON_SUBMIT_TYPE MessageType;
            public UNICODE_STRING LogonDomainName;
            public UNICODE_STRING UserName;
            public UNICODE_STRING Password;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        internal struct KERB_INTERACTIVE_UNLOCK_LOGON
        {
            public KERB_INTERACTIVE_LOGON Logon;
            public LUID LogonId;
        }


        [StructLayout(LayoutKind.Sequential)]
        internal struct UNICODE_STRING
        {
            public ushort Length;
            public ushort MaximumLength;
            public IntPtr Buffer;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct LSA_UNICODE_STRING
        {
            public ushort Length;
            public ushort MaximumLength;
            public IntPtr Buffer;
        }


        [StructLayout(LayoutKind.Sequential)]
        internal struct SECURITY_LOGON_SESSION_DATA
        {
            public uint Size;
            public LUID LogonId;
            public LSA_UNICODE_STRING UserName;
            public LSA_UNICODE_STRING LogonDomain;
            public LSA_UNICODE_STRING AuthenticationPackage;
            public uint LogonType;
            public uint Session;
            public IntPtr Sid;
            public long LogonTime;
            public LSA_UNICODE_STRING LogonServer;
            public LSA_UNICODE_STRING DnsDomainName;
            public LSA_UNICODE_STRING Upn;
        }

        internal static IntPtr PackKerbInteractiveUnlockLogon(
            string domain,
            string username,
            string password,
            LUID logonId,
            out uint cb)
        {
            if (domain == null) domain = string.Empty;
            if (username == null) username = string.Empty;
            if (password == null) password = string.Empty;

            UNICODE_STRING usDomain = new UNICODE_STRING();
            UNICODE_STRING usUser = new UNICODE_STRING();
            UNICODE_STRING usPass = new UNICODE_STRING();

            try
            {
                // 1) Initialize UNICODE_STRINGs (Length/MaximumLength in bytes)
                InitUnicodeString(domain, out usDomain);
                InitUnicodeString(username, out usUser);
                InitUnicodeString(password, out usPass);

                // 2) Fill the KERB_INTERACTIVE_UNLOCK_LOGON header (buffer pointers currently point to the original allocations)
                KERB_INTERACTIVE_UNLOCK_LOGON unlockLogon = new KERB_INTERACTIVE_UNLOCK_LOGON();
                unlockLogon.Logon = new KERB_INTERACTIVE_LOGON();
                unlockLogon.Logon.MessageType = KERB_LOGON_SUBMIT_TYPE.KerbWorkstationUnlockLogon;
                unlockLogon.Logon.LogonDomainName = usDomain;
                unlockLogon.Logon.UserName = usUser;
                unlockLogon.Logon.Password = usPass;
                unlockLogon.LogonId = logonId;

                int headerSize = Marshal.SizeOf(typeof(KERB_INTERACTIVE_UNLOCK_LOGON));

                int totalNeeded = headerSize + usDomain.Length + usUser.Length + usPass.Length;

                IntPtr p = Marshal.AllocCoTaskMem(totalNeeded);

                for (int i = 0; i < totalNeeded; ++i) Marshal.WriteByte(p, i, 0);

                Marshal.StructureToPtr(unlockLogon, p, false);

                IntPtr cursor = IntPtr.Add(p, headerSize);

                KERB_INTERACTIVE_UNLOCK_LOGON header = (KERB_INTERACTIVE_UNLOCK_LOGON)Marshal.PtrToStructure(p, typeof(KERB_INTERACTIVE_UNLOCK_LOGON));

                CopyUnicodeStringBytes(usDomain, cursor);
                header.Logon.LogonDomainName.Length = usDomain.Length;
                header.Logon.LogonDomainName.MaximumLength = usDomain.Length;
                header.Logon.LogonDomainName.Buffer = new IntPtr(cursor.ToInt64() - p.ToInt64()); // offset from start of p
                cursor = IntPtr.Add(cursor, usDomain.Length);

                CopyUnicodeStringBytes(usUser, cursor);
                header.Logon.UserName.Length = usUser.Length;
                header.Logon.UserName.MaximumLength = usUser.Length;
                header.Logon.UserName.Buffer = new IntPtr(cursor.ToInt64() - p.ToInt64()); // offset from start of p
                cursor = IntPtr.Add(cursor, usUser.Length);

                CopyUnicodeStringBytes(usPass, cursor);
                header.Logon.Password.Length = usPass.Length;
                header.Logon.Password.MaximumLength = usPass.Length;
                header.Logon.Password.Buffer = new IntPtr(cursor.ToInt64() - p.ToInt64()); // offset from start of p

                Marshal.StructureToPtr(header, p, false);

                cb = (uint)totalNeeded;
                return p;
            }
            finally
            {
                // free the separate UNICODE strings that were returned by InitUnicodeString
                FreeUnicodeString(ref usDomain);
                FreeUnicodeString(ref usUser);
                FreeUnicodeString(ref usPass);
            }
        }



        public int PackUnlockCreds(
            string accountType,
            string username,
            string password, Guid clsid,
            out _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE pcpgsr,
            out _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcs,
            out string ppszOptionalStatusText,
            out _CREDENTIAL_PROVIDER_STATUS_ICON pcpsiOptionalStatusIcon)
        {
            Log.LogMethodCall(BasicLogger.LogLevels.Trace);
            string domain = accountType == Consts.AccountType.AzureAD || accountType == Consts.AccountType.SharedAzureAD ? "azuread" : Environment.MachineName;

            Log.LogParameter("domain", domain, BasicLogger.LogLevels.Trace);
            uint authPackage;
            RetrieveNegotiateAuthPackage(out authPackage);

            LUID luid = GetCurrentSessionLogonIdOrDefault(username, domain);
            Log.Log($"luid {luid.HighPart}:{luid.LowPart}");

            if (!username.Contains(@"\") && !username.Contains("@") && !string.IsNullOrEmpty(domain))
            {
                username = $@"{domain}\{username}";
            }
            domain = "";


            LUID userLuid = GetCurrentSessionLogonIdOrDefault(username, domain);
            Log.Log($"luid {userLuid.HighPart}:{userLuid.LowPart}");

            uint cb;
            var packedPtr = PackKerbInteractiveUnlockLogon(domain, username, password, userLuid, out cb);

            // serialized credential
            pcpcs = new _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION
            {
                clsidCredentialProvider = clsid,
                ulAuthenticationPackage = authPackage,
                rgbSerialization = packedPtr,
                cbSerialization = cb
            };
            pcpgsr = _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_RETURN_CREDENTIAL_FINISHED;
            ppszOptionalStatusText = string.Empty;
            pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_SUCCESS;

            return HResultValues.S_OK;
        }

        public int PackLoginCreds(
            string accountType,
            string username,
            string password, Guid clsid,
            out _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE pcpgsr,
            out _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcs,
            out string ppszOptionalStatusText,
            out _CREDENTIAL_PROVIDER_STATUS_ICON pcpsiOptionalStatusIcon)
        {
            Log.LogMethodCall(BasicLogger.LogLevels.Trace);


            string login;
            if (username.Contains(@"\"))
            {
                login = username;
            }
            else
            {
                switch (accountType)
                {
                    case Consts.AccountType.AzureAD:
                    case Consts.AccountType.SharedAzureAD:
                        login = @"azuread\" + username;
                        break;
                    case Consts.AccountType.LocalMachine:
                    case Consts.AccountType.SharedLocalMachine:
                    case Consts.AccountType.Domain:
                    case Consts.AccountType.SharedDomain:
                        if (username.Contains("@"))
                        {
                            login = username;
                        }
                        else
                        {
                            //we can't properly handle a domain currently, lets just guess they are on our machine.
                            login = Environment.MachineName + @"\" + username;
                        }
                        break;
                    default:
                        Log.Log($"WARN: AccountType({accountType}) not explicitly handled, defaulting to local machine ({Environment.MachineName})");
                        if (username.Contains("@")) {
                            login = username;
                        } else {
                            login = Environment.MachineName + @"\" + username;
                        }                         
                        break;
                }
            }
            Log.LogParameter("login", login, BasicLogger.LogLevels.Trace);
            pcpgsr = _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_RETURN_CREDENTIAL_FINISHED;
            pcpcs = new _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION();
            int pcbPackedCredentials = 0;
            const int CRED_PACK_PROTECTED_CREDENTIALS = 0x00000001;
            bool pack_result = PInvoke.CredPackAuthenticationBuffer(CRED_PACK_PROTECTED_CREDENTIALS, login, password, IntPtr.Zero, ref pcbPackedCredentials);
            int win32Error = Marshal.GetLastWin32Error();

            // We expect the above call "pack_result" to fail with ERROR_INSUFFICIENT_BUFFER, since we pass null.
            if (!pack_result && win32Error == (int)0x7A && pcbPackedCredentials > 0)
            {
                // We succeded with a size query, now we will alloc the space and repack the authentication buffer.
                var credentialPointer = Marshal.AllocCoTaskMem(pcbPackedCredentials);

                try
                {
                    if (!PInvoke.CredPackAuthenticationBuffer(CRED_PACK_PROTECTED_CREDENTIALS, login, password, credentialPointer, ref pcbPackedCredentials))
                    {
                        win32Error = Marshal.GetLastWin32Error();
                        ppszOptionalStatusText = $"CredPackAuthenticationBuffer(pack) failed. Win32={win32Error}";
                        pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR;
                        return HResultValues.E_FAIL;
                    }

                    ppszOptionalStatusText = string.Empty;
                    pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_SUCCESS;

                    // finish populating pcpcs
                    pcpcs.clsidCredentialProvider = clsid;
                    pcpcs.rgbSerialization = credentialPointer;

                    // ULONG is always unsigned 32-bits in Win64
                    pcpcs.cbSerialization = (uint)pcbPackedCredentials;
                    uint authPackage;
                    RetrieveNegotiateAuthPackage(out authPackage);
                    pcpcs.ulAuthenticationPackage = authPackage;
                    // Don't forget not to trigger the finally block to free the credentialPointer
                    credentialPointer = IntPtr.Zero;
                }
                finally
                {
                    if (credentialPointer != IntPtr.Zero)
                    {
                        Marshal.FreeCoTaskMem(credentialPointer);
                    }
                }
            }
            else
            {
                ppszOptionalStatusText = $"CredPackAuthenticationBuffer(size query) failed. Win32={win32Error}";
                pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR;
                return HResultValues.E_FAIL;
            }

            return HResultValues.S_OK;

        }

        internal void RetrieveNegotiateAuthPackage(out uint authPackage)
        {
            Log.LogMethodCall(BasicLogger.LogLevels.Trace);

            authPackage = 0;
            uint status = PInvoke.LsaConnectUntrusted(out IntPtr lsaHandle);
            if (status != 0)
            {
                Log.Log($"LsaConnectUntrusted failed: {(uint)status}");
                return;
            }

            try
            {
                // Negotiate landed in Windows 7/Server 2008
                IntPtr name = Marshal.StringToCoTaskMemAnsi("Negotiate");
                try
                {
                    var pkg = new PInvoke.LSA_STRING
                    {
                        Buffer = name,
                        Length = (ushort)("Negotiate".Length),
                        MaximumLength = (ushort)("Negotiate".Length + 1)
                    };

                    status = PInvoke.LsaLookupAuthenticationPackage(lsaHandle, ref pkg, out authPackage);
                    if (status != 0)
                    {
                        Log.Log($"LsaLookupAuthenticationPackage failed: {(uint)status}");
                    }
                    else
                    {
                        Log.Log($"Negotiate auth package id: {(uint)authPackage}");
                    }
                }
                finally
                {
                    Marshal.FreeCoTaskMem(name);
                }
            }
            finally
            {
                PInvoke.LsaDeregisterLogonProcess(lsaHandle);
            }
            Log.LogMethodCallEnd(BasicLogger.LogLevels.Trace);
        }

        internal static LUID GetCurrentSessionLogonIdOrDefault(string user, string domain)
        {
            uint logonSessionCount = 0;
            IntPtr p = IntPtr.Zero;

            try
            {
                // Enumerate logon session LUIDs
                if (LsaEnumerateLogonSessions(out logonSessionCount, out p) != 0 ||
                    logonSessionCount == 0 ||
                    p == IntPtr.Zero)
                {
                    // fallback: return zero LUID (caller should handle error)
                    LUID l = new LUID();
                    return l;
                }

                int luidSize = Marshal.SizeOf(typeof(LUID));
                uint consoleId = WTSGetActiveConsoleSessionId();

                // Walk through sessions
                for (uint i = 0; i < logonSessionCount; i++)
                {
                    IntPtr current = IntPtr.Add(p, (int)(i * luidSize));
                    LUID sessLuid = (LUID)Marshal.PtrToStructure(current, typeof(LUID));

                    IntPtr pLogonData;
                    if (LsaGetLogonSessionData(ref sessLuid, out pLogonData) != 0 || pLogonData == IntPtr.Zero)
                        continue;

                    try
                    {
                        var sessData = (SECURITY_LOGON_SESSION_DATA)Marshal.PtrToStructure(pLogonData, typeof(SECURITY_LOGON_SESSION_DATA));

                        // Skip if not in the active console session
                        if (sessData.Session != consoleId)
                            continue;

                        // Convert strings in LSA_UNICODE_STRING
                        string userName = LsaUnicodeStringToString(sessData.UserName);
                        string logonDomain = LsaUnicodeStringToString(sessData.LogonDomain);

                        // If filtering by user/domain
                        if (!string.IsNullOrEmpty(user) &&
                            !userName.Equals(user, StringComparison.OrdinalIgnoreCase))
                            continue;

                        if (!string.IsNullOrEmpty(domain) &&
                            !logonDomain.Equals(domain, StringComparison.OrdinalIgnoreCase))
                            continue;

                        // Found a match
                        return sessData.LogonId;
                    }
                    finally
                    {
                        LsaFreeReturnBuffer(pLogonData);
                    }
                }
            }
            catch
            {
                // Swallow exceptions, return empty LUID
            }
            finally
            {
                if (p != IntPtr.Zero)
                    LsaFreeReturnBuffer(p);
            }

            return new LUID();
        }
        private static string LsaUnicodeStringToString(LSA_UNICODE_STRING s)
        {
            if (s.Buffer == IntPtr.Zero || s.Length == 0)
                return string.Empty;
            return Marshal.PtrToStringUni(s.Buffer, s.Length / 2) ?? string.Empty;
        }
    }
}
