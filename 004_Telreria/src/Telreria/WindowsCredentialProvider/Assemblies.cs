namespace Telreria.WindowsCredentialProvider
{
    /// <summary>
    /// This sets the behavior/appearance of the given provider
    /// </summary>
    public static class Assemblies
    {
        //---------------------------
        // Assembly short names for this project
        //---------------------------
        public const string Elevate = "elevate";
        public const string Filter = "filter";
        public const string Login = "login";
        public const string Manual = "manual";
        public const string OldManual = "oldmanual";
    }
}
