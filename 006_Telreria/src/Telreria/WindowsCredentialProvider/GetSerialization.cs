/*
 * Turns a user name, password and domain held in public fields into the credential serialization
 * that a Windows credential provider returns, and also resolves that user's SID. _GetSerialization
 * first rewrites username and domain in place. It then gets a package ID through
 * RetrieveAuthPackage and picks a packer by usage scenario: a hand-built
 * KERB_INTERACTIVE_UNLOCK_LOGON carrying lockedUserLuid for workstation unlock, and
 * CredPackAuthenticationBuffer for every other scenario. The packed CoTaskMem buffer is handed out
 * in the serialization struct and is not freed here. GetUserSid reads the same username field, so
 * after _GetSerialization has run it sees the normalized form.
 */
using Microsoft.Win32;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using CredentialProvider.Interop;

namespace Telreria.WindowsCredentialProvider
{
    /// <summary>
    /// Holds the credential state for one sign-in attempt; the caller fills the public fields
    /// before calling _GetSerialization or GetUserSid.
    /// </summary>
    class GetSerialization
    {
        private BasicLogger Log;
        public GetSerialization(BasicLogger log)
        {
            Log = log;
        }

        /// <summary>
        /// Copied as is into clsidCredentialProvider of the returned serialization.
        /// </summary>
        public Guid clsid;
        /// <summary>
        /// Read only on the unlock path, where it becomes LogonId of the packed structure; a zero
        /// LUID is logged as a warning but still packed.
        /// </summary>
        public PInvoke.LUID lockedUserLuid;
        public _CREDENTIAL_PROVIDER_USAGE_SCENARIO usageScenario;
        /// <summary>
        /// The three strings start empty rather than null, so the Contains calls below do not throw
        /// when the caller never sets them.
        /// </summary>
        public string username = "";
        public string password = "";
        public string domain = "";

