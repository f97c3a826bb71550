namespace Telreria.WindowsCredentialProvider
{
    /// <summary>
    /// Each path is Consts.AssemblyPath plus a file name that matches the prog id in IDs and Names,
    /// for example Consts.AssemblyPath + "\TechIDLogin.Windows.dll".
    /// </summary>
    public static class DLLPaths
    {
        /// <summary>
        /// Full path of filter credential provider dll
        /// </summary>
        public static readonly string Filter = Consts.AssemblyPath + @"\TechIDFilter.Windows.dll";

        /// <summary>
        /// Full path of elevated credential provider dll
        /// </summary>
        public static readonly string Elevate = Consts.AssemblyPath + @"\DorriRia.Windows.dll";

        /// <summary>
        /// Full path of login credential provider dll
        /// </summary>
        public static readonly string Login = Consts.AssemblyPath + @"\TechIDLogin.Windows.dll";

        /// <summary>
        /// Full path of manual credential provider dll
        /// </summary>
        public static readonly string Manual = Consts.AssemblyPath + @"\TechIDManual.Windows.dll";

    }

    /// <summary>
    /// data for a single logon attempt
    /// status reports success or a textual reason for failure
    /// </summary>
    public class LoginCredentials
    {
        public string Status = "";
        public string UserName = "";
        public string Password = "";
        public string AccountType = "";

        public LoginCredentials() { }
    }
}
