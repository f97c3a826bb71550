// UacInitiatorInference.cs — Best-effort inference of who triggered a UAC prompt.

using System;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace DomainService.Shared.WCP
{
    /// <summary>
    /// Static helpers that guess which account caused a given consent process to run.
    /// InferFromConsentPid is the only public entry point, and it tries three sources in order: the
    /// owner of the parent process's token, then the user logged on to the consent process's
    /// session, and finally an "Unknown" result.
    /// </summary>
    public static class UacInitiatorInference
    {
        /// <summary>
        /// Result returned by every path of InferFromConsentPid. InferenceMethod is one of
        /// "ParentProcessToken", "SessionUser" or "Unknown", and InferredInitiator is null exactly
        /// when it is "Unknown".
        /// </summary>
        public sealed class UacInitiatorInfo
        {
            public int ConsentPid { get; set; }
            /// <summary>
            /// Set to -1 when the process could not be found or its session could not be read.
            /// </summary>
            public int ConsentSessionId { get; set; }
            /// <summary>
            /// Null when the parent id could not be read, and it is also kept on the fallback
            /// results.
            /// </summary>
            public int? ParentPid { get; set; }
            public string InferredInitiator { get; set; }
            public string InferenceMethod { get; set; }
        }

        /// <summary>
        /// Only class 0 is used here, which fills PROCESS_BASIC_INFORMATION.
        /// </summary>
        private enum PROCESSINFOCLASS
        {
            ProcessBasicInformation = 0
        }

        /// <summary>
        /// The six pointer-sized fields must keep this order and count, because Marshal.SizeOf of
        /// this struct is passed as the buffer length. InheritedFromUniqueProcessId is the only
        /// field read, and it holds the parent process id.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESS_BASIC_INFORMATION
        {
            public IntPtr Reserved1;
            public IntPtr PebBaseAddress;
            public IntPtr Reserved2_0;
            public IntPtr Reserved2_1;
            public IntPtr UniqueProcessId;
            public IntPtr InheritedFromUniqueProcessId;
        }

        /// <summary>
        /// Returns an NTSTATUS value, and callers here treat only 0 as success.
        /// </summary>
        [DllImport("ntdll.dll")]
        private static extern int NtQueryInformationProcess(
            IntPtr processHandle,
            PROCESSINFOCLASS processInformationClass,
            ref PROCESS_BASIC_INFORMATION processInformation,
            int processInformationLength,
            out int returnLength);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint desiredAccess, bool inheritHandle, int processId);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle);

        private enum TOKEN_INFORMATION_CLASS
        {
            TokenUser = 1
        }

        /// <summary>
        /// Sid points into the same unmanaged buffer that GetTokenInformation filled, so it is only
        /// valid until that buffer is freed.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SID_AND_ATTRIBUTES
        {
            public IntPtr Sid;
            public int Attributes;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct TOKEN_USER
        {
            public SID_AND_ATTRIBUTES User;
        }

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool GetTokenInformation(
            IntPtr tokenHandle,
            TOKEN_INFORMATION_CLASS tokenInformationClass,
            IntPtr tokenInformation,
            int tokenInformationLength,
            out int returnLength);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr hObject);

        /// <summary>
        /// These numeric values select the user name and domain name queries, and no other classes
        /// are used.
        /// </summary>
        private enum WTS_INFO_CLASS
        {
            WTSUserName = 5,
            WTSDomainName = 7
        }

        [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool WTSQuerySessionInformation(
            IntPtr hServer,
            int sessionId,
            WTS_INFO_CLASS wtsInfoClass,
            out IntPtr ppBuffer,
            out int pBytesReturned);

        [DllImport("wtsapi32.dll")]
        private static extern void WTSFreeMemory(IntPtr pMemory);

        /// <summary>
        /// This is the only process access right requested, and both the parent lookup and the
        /// token opening use it.
        /// </summary>
        private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
        private const uint TOKEN_QUERY = 0x0008;

        /// <summary>
        /// Never throws for lookup failures, because each step swallows its own exceptions and
        /// degrades to the next fallback. The consent process must still exist at call time,
        /// otherwise even the session id is unavailable.
        /// </summary>
        public static UacInitiatorInfo InferFromConsentPid(int consentPid)
        {
            System.Diagnostics.Process consent = null;
            try
            {
                // Throws when no process has this id, so a process that has already exited yields
                // "Unknown" with session -1.
                consent = System.Diagnostics.Process.GetProcessById(consentPid);
            }
            catch
            {
                return new UacInitiatorInfo
                {
                    ConsentPid = consentPid,
                    ConsentSessionId = -1,
                    ParentPid = null,
                    InferredInitiator = null,
                    InferenceMethod = "Unknown"
                };
            }

            int sessionId;
            try
            {
                // Reading SessionId can throw, for example if access is denied or the process has
                // gone. A -1 result later skips the session fallback.
                sessionId = consent.SessionId;
            }
            catch
            {
                sessionId = -1;
            }

            int? parentPid = TryGetParentPid(consentPid);
            // Ids of 0 or below are not treated as a real parent, so the code goes straight to the
            // session fallback.
            if (parentPid.HasValue && parentPid.Value > 0)
            {
                // A null or empty owner, meaning the process could not be opened or the token
                // could not be read, falls through to the session user.
                string parentUser = TryGetProcessOwner(parentPid.Value);
                if (!string.IsNullOrEmpty(parentUser))
                {
                    return new UacInitiatorInfo
                    {
                        ConsentPid = consentPid,
                        ConsentSessionId = sessionId,
                        ParentPid = parentPid,
                        InferredInitiator = parentUser,
                        InferenceMethod = "ParentProcessToken"
                    };
                }
            }

            // This fallback reports whoever is logged on to the consent process's session, not
            // necessarily the account that requested elevation.
            if (sessionId >= 0)
            {
                string sessionUser = TryGetSessionUser(sessionId);
                if (!string.IsNullOrEmpty(sessionUser))
                {
                    return new UacInitiatorInfo
                    {
                        ConsentPid = consentPid,
                        ConsentSessionId = sessionId,
                        ParentPid = parentPid,
                        InferredInitiator = sessionUser,
                        InferenceMethod = "SessionUser"
                    };
                }
            }

            return new UacInitiatorInfo
            {
                ConsentPid = consentPid,
                ConsentSessionId = sessionId,
                ParentPid = parentPid,
                InferredInitiator = null,
                InferenceMethod = "Unknown"
            };
        }

        /// <summary>
        /// Returns null on any failure, and the finally block closes the process handle whichever
        /// path is taken.
        /// </summary>
        private static int? TryGetParentPid(int pid)
        {
            IntPtr processHandle = IntPtr.Zero;
            try
            {
                processHandle = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
                if (processHandle == IntPtr.Zero)
                {
                    return null;
                }

                PROCESS_BASIC_INFORMATION pbi = default(PROCESS_BASIC_INFORMATION);
                int returnLength;
                int status = NtQueryInformationProcess(
                    processHandle,
                    PROCESSINFOCLASS.ProcessBasicInformation,
                    ref pbi,
                    Marshal.SizeOf(typeof(PROCESS_BASIC_INFORMATION)),
                    out returnLength);
                if (status != 0)
                {
                    return null;
                }

                // On a 64-bit process, IntPtr.ToInt32 throws OverflowException for a value outside
                // the int range, and the catch below then turns that into null.
                return pbi.InheritedFromUniqueProcessId.ToInt32();
            }
            catch
            {
                return null;
            }
            finally
            {
                if (processHandle != IntPtr.Zero)
                {
                    CloseHandle(processHandle);
                }
            }
        }

        /// <summary>
        /// Opens the process, then its token, then reads the TokenUser class and turns the SID into
        /// an account name. Any failed step returns null, and all three resources are released in
        /// finally.
        /// </summary>
        private static string TryGetProcessOwner(int pid)
        {
            IntPtr processHandle = IntPtr.Zero;
            IntPtr tokenHandle = IntPtr.Zero;
            IntPtr tokenInfo = IntPtr.Zero;
            try
            {
                processHandle = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
                if (processHandle == IntPtr.Zero)
                {
                    return null;
                }

                if (!OpenProcessToken(processHandle, TOKEN_QUERY, out tokenHandle))
                {
                    return null;
                }

                int length;
                // This first call passes no buffer, so it fails on purpose. Its return value is
                // ignored and it is used only to learn the required size in length.
                GetTokenInformation(tokenHandle, TOKEN_INFORMATION_CLASS.TokenUser, IntPtr.Zero, 0, out length);
                if (length <= 0)
                {
                    return null;
                }

                // Freed in finally, so the early returns below do not leak it.
                tokenInfo = Marshal.AllocHGlobal(length);
                int returned;
                if (!GetTokenInformation(tokenHandle, TOKEN_INFORMATION_CLASS.TokenUser, tokenInfo, length, out returned))
                {
                    return null;
                }

                // The SID is read and converted while tokenInfo is still allocated, because
                // User.Sid points into that buffer.
                TOKEN_USER tokenUser = (TOKEN_USER)Marshal.PtrToStructure(tokenInfo, typeof(TOKEN_USER));
                if (tokenUser.User.Sid == IntPtr.Zero)
                {
                    return null;
                }

                SecurityIdentifier sid = new SecurityIdentifier(tokenUser.User.Sid);
                try
                {
                    NTAccount account = (NTAccount)sid.Translate(typeof(NTAccount));
                    return account.Value;
                }
                catch
                {
                    return sid.Value;
                }
            }
            catch
            {
                return null;
            }
            finally
            {
                // Resources are released in reverse order of acquisition, and each one only if it
                // was actually obtained.
                if (tokenInfo != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(tokenInfo);
                }
                if (tokenHandle != IntPtr.Zero)
                {
                    CloseHandle(tokenHandle);
                }
                if (processHandle != IntPtr.Zero)
                {
                    CloseHandle(processHandle);
                }
            }
        }

        private static string TryGetSessionUser(int sessionId)
        {
            string userName = WtsQueryString(sessionId, WTS_INFO_CLASS.WTSUserName);
            if (string.IsNullOrWhiteSpace(userName))
            {
                return null;
            }

            string domain = WtsQueryString(sessionId, WTS_INFO_CLASS.WTSDomainName);
            if (!string.IsNullOrWhiteSpace(domain))
            {
                return domain + "\\" + userName;
            }

            return userName;
        }

        /// <summary>
        /// IntPtr.Zero as the server handle targets the local machine. Returns null on failure and
        /// frees the WTS buffer on every path where one was returned.
        /// </summary>
        private static string WtsQueryString(int sessionId, WTS_INFO_CLASS infoClass)
        {
            IntPtr buffer;
            int bytesReturned;
            if (!WTSQuerySessionInformation(IntPtr.Zero, sessionId, infoClass, out buffer, out bytesReturned))
            {
                return null;
            }

            // Two bytes or fewer is at most a single UTF-16 terminator, so it is treated as an
            // empty value and the buffer is freed before returning.
            if (buffer == IntPtr.Zero || bytesReturned <= 2)
            {
                if (buffer != IntPtr.Zero) WTSFreeMemory(buffer);
                return null;
            }

            try
            {
                // Reads up to the first null character, so bytesReturned is only used for the
                // emptiness check above.
                return Marshal.PtrToStringUni(buffer);
            }
            finally
            {
                WTSFreeMemory(buffer);
            }
        }
    }
}