        /// <summary>
        /// Fills all four out values before any work, so every return path, including the catch,
        /// hands back defined values; only the success path switches the response to
        /// CPGSR_RETURN_CREDENTIAL_FINISHED.
        /// </summary>
        public int _GetSerialization(out _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE pcpgsr, out _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcs, out string ppszOptionalStatusText, out _CREDENTIAL_PROVIDER_STATUS_ICON pcpsiOptionalStatusIcon)
        {
            Log.LogMethodCall(BasicLogger.LogLevels.Trace);
            pcpgsr = _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_RETURN_NO_CREDENTIAL_FINISHED;
            pcpcs = new _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION();
            ppszOptionalStatusText = string.Empty;
            pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_SUCCESS;

            try
            {
                if (username.Contains("@"))
                {
                    domain = "";
                }
                else if (!username.Contains("\\") && !string.IsNullOrEmpty(domain))
                {
                    username = domain + "\\" + username;
                    domain = "";
                }

                Log.Log($"GetSerialization: scenario={usageScenario} username={username} domain={domain}",
                    BasicLogger.LogLevels.Unspecified);

                // This runs after normalization, so it only catches an empty username when domain
                // was also empty; an empty name with domain "CORP" has already become "CORP\".
                if (string.IsNullOrEmpty(username))
                {
                    ppszOptionalStatusText = "Username is required";
                    pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR;
                    return HResultValues.E_INVALIDARG;
                }

                uint authPackage;
                // On failure authPackage stays 0, and serialization carries on with that value.
                RetrieveAuthPackage(out authPackage);
                Log.Log($"Auth package: {authPackage}", BasicLogger.LogLevels.Unspecified);

                IntPtr pPack = IntPtr.Zero;
                uint cbPack = 0;

                // For unlock, KERB_INTERACTIVE_UNLOCK_LOGON is packed manually
                // with the LUID of the locked session.
                if (usageScenario == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_UNLOCK_WORKSTATION)
                {
                    Log.Log($"Using KERB_INTERACTIVE_UNLOCK_LOGON path, LUID={lockedUserLuid.HighPart}:{lockedUserLuid.LowPart}",
                        BasicLogger.LogLevels.Unspecified);
                    if (lockedUserLuid.HighPart == 0 && lockedUserLuid.LowPart == 0)
                    {
                        Log.Log("WARNING: LUID is zero — SetUserArray may not have been called or user not found",
                            BasicLogger.LogLevels.Unspecified);
                    }
                    // On both paths, cbPack is set only when packing succeeds; on failure it stays
                    // 0 and the returned pointer is IntPtr.Zero.
                    pPack = PackKerbInteractiveUnlockLogon(out cbPack);
                }
                else
                {
                    Log.Log("Using CredPackAuthenticationBuffer path",
                        BasicLogger.LogLevels.Unspecified);
                    pPack = PackWithCredPackAuthBuffer(out cbPack);
                }

                // Both packers signal failure only by returning IntPtr.Zero, and this branch turns
                // that into E_FAIL with an error status.
                if (pPack == IntPtr.Zero)
                {
                    Log.Log("Packing credentials returned null buffer",
                        BasicLogger.LogLevels.Unspecified);
                    ppszOptionalStatusText = "Failed to pack credentials";
                    pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR;
                    pcpgsr = _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_RETURN_NO_CREDENTIAL_FINISHED;
                    return HResultValues.E_FAIL;
                }

                pcpcs.clsidCredentialProvider = clsid;
                pcpcs.ulAuthenticationPackage = authPackage;
                // Ownership of the CoTaskMem buffer passes to the receiver of pcpcs; nothing on
                // this path frees it.
                pcpcs.rgbSerialization = pPack;
                pcpcs.cbSerialization = cbPack;

                pcpgsr = _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_RETURN_CREDENTIAL_FINISHED;
                Log.Log($"GetSerialization succeeded: bufferSize={cbPack}",
                    BasicLogger.LogLevels.Unspecified);
                return HResultValues.S_OK;
            }
            catch (Exception ex)
            {
                // Any exception, including one from the packers or the package lookup, becomes
                // E_FAIL with no credential, so callers never see a thrown exception.
                Log.Log($"GetSerialization exception: {ex}", BasicLogger.LogLevels.Unspecified);
                ppszOptionalStatusText = "Unexpected error during serialization";
                pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR;
                pcpgsr = _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_RETURN_NO_CREDENTIAL_FINISHED;
                return HResultValues.E_FAIL;
            }
        }

        // ── Pack via CredPackAuthenticationBuffer ─────────────────────────────
        // Used for every scenario other than CPUS_UNLOCK_WORKSTATION.
        private IntPtr PackWithCredPackAuthBuffer(out uint cbBlob)
        {
            // This Win32 error is the expected outcome of the size-only first call, not a failure.
            const int ERROR_INSUFFICIENT_BUFFER = 122;
            cbBlob = 0;
            // Flags 4 when the username contains @, otherwise 1.
            int flags = username.Contains("@") ? 4 : 1;
            Log.Log($"PackWithCredPackAuthBuffer: username='{username}' flags={flags}",
                BasicLogger.LogLevels.Unspecified);
            int cb = 0;
            // First call of the two-call pattern: with a null buffer it only writes the required
            // size into cb and fails with ERROR_INSUFFICIENT_BUFFER.
            PInvoke.CredPackAuthenticationBuffer(flags, username, password,
                IntPtr.Zero, ref cb);
            int gle = Marshal.GetLastWin32Error();
            // Any other last error, or a non-positive size, means the size query itself failed, so
            // nothing is allocated.
            if (gle != ERROR_INSUFFICIENT_BUFFER || cb <= 0)
            {
                Log.Log($"CredPackAuthenticationBuffer size query failed, win32={gle}",
                    BasicLogger.LogLevels.Unspecified);
                return IntPtr.Zero;
            }
            IntPtr p = Marshal.AllocCoTaskMem(cb);
            // The second call fills the buffer of size cb. On failure the buffer is freed here, so
            // a zero return never leaks memory.
            if (!PInvoke.CredPackAuthenticationBuffer(flags, username, password, p, ref cb))
            {
                gle = Marshal.GetLastWin32Error();
                Log.Log($"CredPackAuthenticationBuffer pack failed, win32={gle}",
                    BasicLogger.LogLevels.Unspecified);
                Marshal.FreeCoTaskMem(p);
                return IntPtr.Zero;
            }
            {
                // Logs at most the first 32 bytes; a 20-byte blob logs all 20, and a 200-byte blob
                // logs 32.
                var preview = new byte[Math.Min(32, cb)];
                Marshal.Copy(p, preview, 0, preview.Length);
                Log.Log($"PackWithCredPackAuthBuffer: flags={flags} buffer preview={BitConverter.ToString(preview)}",
                    BasicLogger.LogLevels.Unspecified);
            }
            cbBlob = (uint)cb;
            return p;
        }

