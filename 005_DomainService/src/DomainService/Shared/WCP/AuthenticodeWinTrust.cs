using Microsoft.Win32.SafeHandles;
using Telreria;
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace DomainService.Shared.WCP {
    /// <summary>
    /// Authenticode signature verification via WinVerifyTrust (wintrust.dll).
    ///
    /// Two scenarios, in order, for every binary:
    ///
    /// 1. Embedded signature - the binary carries its own authenticode
    ///    signature. Verified with WINTRUST_ACTION_GENERIC_VERIFY_V2
    ///    and a WINTRUST_FILE_INFO pointing directly at the file.
    ///
    /// 2. Detached / catalog signature - the binary has NO embedded
    ///    signature. Microsoft and other vendors commonly publish a
    ///    .cat file containing the per-file hashes of every binary in
    ///    a release. Verified by:
    ///      a. CryptCATAdminCalcHashFromFileHandle (compute the hash
    ///         of the file)
    ///      b. CryptCATAdminEnumCatalogFromHash (find a catalog file in
    ///         the system catalog stores that contains a matching member)
    ///      c. WinVerifyTrust WINTRUST_ACTION_GENERIC_VERIFY_V2 with a
    ///         WINTRUST_CATALOG_INFO carrying the hash
    ///
    /// Verify() tries scenario 1 first; on TRUST_E_NOSIGNATURE (no
    /// signature in the binary) falls through to scenario 2; combines
    /// the result so the caller sees a single boolean plus the path
    /// that succeeded.
    /// </summary>
    public static class AuthenticodeWinTrust {
        #region Native structs

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_FILE_INFO {
            public uint cbStruct;
            public IntPtr pcwszFilePath;        // LPCWSTR
            public IntPtr hFile;                // HANDLE (optional)
            public IntPtr pgKnownSubject;       // GUID* (optional)
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_DATA {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;  // PVOID
            public IntPtr pSIPClientData;       // PVOID
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pInfoStruct;
            public uint dwStateAction;
            public IntPtr hWVTStateData;        // HANDLE-like
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public IntPtr pSignatureSettings;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_CATALOG_INFO {
            public uint cbStruct;
            public uint dwCatalogVersion;
            public IntPtr pcwszCatalogFilePath;     // LPCWSTR - path to .cat
            public IntPtr pcwszMemberTag;            // LPCWSTR - hash hex string (upper-case)
            public IntPtr pcwszMemberFilePath;       // LPCWSTR - file path of the binary
            public IntPtr hMemberFile;               // HANDLE (optional)
            public IntPtr pbCalculatedFileHash;      // BYTE* - raw hash bytes
            public uint cbCalculatedFileHash;        // bytes count
            public IntPtr pcCatalogContext;          // CATALOG_INFO* (filled out by verify)
            public IntPtr hCatAdmin;                 // HCATADMIN (must be set with CryptCATAdminAcquireContext)
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct CATALOG_INFO {
            public uint cbStruct;
            /// <summary>
            /// 260 UTF-16 chars stored inline, so cbStruct for this struct includes 520 bytes of
            /// path buffer. Paths longer than that cannot be returned here.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string wszCatalogFile;
        }

        /// <summary>
        /// No CharSet and plain bool fields. Each bool marshals as a 4-byte Win32 BOOL, which keeps
        /// the offsets in line with the native struct. Only pCert is read from it.
        /// </summary>
        private struct CRYPT_PROVIDER_CERT {
            public uint cbStruct;
            public IntPtr pCert;                // PCCERT_CONTEXT
            public bool fCommercial;
            public bool fTrustedRoot;
            public bool fSelfSigned;
            public bool fTestCert;
            public uint dwRevokedReason;
            public uint dwConfidence;
            public uint dwError;
            public IntPtr pTrustListContext;
            public bool fTrustListSignerCert;
            public IntPtr pCtlContext;
            public uint dwCtlError;
            public bool fIsCyclic;
            public IntPtr pChainElement;        // CERT_CHAIN_ELEMENT* - opaque, not used here
        }

        #endregion

        #region P/Invoke - basic

        [DllImport("wintrust.dll", SetLastError = true, ExactSpelling = true, CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid pgActionID, IntPtr pWVTData);

        [DllImport("wintrust.dll", SetLastError = true, ExactSpelling = true)]
        private static extern IntPtr WTHelperProvDataFromStateData(IntPtr hStateData);

        [DllImport("wintrust.dll", SetLastError = true, ExactSpelling = true)]
        private static extern IntPtr WTHelperGetProvSignerFromChain(
            IntPtr pProvData, uint idxSigner, [MarshalAs(UnmanagedType.Bool)] bool fCounterSigner, uint idxCounterSigner);

        [DllImport("wintrust.dll", SetLastError = true, ExactSpelling = true)]
        private static extern IntPtr WTHelperGetProvCertFromChain(IntPtr pSgnr, uint idxCert);

        // Catalog Administration Functions.
        // Legacy 3-arg variant (SHA1 hashing).
        [DllImport("wintrust.dll", SetLastError = true)]
        private static extern bool CryptCATAdminAcquireContext(out IntPtr phCatAdmin,
            IntPtr pgSubsystem, uint dwFlags);

        // Newer variant supporting non-default hash algorithms via
        // pwszHashAlgorithm. Available on Win8 / WS2012+.
        [DllImport("wintrust.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CryptCATAdminAcquireContext2(out IntPtr phCatAdmin,
            IntPtr pgSubsystem,
            [MarshalAs(UnmanagedType.LPWStr)] string pwszHashAlgorithm,
            IntPtr pStrongHashPolicy,
            uint dwFlags);

        // Win8 / WS2012 (and later) hash calc: supports non-default
        // hash algorithms when paired with CryptCATAdminAcquireContext2 above.
        [DllImport("wintrust.dll", SetLastError = true)]
        private static extern bool CryptCATAdminCalcHashFromFileHandle2(IntPtr hCatAdmin,
            IntPtr hFile, ref uint pcbHash, [Out] byte[] pbHash, uint dwFlags);

        [DllImport("wintrust.dll", SetLastError = true)]
        private static extern bool CryptCATAdminReleaseContext(IntPtr hCatAdmin, uint dwFlags);

        [DllImport("wintrust.dll", SetLastError = true)]
        private static extern bool CryptCATAdminCalcHashFromFileHandle(IntPtr hFile,
            ref uint pcbHash, [Out] byte[] pbHash, uint dwFlags);

        [DllImport("wintrust.dll", SetLastError = true)]
        private static extern IntPtr CryptCATAdminEnumCatalogFromHash(IntPtr hCatAdmin,
            [In]  byte[] pbHash, uint cbHash, uint dwFlags,
            // Pass IntPtr.Zero to start from the first matching catalog.
            IntPtr phPrevCatInfo);

        [DllImport("wintrust.dll", SetLastError = true)]
        private static extern bool CryptCATCatalogInfoFromContext(IntPtr hCatInfo,
            ref CATALOG_INFO psCatInfo, uint dwFlags);

        [DllImport("wintrust.dll", SetLastError = true)]
        private static extern bool CryptCATAdminReleaseCatalogContext(IntPtr hCatAdmin,
            IntPtr hCatInfo, uint dwFlags);

        #endregion

        #region Constants

        private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 =
            new Guid("00AAC56B-CD44-11D0-8CC2-00C04FC295EE"); // WINTRUST_ACTION_GENERIC_VERIFY_V2

        // WINTRUST_DATA field values
        private const uint WTD_UI_NONE = 2;
        private const uint WTD_REVOKE_NONE = 0;
        private const uint WTD_REVOKE_WHOLECHAIN = 1;
        private const uint WTD_STATEACTION_VERIFY = 1;
        private const uint WTD_STATEACTION_CLOSE = 2;
        private const uint WTD_CHOICE_FILE = 1;
        private const uint WTD_CHOICE_CATALOG = 2;
        private const uint WTD_CACHE_ONLY_URL_RETRIEVAL = 0x00001000;
        private const uint WTD_LIFETIME_SIGNING_FLAG = 0x00000800;

        // HRESULT
        private const int S_OK = 0;
        private const int TRUST_E_NOSIGNATURE = unchecked((int)0x800B0100); // -2146762496

        // Hash algorithm name for SHA256 in catalog-admin context APIs.
        // Used with CryptCATAdminAcquireContext2 to force SHA256 hashing
        // of scanned files.
        private const string BCRYPT_SHA256_ALGORITHM = "SHA256";

        // Legacy struct sizes: the offset of the last field, i.e. the
        // size of the struct without that trailing member.
        private static readonly uint WINTRUST_CATALOG_INFO_LEGACY_SIZE =
            (uint)Marshal.OffsetOf(typeof(WINTRUST_CATALOG_INFO), nameof(WINTRUST_CATALOG_INFO.hCatAdmin)).ToInt64();
        /// <summary>
        /// Offset of pSignatureSettings, used as cbStruct so the struct is read without that
        /// member. On x64 this works out to 80 bytes (padding after cbStruct and dwStateAction). On
        /// x86 it is 48 bytes (twelve 4-byte fields).
        /// </summary>
        private static readonly uint WINTRUST_DATA_LEGACY_SIZE =
            (uint)Marshal.OffsetOf(typeof(WINTRUST_DATA), nameof(WINTRUST_DATA.pSignatureSettings)).ToInt64();

        /// <summary>
        /// Process-wide cache for whether CryptCATAdminAcquireContext2 exists. Once it is 0 the
        /// entry point is never tried again. There is no locking, so concurrent callers may each
        /// probe it.
        /// </summary>
        private static int _catAdmin2State = -1; // -1 unknown, 0 unavailable, 1 available

        #endregion

        #region Public types

        public sealed class WinTrustResult {
            public string FilePath { get; set; }
            public int HResult { get; set; }
            public bool IsTrusted { get; set; }
            public string Message { get; set; }
            public bool EmbeddedSigned { get; set; }
            public bool CatalogSigned { get; set; }
            public X509Certificate2 SignerCertificate { get; set; }
            public X509Certificate2 TimestampCertificate { get; set; }
            public string CatalogPath { get; set; }
        }

        #endregion

        #region Verify

        /// <summary>
        /// Verify the authenticode signature of a file.
        ///
        /// 1. Tries embedded signature verification via WINTRUST_DATA with
        ///    WTD_UI_NONE, WTD_REVOKE_WHOLECHAIN when network access is allowed
        ///    (WTD_REVOKE_NONE otherwise), and WINTRUST_ACTION_GENERIC_VERIFY_V2.
        ///    If TRUST_E_NOSIGNATURE is returned (file carries no embedded
        ///    signature), falls through to catalog verification.
        /// 2. Catalog-mode fallback computes the file's hash,
        ///    looks up a matching .cat file in the system catalog stores,
        ///    and runs WinVerifyTrust with WINTRUST_CATALOG_INFO.
        /// </summary>
        /// <param name="filePath">Path to the file to verify.</param>
        /// <param name="allowNetwork"> - Allow WinVerifyTrust to perform network
        /// URL retrieval. Default false (cache only).</param>
        public static WinTrustResult Verify(string filePath, bool allowNetwork = false) {
            // Whitespace-only paths are rejected too, with ArgumentNullException.
            if (string.IsNullOrWhiteSpace(filePath)) {
                throw new ArgumentNullException(nameof(filePath));
            }

            // 1. Embedded signature (file mode)
            WinTrustResult embeddedResult = VerifyFileMode(filePath, allowNetwork);
            // S_OK from file mode is final; the catalog path is not consulted.
            if (embeddedResult.HResult == S_OK) {
                embeddedResult.IsTrusted = true;
                embeddedResult.EmbeddedSigned = true;
                embeddedResult.CatalogSigned = false;
                return embeddedResult;
            }

            // Reached for every non-S_OK result, including the TRUST_E_NOSIGNATURE case that
            // continues to catalog mode.
            ServiceTechIDAgent.Log($"file verify for {filePath} - {Consts.ToHex(embeddedResult.HResult)}", BasicLogger.LogLevels.Info);

            // 2. Catalog signature (no embedded signature)
            if (embeddedResult.HResult != TRUST_E_NOSIGNATURE) {
                // Embedded signature present but invalid - propagate the
                // failure rather than fall through to catalog mode.
                embeddedResult.IsTrusted = false;
                // Any HRESULT other than TRUST_E_NOSIGNATURE ends here (untrusted root, revoked,
                // bad digest, revocation offline). A file whose embedded signature fails is never
                // checked against a catalog.
                embeddedResult.EmbeddedSigned = false;
                embeddedResult.CatalogSigned = false;
                return embeddedResult;
            }

            WinTrustResult catResult = VerifyCatalogMode(filePath, allowNetwork);
            ServiceTechIDAgent.Log($"catalog verify for {filePath} - {Consts.ToHex(catResult.HResult)}", BasicLogger.LogLevels.Info);
            // Catalog mode reports trust only on S_OK. The caller can tell the two paths apart
            // through EmbeddedSigned / CatalogSigned.
            catResult.IsTrusted = catResult.HResult == S_OK;
            catResult.EmbeddedSigned = false;
            catResult.CatalogSigned = catResult.HResult == S_OK;
            return catResult;
        }

        /// <summary>
        /// Extract the signer's display name from an X509Certificate2 cert.
        /// Returns the simple name first, falling back to the cert's Subject.
        /// </summary>
        public static string GetSignerDisplayName(X509Certificate2 cert) {
            if (cert == null) {
                return null;
            }
            string name = cert.GetNameInfo(X509NameType.SimpleName, forIssuer: false);
            return !string.IsNullOrWhiteSpace(name) ? name : cert.Subject;
        }

        /// <summary>
        /// Embedded-signature verification. Catalog handling lives in
        /// VerifyCatalogMode and is invoked explicitly by Verify().
        /// </summary>
        private static WinTrustResult VerifyFileMode(string filePath, bool allowNetwork) {
            WinTrustResult res = new WinTrustResult {
                FilePath = filePath,
                EmbeddedSigned = false,
                CatalogSigned = false
            };

            IntPtr pFilePath = IntPtr.Zero;
            IntPtr pFileInfo = IntPtr.Zero;
            IntPtr pData = IntPtr.Zero;
            bool stateOpen = false;

            Guid actionId = WINTRUST_ACTION_GENERIC_VERIFY_V2;

            try {
                pFilePath = Marshal.StringToCoTaskMemUni(filePath);

                var fileInfo = new WINTRUST_FILE_INFO {
                    cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)),
                    pcwszFilePath = pFilePath,
                    hFile = IntPtr.Zero,
                    pgKnownSubject = IntPtr.Zero
                };

                pFileInfo = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)));
                Marshal.StructureToPtr(fileInfo, pFileInfo, false);

                // dwUIChoice = WTD_UI_NONE: never prompt the user (we're a
                // service / agent). fdwRevocationChecks: with allowNetwork,
                // WTD_REVOKE_WHOLECHAIN checks CRL / OCSP for the whole
                // chain; without it, WTD_REVOKE_NONE skips those checks and
                // URL retrieval is limited to the cache.
                // WTD_STATEACTION_VERIFY: open a state handle so we can
                // read WTHelperProvDataFromStateData afterwards - this
                // gives us the signer and timestamp certificates.
                var data = new WINTRUST_DATA {
                    // Advertise the legacy layout without pSignatureSettings.
                    cbStruct = WINTRUST_DATA_LEGACY_SIZE,
                    pPolicyCallbackData = IntPtr.Zero,
                    pSIPClientData = IntPtr.Zero,
                    dwUIChoice = WTD_UI_NONE,
                    fdwRevocationChecks = allowNetwork ? WTD_REVOKE_WHOLECHAIN : WTD_REVOKE_NONE,
                    dwUnionChoice = WTD_CHOICE_FILE,
                    pInfoStruct = pFileInfo,
                    dwStateAction = WTD_STATEACTION_VERIFY,
                    hWVTStateData = IntPtr.Zero,
                    pwszURLReference = IntPtr.Zero,
                    dwProvFlags = WTD_LIFETIME_SIGNING_FLAG | (allowNetwork ? 0 : WTD_CACHE_ONLY_URL_RETRIEVAL),
                    dwUIContext = 0
                };

                pData = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(WINTRUST_DATA)));
                Marshal.StructureToPtr(data, pData, false);

                // Set before the call so the finally block always issues WTD_STATEACTION_CLOSE.
                // The VERIFY call can leave a state handle allocated even when it returns an
                // error.
                stateOpen = true;
                int hr = WinVerifyTrust(IntPtr.Zero, ref actionId, pData);
                res.HResult = hr;
                res.Message = HrToMessage(hr);

                // Pull the certs out of the state data if available.
                // Best-effort - never throws.
                data = (WINTRUST_DATA)Marshal.PtrToStructure(pData, typeof(WINTRUST_DATA));
                if (data.hWVTStateData != IntPtr.Zero) {
                    ExtractCerts(data.hWVTStateData, out X509Certificate2 sig, out X509Certificate2 ts);
                    res.SignerCertificate = sig;
                    res.TimestampCertificate = ts;
                }

                return res;
            } finally {
                // Close the state before freeing pData and pFileInfo, because the close call reads
                // both blocks.
                if (stateOpen) {
                    CloseWinTrustState(ref actionId, pData);
                }
                if (pData != IntPtr.Zero) {
                    Marshal.FreeCoTaskMem(pData);
                }
                if (pFileInfo != IntPtr.Zero) {
                    Marshal.FreeCoTaskMem(pFileInfo);
                }
                if (pFilePath != IntPtr.Zero) {
                    Marshal.FreeCoTaskMem(pFilePath);
                }
            }
        }

        /// <summary>
        /// Catalog-based verification - used when the file has no
        /// embedded signature.
        ///
        /// 1. Acquire a catalog admin context (SHA256 when available)
        /// 2. Compute the file hash
        /// 3. CryptCATAdminEnumCatalogFromHash (find a catalog containing
        ///    the hash)
        /// 4. For the matching .cat, build WINTRUST_CATALOG_INFO and
        ///    call WinVerifyTrust with WTD_CHOICE_CATALOG
        /// 5. CryptCATAdminReleaseCatalogContext + release admin context
        /// </summary>
        private static WinTrustResult VerifyCatalogMode(string filePath, bool allowNetwork) {
            WinTrustResult res = new WinTrustResult {
                FilePath = filePath,
                EmbeddedSigned = false,
                CatalogSigned = false
            };

            // Sharing read/write/delete lets files that are in use or locked for writing still be
            // opened for hashing. The handle stays open until both hashing and verification
            // finish.
            using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) {
                SafeFileHandle fileHandle = fs.SafeFileHandle;

                // 1. Acquire catalog admin context (SHA256-aware context
                // where available, otherwise the legacy SHA1 context)
                if (!AcquireCatAdmin(out IntPtr hCatAdmin, out bool sha256Context, out bool win8OrLater)) {
                    res.HResult = Marshal.GetHRForLastWin32Error();
                    res.Message = HrToMessage(res.HResult);
                    return res;
                }

                try {
                    // 2. Compute file hash
                    uint cbHash = 0;
                    // Size probe: a null buffer asks only for the hash length, so the return value
                    // is ignored. SHA256 gives 32 bytes and the legacy SHA1 context gives 20. Zero
                    // means the file could not be hashed, which is reported as "no signature".
                    CalcFileHash(hCatAdmin, sha256Context, fileHandle.DangerousGetHandle(), ref cbHash, null);
                    if (cbHash == 0) {
                        res.HResult = TRUST_E_NOSIGNATURE;
                        res.Message = HrToMessage(res.HResult);
                        return res;
                    }

                    byte[] hash = new byte[cbHash];
                    // Rewind so the second hash pass over the shared handle starts from the
                    // beginning of the file, as the first pass did.
                    fs.Position = 0;

                    if (!CalcFileHash(hCatAdmin, sha256Context, fileHandle.DangerousGetHandle(), ref cbHash, hash)) {
                        res.HResult = Marshal.GetHRForLastWin32Error();
                        res.Message = HrToMessage(res.HResult);
                        return res;
                    }

                    // 3. Find a catalog containing the hash
                    IntPtr hCatInfo = CryptCATAdminEnumCatalogFromHash(
                        hCatAdmin, hash, cbHash, 0, IntPtr.Zero);

                    // Only the first matching catalog is taken (phPrevCatInfo is IntPtr.Zero and
                    // there is no further enumeration). No match is reported as
                    // TRUST_E_NOSIGNATURE, the same as an unsigned file.
                    if (hCatInfo == IntPtr.Zero) {
                        res.HResult = TRUST_E_NOSIGNATURE;
                        res.Message = HrToMessage(res.HResult);
                        return res;
                    }

                    try {
                        // 4. Pull catalog file path (optional but useful)
                        var catInfo = new CATALOG_INFO {
                            cbStruct = (uint)Marshal.SizeOf(typeof(CATALOG_INFO))
                        };
                        // If this fails, CatalogPath stays null and WINTRUST_CATALOG_INFO gets a
                        // null catalog path.
                        if (CryptCATCatalogInfoFromContext(hCatInfo, ref catInfo, 0)) {
                            res.CatalogPath = catInfo.wszCatalogFile;
                        }

                        // Rewind again, because the same handle is passed to WinVerifyTrust as
                        // hMemberFile.
                        fs.Position = 0;
                        VerifyUsingCatalogInfo(filePath, hCatAdmin, win8OrLater, hash, cbHash, allowNetwork,
                            res, fileHandle.DangerousGetHandle());

                        return res;
                    } finally {
                        // The catalog context is released before the admin context that owns it;
                        // the nesting of the finally blocks enforces that order.
                        CryptCATAdminReleaseCatalogContext(hCatAdmin, hCatInfo, 0);
                    }
                } finally {
                    CryptCATAdminReleaseContext(hCatAdmin, 0);
                }
            }
        }

        /// <summary>
        /// Run WinVerifyTrust with WTD_CHOICE_CATALOG so the catalog
        /// built for the file's hash is verified.
        /// </summary>
        private static void VerifyUsingCatalogInfo(string filePath, IntPtr hCatAdmin,
                bool win8OrLater, byte[] hash, uint hashSize, bool allowNetwork, WinTrustResult res,
                IntPtr hMemberFile) {
            IntPtr pTag = IntPtr.Zero;
            IntPtr pFilePath = IntPtr.Zero;
            IntPtr pCatPath = IntPtr.Zero;
            IntPtr pCatInfo = IntPtr.Zero;
            IntPtr pData = IntPtr.Zero;
            IntPtr pHash = IntPtr.Zero;
            bool stateOpen = false;

            Guid actionId = WINTRUST_ACTION_GENERIC_VERIFY_V2;

            try {
                // The member tag is the hash as upper-case hex, two chars per byte. A 32-byte
                // SHA256 hash becomes a 64-char tag.
                pTag = Marshal.StringToCoTaskMemUni(BytesToUpperHex(hash, (int)hashSize));
                pFilePath = Marshal.StringToCoTaskMemUni(filePath);

                if (!string.IsNullOrEmpty(res.CatalogPath)) {
                    pCatPath = Marshal.StringToCoTaskMemUni(res.CatalogPath);
                }

                // Keep the raw hash alive until WinVerifyTrust returns.
                // WINTRUST_CATALOG_INFO only borrows pointers, but native
                // code dereferences them during the verification call.
                pHash = Marshal.AllocCoTaskMem((int)hashSize);
                Marshal.Copy(hash, 0, pHash, (int)hashSize);

                var catInfo = new WINTRUST_CATALOG_INFO {
                    cbStruct = win8OrLater
                        ? (uint)Marshal.SizeOf(typeof(WINTRUST_CATALOG_INFO))
                        : WINTRUST_CATALOG_INFO_LEGACY_SIZE,
                    dwCatalogVersion = 0,
                    pcwszCatalogFilePath = pCatPath,
                    pcwszMemberTag = pTag,
                    pcwszMemberFilePath = pFilePath,
                    hMemberFile = hMemberFile,
                    pbCalculatedFileHash = pHash,
                    cbCalculatedFileHash = hashSize,
                    pcCatalogContext = IntPtr.Zero,
                    hCatAdmin = win8OrLater ? hCatAdmin : IntPtr.Zero,
                };

                pCatInfo = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(WINTRUST_CATALOG_INFO)));
                Marshal.StructureToPtr(catInfo, pCatInfo, false);

                var data = new WINTRUST_DATA {
                    // Same legacy layout as VerifyFileMode().
                    cbStruct = WINTRUST_DATA_LEGACY_SIZE,
                    pPolicyCallbackData = IntPtr.Zero,
                    pSIPClientData = IntPtr.Zero,
                    dwUIChoice = WTD_UI_NONE,
                    fdwRevocationChecks = allowNetwork ? WTD_REVOKE_WHOLECHAIN : WTD_REVOKE_NONE,
                    dwUnionChoice = WTD_CHOICE_CATALOG,
                    pInfoStruct = pCatInfo,
                    dwStateAction = WTD_STATEACTION_VERIFY,
                    hWVTStateData = IntPtr.Zero,
                    pwszURLReference = IntPtr.Zero,
                    dwProvFlags = WTD_LIFETIME_SIGNING_FLAG | (allowNetwork ? 0 : WTD_CACHE_ONLY_URL_RETRIEVAL),
                    dwUIContext = 0
                };

                pData = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(WINTRUST_DATA)));
                Marshal.StructureToPtr(data, pData, false);

                // Set before the call for the same reason as in VerifyFileMode: the state must be
                // closed even after a failed verify.
                stateOpen = true;
                int hr = WinVerifyTrust(IntPtr.Zero, ref actionId, pData);
                res.HResult = hr;
                res.Message = HrToMessage(hr);

                // Pull certs if state data is available
                data = (WINTRUST_DATA)Marshal.PtrToStructure(pData, typeof(WINTRUST_DATA));
                if (data.hWVTStateData != IntPtr.Zero) {
                    ExtractCerts(data.hWVTStateData, out X509Certificate2 sig, out X509Certificate2 ts);
                    res.SignerCertificate = sig;
                    res.TimestampCertificate = ts;
                }
            } finally {
                // Close the state first; the close call still reads pData and the catalog info
                // block it points to.
                if (stateOpen) {
                    CloseWinTrustState(ref actionId, pData);
                }
                if (pData != IntPtr.Zero) {
                    Marshal.FreeCoTaskMem(pData);
                }
                if (pCatInfo != IntPtr.Zero) {
                    Marshal.FreeCoTaskMem(pCatInfo);
                }
                if (pHash != IntPtr.Zero) {
                    Marshal.FreeCoTaskMem(pHash);
                }
                if (pCatPath != IntPtr.Zero) {
                    Marshal.FreeCoTaskMem(pCatPath);
                }
                if (pTag != IntPtr.Zero) {
                    Marshal.FreeCoTaskMem(pTag);
                }
                if (pFilePath != IntPtr.Zero) {
                    Marshal.FreeCoTaskMem(pFilePath);
                }
            }
        }

        /// <summary>
        /// Walk WTHelperProvDataFromStateData -> WTHelperGetProvSignerFromChain
        /// -> WTHelperGetProvCertFromChain to extract the file signer's
        /// X509Certificate2 and the timestamp certificate.
        /// </summary>
        private static void ExtractCerts(IntPtr hWvtStateData,
                out X509Certificate2 signer, out X509Certificate2 timestamper) {
            signer = null;
            timestamper = null;

            // A null provider data pointer leaves both certificates null; this is not an error.
            IntPtr hProvData = WTHelperProvDataFromStateData(hWvtStateData);
            if (hProvData == IntPtr.Zero) {
                return;
            }

            // First signer
            IntPtr pSigner = WTHelperGetProvSignerFromChain(hProvData, 0, false, 0);
            if (pSigner != IntPtr.Zero) {
                IntPtr pCertInfo = WTHelperGetProvCertFromChain(pSigner, 0);
                if (pCertInfo != IntPtr.Zero) {
                    var certStruct = (CRYPT_PROVIDER_CERT)Marshal.PtrToStructure(pCertInfo, typeof(CRYPT_PROVIDER_CERT));
                    if (certStruct.pCert != IntPtr.Zero) {
                        try {
                            signer = new X509Certificate2(certStruct.pCert);
                        } catch {
                            // Best-effort only; leave the signer unset.
                        }
                    }
                }
            }

            // Timestamper (counter signer of the first signer)
            IntPtr pTimestamper = WTHelperGetProvSignerFromChain(hProvData, 0, true, 0);
            if (pTimestamper != IntPtr.Zero) {
                IntPtr pCertInfo = WTHelperGetProvCertFromChain(pTimestamper, 0);
                if (pCertInfo != IntPtr.Zero) {
                    var certStruct = (CRYPT_PROVIDER_CERT)Marshal.PtrToStructure(pCertInfo, typeof(CRYPT_PROVIDER_CERT));
                    if (certStruct.pCert != IntPtr.Zero) {
                        try {
                            timestamper = new X509Certificate2(certStruct.pCert);
                        } catch {
                            // Best-effort only; leave the timestamper unset.
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reuses the same WINTRUST_DATA block with dwStateAction switched to CLOSE, which frees
        /// the state handle WinVerifyTrust stored there. Exceptions are swallowed so cleanup never
        /// masks the original result.
        /// </summary>
        private static void CloseWinTrustState(ref Guid action, IntPtr pData) {
            try {
                // Nothing was allocated, so there is no state to close.
                if (pData == IntPtr.Zero) return;
                var data = (WINTRUST_DATA)Marshal.PtrToStructure(pData, typeof(WINTRUST_DATA));
                data.dwStateAction = WTD_STATEACTION_CLOSE;
                Marshal.StructureToPtr(data, pData, false);
                WinVerifyTrust(IntPtr.Zero, ref action, pData);
            } catch {
                // Best-effort cleanup only.
            }
        }

        /// <summary>
        /// Maps common trust HRESULTs to fixed text. Anything else goes through the system message
        /// table, with the hex code appended.
        /// </summary>
        private static string HrToMessage(int hr) {
            if (hr == S_OK) return "Trusted (S_OK)";
            if (hr == TRUST_E_NOSIGNATURE) return "No signature present (no embedded signature and no catalog match).";
            if (hr == unchecked((int)0x800B0109)) return "Untrusted root."; // CERT_E_UNTRUSTEDROOT
            if (hr == unchecked((int)0x80096010)) return "Bad signature / hash mismatch."; // TRUST_E_BAD_DIGEST
            if (hr == unchecked((int)0x800B010E)) return "Certificate revoked."; // CERT_E_REVOKED
            if (hr == unchecked((int)0x80092013)) return "Revocation server offline / unavailable."; // CRYPT_E_REVOCATION_OFFLINE
            // Win32Exception accepts the HRESULT as a native error code. If formatting throws, a
            // generic message with the hex code is used instead.
            try { return new Win32Exception(hr).Message + " (0x" + hr.ToString("X8") + ")"; }
            catch { return "WinVerifyTrust failed (0x" + hr.ToString("X8") + ")"; }
        }

        // upper-case hex without separators - the catalog member tag format.
        private static string BytesToUpperHex(byte[] bytes, int count) {
            // Each byte yields two chars, high nibble first. For example, 0x3C gives "3C" and 0x0A
            // gives "0A".
            char[] hex = new char[count * 2];
            for (int i = 0; i < count; i++) {
                int v = (bytes[i] >> 4) & 0xF;
                hex[i * 2] = (char)(v < 10 ? '0' + v : 'A' + (v - 10));
                v = bytes[i] & 0xF;
                hex[i * 2 + 1] = (char)(v < 10 ? '0' + v : 'A' + (v - 10));
            }
            return new string(hex);
        }

        /// <summary>
        /// Tries the SHA256-capable context first and falls back to the legacy SHA1 context.
        /// sha256Context tells CalcFileHash which hash function matches the returned handle.
        /// </summary>
        private static bool AcquireCatAdmin(out IntPtr hCatAdmin, out bool sha256Context, out bool win8OrLater) {
            hCatAdmin = IntPtr.Zero;
            sha256Context = false;
            win8OrLater = false;

            if (_catAdmin2State != 0) {
                try {
                    bool acquired = CryptCATAdminAcquireContext2(out hCatAdmin, IntPtr.Zero,
                        BCRYPT_SHA256_ALGORITHM, IntPtr.Zero, 0);
                    // Reaching here means the entry point exists, so win8OrLater is true even when
                    // acquiring the SHA256 context fails. In that case the legacy context below is
                    // used with sha256Context left false.
                    _catAdmin2State = 1;
                    win8OrLater = true;
                    if (acquired) {
                        sha256Context = true;
                        return true;
                    }
                    // Reset so a failed attempt does not leave a stray value before the legacy
                    // call.
                    hCatAdmin = IntPtr.Zero;
                } catch (EntryPointNotFoundException) {
                    _catAdmin2State = 0;
                } catch (DllNotFoundException) {
                    _catAdmin2State = 0;
                }
            }

            // The legacy context uses the default SHA1 hashing. Failure is reported to the caller
            // through the return value and the last Win32 error.
            return CryptCATAdminAcquireContext(out hCatAdmin, IntPtr.Zero, 0);
        }

        private static bool CalcFileHash(IntPtr hCatAdmin, bool sha256Context, IntPtr hFile, ref uint cbHash, byte[] pbHash) {
            // The hash function must match the context type, otherwise the hash will not match
            // catalog members of that algorithm.
            if (sha256Context) {
                return CryptCATAdminCalcHashFromFileHandle2(hCatAdmin, hFile, ref cbHash, pbHash, 0);
            }
            return CryptCATAdminCalcHashFromFileHandle(hFile, ref cbHash, pbHash, 0);
        }

        #endregion
    }
}
