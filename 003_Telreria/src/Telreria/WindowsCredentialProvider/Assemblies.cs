namespace Telreria.WindowsCredentialProvider 
{
    /// <summary>
    /// short names of the credential provider assemblies
    /// </summary>
    public static class Assemblies
    {
        /// <summary>
        /// Short lowercase keys, one per provider, used in place of the longer ids.
        /// </summary>
        public const string Elevate = @"elevate";
        public const string Filter = @"filter";
        public const string Login = @"login";
        public const string Manual = @"manual";
        public const string OldManual = @"oldmanual";
    }
}