        // ── Pack KERB_INTERACTIVE_UNLOCK_LOGON manually ───────────────────────
        // Constructs the buffer per the documented layout:
        //   [KERB_INTERACTIVE_UNLOCK_LOGON: 8 bytes LUID + KERB_INTERACTIVE_LOGON]
        //   [logonDomainName string data]
        //   [userName string data]
        //   [password string data]
        //
        // All UNICODE_STRING Buffer fields hold byte offsets from the start of
        // the blob.
        // Reference:
        //   https://learn.microsoft.com/en-us/windows/win32/secauthn/kerb-interactive-unlock-logon
        private IntPtr PackKerbInteractiveUnlockLogon(out uint cbBlob)
        {
            cbBlob = 0;

            // Encoding.Unicode gives UTF-16LE with no terminator, two bytes per character, so
            // "bob" is 6 bytes.
            byte[] domainBytes = Encoding.Unicode.GetBytes(domain);
            byte[] userBytes   = Encoding.Unicode.GetBytes(username);
            byte[] passBytes   = Encoding.Unicode.GetBytes(password);

            // headerSize is the marshaled size of the struct for the running process, so every
            // offset below depends on it.
            int headerSize = Marshal.SizeOf<PInvoke.KERB_INTERACTIVE_UNLOCK_LOGON>();
            // Example with header size H, an empty domain, username "CORP\bob" (16 bytes) and
            // password "pw" (4 bytes): domOffset and userOffset are both H, passOffset is H+16 and
            // totalSize is H+20.
            int totalSize  = headerSize + domainBytes.Length + userBytes.Length + passBytes.Length;

            IntPtr pBlob = Marshal.AllocCoTaskMem(totalSize);

            // Zero the entire allocation
            for (int i = 0; i < totalSize; i++)
                Marshal.WriteByte(pBlob, i, 0);

            // String data immediately follows the header
            int domOffset  = headerSize;
            int userOffset = domOffset  + domainBytes.Length;
            int passOffset = userOffset + userBytes.Length;

            // An empty domain copies nothing and takes no space, so userOffset equals domOffset.
            if (domainBytes.Length > 0)
                Marshal.Copy(domainBytes, 0, pBlob + domOffset,  domainBytes.Length);
            Marshal.Copy(userBytes, 0, pBlob + userOffset, userBytes.Length);
            Marshal.Copy(passBytes, 0, pBlob + passOffset, passBytes.Length);

            // Buffer fields are offsets relative to the start of the blob
            var unlockLogon = new PInvoke.KERB_INTERACTIVE_UNLOCK_LOGON
            {
                LogonId = lockedUserLuid,
                Logon   = new PInvoke.KERB_INTERACTIVE_LOGON
                {
                    MessageType = PInvoke.KERB_LOGON_SUBMIT_TYPE.KerbWorkstationUnlockLogon,
                    LogonDomainName = new PInvoke.UNICODE_STRING
                    {
                        Length        = (ushort)domainBytes.Length,
                        MaximumLength = (ushort)domainBytes.Length,
                        Buffer        = domainBytes.Length > 0
                                            ? (IntPtr)domOffset
                                            : IntPtr.Zero
                    },
                    UserName = new PInvoke.UNICODE_STRING
                    {
                        Length        = (ushort)userBytes.Length,
                        MaximumLength = (ushort)userBytes.Length,
                        Buffer        = (IntPtr)userOffset
                    },
                    Password = new PInvoke.UNICODE_STRING
                    {
                        Length        = (ushort)passBytes.Length,
                        MaximumLength = (ushort)passBytes.Length,
                        Buffer        = (IntPtr)passOffset
                    }
                }
            };

            // Writes the header into the first headerSize bytes. The string data starts at
            // headerSize, so the two regions never overlap and the order of the copies does not
            // matter; false means no old contents are freed first.
            Marshal.StructureToPtr(unlockLogon, pBlob, false);

            cbBlob = (uint)totalSize;
            Log.Log($"PackKerbInteractiveUnlockLogon succeeded: size={cbBlob}, " +
                    $"domain={domain}, username={username}, " +
                    $"lockedUserLuid={lockedUserLuid.HighPart}:{lockedUserLuid.LowPart}",
                BasicLogger.LogLevels.Unspecified);
            return pBlob;
        }

