namespace Telreria.WindowsCredentialProvider
{
    /// <summary>
    /// Important keys in the registry for CredentialProviders.
    /// </summary>
    public static class RegistryKeys
    {
        /// <summary>
        /// General purpose roots in the registry.
        /// </summary>
        public const string UACBehaviorRoot = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System";
        /// <summary>
        /// These paths are relative to HKLM; the Windows logon UI finds providers and filters by
        /// CLSID subkeys under them.
        /// </summary>
        public static readonly string CredentialProviderRoot = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\Credential Providers";
        public static readonly string CredentialProviderFilterRoot = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\Credential Provider Filters";

        /// <summary>
        /// Assemblies which must be registered by TechID install.
        /// </summary>
        public static readonly string Elevate = $"{CredentialProviderRoot}\\{ClassIDs.Elevate}";             // replacement for TechIDv2.exe
        public static readonly string Filter = $"{CredentialProviderFilterRoot}\\{ClassIDs.Filter}";          // limits number of CredentialProviders visible
        public static readonly string Login = $"{CredentialProviderRoot}\\{ClassIDs.Login}";                  // replacement for TechIDv2
        public static readonly string Manual = $"{CredentialProviderRoot}\\{ClassIDs.Manual}";                // standard Windows credentials through Authority API
        public static readonly string OldManual = $"{CredentialProviderRoot}\\{ClassIDs.OldManual}";               // manual *only* login option
    }
}
