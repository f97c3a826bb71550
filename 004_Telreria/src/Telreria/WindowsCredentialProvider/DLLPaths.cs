namespace Telreria.WindowsCredentialProvider
{
    /// <summary>
    /// Full paths of DLLs (assemblies) under registry CLSID entries
    /// </summary>
    /// <remarks>
    /// These control the individual assemblies which run as Dlls in Windows.
    /// A new build should require a new set of Dlls and these paths updated to point
    /// to the latest set.
    /// </remarks>
    public static class DLLPaths
    {
        /// <summary>
        /// Each path is rooted at Consts.AssemblyPath, so moving the install directory changes
        /// every entry.
        /// </summary>
        public static readonly string Filter = Consts.AssemblyPath + @"\TechIDFilter.Windows.dll";
        public static readonly string Elevate = Consts.AssemblyPath + @"\DorriRia.Windows.dll";
        public static readonly string Login = Consts.AssemblyPath + @"\TechIDLogin.Windows.dll";
        public static readonly string Manual = Consts.AssemblyPath + @"\TechIDManual.Windows.dll";
    }
}