        private void RetrieveAuthPackage(out uint authPackage)
        {
            authPackage = 0;

            // Returns 0 on success with an array of count SecPkgInfo entries. On a non-zero return
            // nothing is freed, because the finally below is only entered after success.
            uint ret = PInvoke.EnumerateSecurityPackagesW(out uint count, out IntPtr pPackages);
            if (ret != 0)
            {
                Log.Log($"EnumerateSecurityPackages failed: 0x{ret:X8}",
                    BasicLogger.LogLevels.Unspecified);
                return;
            }

            string targetPackage = "Negotiate";
            try
            {
                int structSize = Marshal.SizeOf<PInvoke.SecPkgInfo>();
                for (uint i = 0; i < count; i++)
                {
                    var pkg = Marshal.PtrToStructure<PInvoke.SecPkgInfo>(
                        pPackages + (int)((ulong)i * (ulong)structSize));
                    string name = (pkg.Name != IntPtr.Zero)
                        ? Marshal.PtrToStringUni(pkg.Name)
                        : "(null)";
                    Log.Log($"Security package {i}: id={pkg.wRPCID} name={name}",
                        BasicLogger.LogLevels.Unspecified);

                    // Matching ignores case, and the first matching entry wins. The package ID
                    // the system assigns comes from LSA; wRPCID is only the RPC identifier.
                    if (string.Equals(name, targetPackage, StringComparison.OrdinalIgnoreCase))
                    {
                        // The enumeration only confirms that Negotiate exists; the ID written to
                        // authPackage comes from RetrieveNegotiateAuthPackage, not from the
                        // enumerated entry.
                        new GetSerializationPacker(Log).RetrieveNegotiateAuthPackage(out authPackage);
                        Log.Log($"Found '{targetPackage}' package: id={authPackage}",
                            BasicLogger.LogLevels.Unspecified);
                        return;
                    }
                }
                // If no entry matches, authPackage keeps its initial 0.
                Log.Log($"'{targetPackage}' package not found",
                    BasicLogger.LogLevels.Unspecified);
            }
            finally
            {
                // Frees the array returned by EnumerateSecurityPackagesW on every path after
                // success, including the early return on a match.
                PInvoke.FreeContextBuffer(pPackages);
            }
        }

        // Resolves the user's SID by account lookup, then from the ProfileList
        // registry. Returns E_NOTIMPL when neither resolves it.
        public int GetUserSid(
            [MarshalAs(UnmanagedType.LPWStr)] out string sid)
        {
            Log.LogMethodCall(BasicLogger.LogLevels.Trace);
            sid = null;

            if (string.IsNullOrEmpty(username))
            {
                Log.Log("GetUserSid: no username set", BasicLogger.LogLevels.Unspecified);
                // An empty username returns E_UNEXPECTED, while a name that no lookup resolves
                // gets E_NOTIMPL, so the caller can tell the two cases apart.
                return HResultValues.E_UNEXPECTED;
            }

            Log.Log($"GetUserSid: resolving SID for {username}",
                BasicLogger.LogLevels.Unspecified);

            // Option A: attempt LookupAccountName for standard accounts
            sid = TryLookupAccountNameSid();
            if (!string.IsNullOrEmpty(sid))
            {
                Log.Log($"GetUserSid: resolved via LookupAccountName: {sid}",
                    BasicLogger.LogLevels.Unspecified);
                return HResultValues.S_OK;
            }

            // Option B: resolve from ProfileList registry by folder match
            sid = TryResolveSidFromProfileList();
            if (!string.IsNullOrEmpty(sid))
            {
                Log.Log($"GetUserSid: resolved via ProfileList: {sid}",
                    BasicLogger.LogLevels.Unspecified);
                return HResultValues.S_OK;
            }

            // Both methods failed
            Log.Log($"GetUserSid: could not resolve SID for {username} — returning E_NOTIMPL",
                BasicLogger.LogLevels.Unspecified);
            return HResultValues.E_NOTIMPL;
        }

