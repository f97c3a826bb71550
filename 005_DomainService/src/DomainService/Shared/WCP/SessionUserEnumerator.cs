/*
 * Lists the sessions on the local terminal server and reports which user is logged on to each one.
 * GetAllSessionUsers fetches the session array with WTSEnumerateSessionsW and walks it entry by
 * entry. For each session it calls QuerySessionString, first for the user name and, only if that
 * is non-blank, for the domain. Every native buffer is released with WTSFreeMemory after its
 * strings have been copied into managed memory.
 */
using Telreria;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace DomainService.Shared.WCP {
    /// <summary>
    /// WTS-based session enumeration: lists every session via
    /// WTSEnumerateSessionsW and queries each session's WTSUserName /
    /// WTSDomainName attributes.
    /// </summary>
    public static class SessionUserEnumerator {
        /// <summary>
        /// Members keep their implicit values 0 to 9, so their order must match the native
        /// enumeration; the State field is marshaled straight from it.
        /// </summary>
        public enum WTS_CONNECTSTATE_CLASS {
            WTSActive,
            WTSConnected,
            WTSConnectQuery,
            WTSShadow,
            WTSDisconnected,
            WTSIdle,
            WTSListen,
            WTSReset,
            WTSDown,
            WTSInit,
        }

        /// <summary>
        /// These values are passed unchanged to WTSQuerySessionInformationW, so they must stay
        /// equal to the native info class numbers.
        /// </summary>
        private enum WTS_INFO_CLASS {
            WTSUserName = 5,
            WTSDomainName = 7,
        }

        /// <summary>
        /// Its marshaled size is used as the stride between array entries, so the field order and
        /// types must mirror the native struct.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WTS_SESSION_INFO {
            public int SessionID;
            public IntPtr pWinStationName;
            public WTS_CONNECTSTATE_CLASS State;
        }

        [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool WTSEnumerateSessionsW(IntPtr hServer, int Reserved,
            int Version, out IntPtr ppSessionInfo, out int pCount);

        [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool WTSQuerySessionInformationW(IntPtr hServer, int sessionId,
            WTS_INFO_CLASS wtsInfoClass, out IntPtr ppBuffer, out int pBytesReturned);

        [DllImport("wtsapi32.dll")]
        private static extern void WTSFreeMemory(IntPtr pMemory);

        /// <summary>
        /// Enumerate every session and return DOMAIN\user (or
        /// just user when no domain) for sessions with a logged-in user.
        /// Sessions without a user name are skipped. Remote desktop
        /// sessions are included.
        /// </summary>
        public static List<SessionUserInfo> GetAllSessionUsers() {
            List<SessionUserInfo> results = new List<SessionUserInfo>();
            IntPtr pSessionInfo = IntPtr.Zero;
            int sessionCount = 0;

            // hServer = WTS_CURRENT_SERVER_HANDLE (NULL); Reserved MUST be 0;
            // Version MUST be 1.
            if (!WTSEnumerateSessionsW(IntPtr.Zero, 0, 1, out pSessionInfo, out sessionCount)) {
                return results;
            }

            try {
                int structSize = Marshal.SizeOf(typeof(WTS_SESSION_INFO));
                // The array is walked with raw address arithmetic; on 64-bit the stride is 24
                // bytes (int 4 + pad 4 + pointer 8 + enum 4 + pad 4).
                long cur = pSessionInfo.ToInt64();

                for (int i = 0; i < sessionCount; i++) {
                    WTS_SESSION_INFO session = (WTS_SESSION_INFO)Marshal.PtrToStructure(new IntPtr(cur), typeof(WTS_SESSION_INFO));

                    string userName = QuerySessionString(session.SessionID, WTS_INFO_CLASS.WTSUserName);
                    // Sessions with a blank user name, such as a listener, are skipped, so the
                    // domain is queried only when a user exists.
                    if (!string.IsNullOrWhiteSpace(userName)) {
                        string domain = QuerySessionString(session.SessionID, WTS_INFO_CLASS.WTSDomainName);
                        string full = string.IsNullOrWhiteSpace(domain) ? userName : domain + "\\" + userName;
                        // The station name points into the enumeration buffer, so it is copied
                        // here, before the finally block frees that buffer.
                        string station = session.pWinStationName != IntPtr.Zero ? Marshal.PtrToStringUni(session.pWinStationName) : null;

                        results.Add(new SessionUserInfo {
                            SessionId = session.SessionID,
                            UserName = full,
                            State = session.State,
                            StationName = station,
                        });
                    }

                    // The pointer advances for skipped sessions too, so later entries stay
                    // aligned.
                    cur += structSize;
                }
            } finally {
                WTSFreeMemory(pSessionInfo);
            }

            return results;
        }

        /// <summary>
        /// Returns the WTS session string, or null when the query fails or
        /// yields no data.
        /// </summary>
        private static string QuerySessionString(int sessionId, WTS_INFO_CLASS infoClass) {
            IntPtr pBuffer;
            int bytes;

            if (!WTSQuerySessionInformationW(IntPtr.Zero, sessionId, infoClass, out pBuffer, out bytes)) {
                return null;
            }
            // Two bytes hold only a UTF-16 null terminator, so an empty string is returned as
            // null. The buffer is freed on this path because the finally below is not reached.
            if (pBuffer == IntPtr.Zero || bytes <= 2) {
                if (pBuffer != IntPtr.Zero) {
                    WTSFreeMemory(pBuffer);
                }
                return null;
            }

            try {
                return Marshal.PtrToStringUni(pBuffer);
            } finally {
                WTSFreeMemory(pBuffer);
            }
        }

        public sealed class SessionUserInfo {
            public int SessionId { get; set; }
            public string UserName { get; set; }
            public WTS_CONNECTSTATE_CLASS State { get; set; }
            public string StationName { get; set; }
        }
    }
}
