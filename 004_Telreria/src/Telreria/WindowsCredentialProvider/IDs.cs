namespace Telreria.WindowsCredentialProvider
{
    /// <summary>
    /// CLSIDs, ProgIDs, and names.  An assembly must have these unique codes.
    /// </summary>
    public static class IDs
    {
        //------------------------------
        // Filter test Provider
        //------------------------------
        public const string Filter = "df9eb5ba-c8f9-4fbb-a553-66fb09f4bc4e";
        public const string FilterProg = "TechIDFilter.Windows";

        //---------------------------
        // Elevate replacement for current TechIDv2.exe
        //---------------------------
        public const string Elevate = "df9eb5ba-c8f9-4fbb-a553-66fb09f4bc4d";
        public const string ElevateTile = "92f6b095-1310-43bd-85de-b5cd461098af";
        public const string ElevateProg = "DorriRia.Windows";

        //---------------------------
        // Login initial common login
        //---------------------------
        public const string Login = "df9eb5ba-c8f9-4fbb-a553-66fb09f4bc4c";
        public const string LoginTile = "92f6b095-1310-43bd-85de-b5cd461098ae";
        public const string LoginProg = "TechIDLogin.Windows";

        //---------------------------
        // Manual 
        //---------------------------
        public const string Manual = "df9eb5ba-c8f9-4fbb-a553-66fb09f4bc4b";
        public const string ManualTile = "92f6b095-1310-43bd-85de-b5cd461098ad";
        public const string ManualProg = "TechIDManual.Windows";

        //---------------------------
        // Old Manual
        //---------------------------
        public const string OldManual = "df9eb5ba-c8f9-4fbb-a553-66fb09f4bc4a";
        public const string OldManualTile = "92f6b095-1310-43bd-85de-b5cd461098ac";
        /// <summary>
        /// This ProgID differs in pattern from the others and matches Names.OldManual.
        /// </summary>
        public const string OldManualProg = "ZenleZo.WCP";
    }

    /// <summary>
    /// Common handling of magic numbers using a statis class.
    /// Integers are interpreted, but usefull for debugging.
    /// </summary>
    public static class HResultValues
    {
        /// <summary>
        /// The unchecked casts keep the standard HRESULT bit patterns as negative ints, as COM
        /// expects.
        /// </summary>
        public const int S_OK = 0,
        S_FALSE = 1,
        E_NOTIMPL = unchecked((int)0x80004001),
        E_FAIL = unchecked((int)0x80004005),
        E_INVALIDARG = unchecked((int)0x80070057),
        E_UNEXPECTED = unchecked((int)0x8000FFFF);
    }

    /// <summary>
    /// Common definition of assembly names as found in the registry and in Find/Download dialog
    /// </summary>
    public static class Names
    {
        public const string Filter = "TechIDFilter.Windows";
        public const string Elevate = "DorriRia.Windows";
        public const string Manual = "TechIDManual.Windows";
        public const string Login = "TechIDLogin.Windows";
        public const string OldManual = "ZenleZo.WCP";
    }
}