        // Option A: Use LookupAccountName + ConvertSidToStringSid
        private string TryLookupAccountNameSid()
        {
            try
            {
                uint cbSid = 0;
                uint cchDomain = 0;

                // First call to get required buffer sizes
                PInvoke.LookupAccountName(
                    null, username,
                    IntPtr.Zero, ref cbSid,
                    IntPtr.Zero, ref cchDomain,
                    out int _);

                if (cbSid == 0)
                {
                    Log.Log($"TryLookupAccountNameSid: size query returned 0 for {username}, err={Marshal.GetLastWin32Error()}",
                        BasicLogger.LogLevels.Unspecified);
                    return null;
                }

                IntPtr pSid = Marshal.AllocCoTaskMem((int)cbSid);
                // cchDomain counts UTF-16 characters, so it is doubled to get bytes; a domain of 5
                // characters including its terminator needs 10 bytes.
                IntPtr pDomain = Marshal.AllocCoTaskMem((int)cchDomain * 2);
                try
                {
                    if (!PInvoke.LookupAccountName(
                            null, username,
                            pSid, ref cbSid,
                            pDomain, ref cchDomain,
                            out int _))
                    {
                        Log.Log($"TryLookupAccountNameSid: LookupAccountName failed, err={Marshal.GetLastWin32Error()}",
                            BasicLogger.LogLevels.Unspecified);
                        return null;
                    }

                    // Convert binary SID to string
                    if (!PInvoke.ConvertSidToStringSid(pSid, out IntPtr pSidString))
                    {
                        Log.Log($"TryLookupAccountNameSid: ConvertSidToStringSid failed, err={Marshal.GetLastWin32Error()}",
                            BasicLogger.LogLevels.Unspecified);
                        return null;
                    }

                    try
                    {
                        string result = Marshal.PtrToStringUni(pSidString);
                        Log.Log($"TryLookupAccountNameSid: {username} -> {result}",
                            BasicLogger.LogLevels.Unspecified);
                        return result;
                    }
                    finally
                    {
                        PInvoke.LocalFree(pSidString);
                    }
                }
                finally
                {
                    // The SID buffer is only read through pSidString before this point, so freeing
                    // it here after the conversion leaves the returned managed string intact.
                    Marshal.FreeCoTaskMem(pSid);
                    Marshal.FreeCoTaskMem(pDomain);
                }
            }
            catch (Exception ex)
            {
                Log.Log($"TryLookupAccountNameSid exception: {ex}",
                    BasicLogger.LogLevels.Unspecified);
                return null;
            }
        }

