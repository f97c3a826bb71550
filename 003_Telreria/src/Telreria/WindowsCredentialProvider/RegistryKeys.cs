namespace Telreria.WindowsCredentialProvider
{
    /// <summary>
    /// string path values for important registry keys used in the configuration process
    /// </summary>
    public static class RegistryKeys
    {
        /// <summary>
        /// Used for UAC policy values.
        /// </summary>
        public const string UACBehaviorRoot = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System";
        /// <summary>
        /// Credential providers are registered under this key by their class id.
        /// </summary>
        public static readonly string CredentialProviderRoot = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\Credential Providers";
        /// <summary>
        /// Filters sit under a separate key from providers.
        /// </summary>
        public static readonly string CredentialProviderFilterRoot = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\Credential Provider Filters";



        // Full path of registry keys to look up when
        //  checking for important stuff, rather than
        //  hard coding them in multiple places!

        /// <summary>
        /// Key for elevate (UAC) credential provider
        /// </summary>
        public static readonly string Elevate = $@"{CredentialProviderRoot}\{{df9eb5ba-c8f9-4fbb-a553-66fb09f4bc4d}}";

        /// <summary>
        /// Key for filter credential provider
        /// </summary>
        public static readonly string Filter = $@"{CredentialProviderFilterRoot}\{{df9eb5ba-c8f9-4fbb-a553-66fb09f4bc4e}}";

        /// <summary>
        /// Key for login credential provider
        /// </summary>
        public static readonly string Login = $@"{CredentialProviderRoot}\{{df9eb5ba-c8f9-4fbb-a553-66fb09f4bc4c}}";

        /// <summary>
        /// Key for manual credential provider
        /// </summary>
        public static readonly string Manual = $@"{CredentialProviderRoot}\{{df9eb5ba-c8f9-4fbb-a553-66fb09f4bc4b}}";


        /// <summary>Key to legacy oldmanual component (ZenleZo.WCP)</summary>
        public static readonly string OldManual = $@"{CredentialProviderRoot}\{{df9eb5ba-c8f9-4fbb-a553-66fb09f4bc4a}}";
    }
}