        // Option B: Enumerate ProfileList and match by folder name
        // Handles Entra ID SIDs (S-1-12-1-...) stored under UPN-derived folders
        private string TryResolveSidFromProfileList()
        {
            try
            {
                using (var profileList = Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList"))
                {
                    if (profileList == null) return null;

                    // Extract local part from UPN for folder matching
                    string localPart = username.Contains("@")
                        ? username.Split('@')[0]
                        : username;

                    // Replace @ with _ for full UPN folder matching
                    string normalizedFull = username.Replace("@", "_");

                    Log.Log($"TryResolveSidFromProfileList: username={username} localPart={localPart} normalizedFull={normalizedFull}",
                        BasicLogger.LogLevels.Unspecified);

                    // An Entra account is any name containing @, and the S-1-12-1- filter below
                    // applies to that case only.
                    bool isEntraAccount = username.Contains("@");

                    // Keys are checked in the order the registry returns them, and the first key
                    // that matches any of the three tests wins.
                    foreach (string sidKey in profileList.GetSubKeyNames())
                    {
                        // For Entra accounts, only consider Entra ID SIDs
                        if (isEntraAccount && !sidKey.StartsWith("S-1-12-1-"))
                        {
                            Log.Log($"TryResolveSidFromProfileList: skipping non-Entra SID {sidKey}",
                                BasicLogger.LogLevels.Unspecified);
                            continue;
                        }

                        using (var sidSubKey = profileList.OpenSubKey(sidKey))
                        {
                            if (sidSubKey == null) continue;

                            string profilePath = sidSubKey.GetValue("ProfileImagePath") as string;
                            if (string.IsNullOrEmpty(profilePath)) continue;

                            // GetFileName takes the last path segment, so a profile path ending in
                            // "\Users\bob.000" gives "bob.000".
                            string folderName = System.IO.Path.GetFileName(profilePath);
                            Log.Log($"TryResolveSidFromProfileList: checking sid={sidKey} folder={folderName}",
                                BasicLogger.LogLevels.Unspecified);

                            // Match on local part (before @)
                            if (string.Equals(folderName, localPart, StringComparison.OrdinalIgnoreCase))
                            {
                                Log.Log($"TryResolveSidFromProfileList: exact local part match -> {sidKey}",
                                    BasicLogger.LogLevels.Unspecified);
                                return sidKey;
                            }

                            // Match on normalized full UPN
                            if (string.Equals(folderName, normalizedFull, StringComparison.OrdinalIgnoreCase))
                            {
                                Log.Log($"TryResolveSidFromProfileList: normalized UPN match -> {sidKey}",
                                    BasicLogger.LogLevels.Unspecified);
                                return sidKey;
                            }

                            // Match on UPN-derived folder pattern: localPart_* or localPart.*, where *
                            // is a number (bob.000) or the start of the user's own domain
                            // (bob.CONTOSO), never another user's name (bob.smith)
                            string suffix = folderName.Length > localPart.Length ? folderName.Substring(localPart.Length + 1) : "";
                            string userDomain = username.Contains("@") ? username.Split('@')[1] : "";
                            if ((folderName.StartsWith(localPart + ".", StringComparison.OrdinalIgnoreCase) ||
                                folderName.StartsWith(localPart + "_", StringComparison.OrdinalIgnoreCase)) &&
                                (suffix.All(char.IsDigit) || userDomain.StartsWith(suffix, StringComparison.OrdinalIgnoreCase)))
                            {
                                Log.Log($"TryResolveSidFromProfileList: local part prefix match -> {sidKey}",
                                    BasicLogger.LogLevels.Unspecified);
                                return sidKey;
                            }
                        }
                    }
                }

                Log.Log($"TryResolveSidFromProfileList: no match found for {username}",
                    BasicLogger.LogLevels.Unspecified);
                return null;
            }
            catch (Exception ex)
            {
                Log.Log($"TryResolveSidFromProfileList exception: {ex}",
                    BasicLogger.LogLevels.Unspecified);
                return null;
            }
        }

        /// <summary>
        /// Static and independent of the fields above. It returns true only when the query succeeds
        /// with a non-null result whose joinType is 1 or 3.
        /// </summary>
        public static bool IsMachineEntraIdJoined()
        {
            IntPtr ptr = IntPtr.Zero;
            try
            {
                // The null argument queries the default join information. The finally releases any
                // non-null result, whether or not the join type matched.
                int result = PInvoke.NetGetAadJoinInformation(null, out ptr);
                if (result == 0 && ptr != IntPtr.Zero)
                {
                    var info = Marshal.PtrToStructure<PInvoke.DSREG_JOIN_INFO>(ptr);
                    return info.joinType == 1 || info.joinType == 3;
                }
                return false;
            }
            finally
            {
                if (ptr != IntPtr.Zero)
                    PInvoke.NetFreeAadJoinInformation(ptr);
            }
        }
    }
}
