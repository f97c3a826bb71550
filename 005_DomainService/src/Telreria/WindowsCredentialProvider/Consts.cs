/*
 * String and numeric constants for registering the credential provider components: filter,
 * elevate, login, manual and old manual. Each component has a short assembly name, a class ID and
 * a prog name. Login, elevate and both manual components also have a tile ID.
 */
namespace Telreria.WindowsCredentialProvider
{
    public static class Assemblies
    {
        /// <summary>
        /// Short assembly names, one per component.
        /// </summary>
        public const string Elevate = "elevate";
        public const string Filter = "filter";
        public const string Login = "login";
        public const string Manual = "manual";
        public const string OldManual = "oldmanual";
    }

    public static class ClassIDs
    {
        /// <summary>
        /// Braced form of the matching GUIDs in IDs; the two classes must be kept in sync.
        /// </summary>
        public const string Filter = "{df9eb5ba-c8f9-4fbb-a553-66fb09f4bc4e}";
        public const string Elevate = "{df9eb5ba-c8f9-4fbb-a553-66fb09f4bc4d}";
        public const string Manual = "{df9eb5ba-c8f9-4fbb-a553-66fb09f4bc4b}";
        public const string Login = "{df9eb5ba-c8f9-4fbb-a553-66fb09f4bc4c}";
        public const string OldManual = "{df9eb5ba-c8f9-4fbb-a553-66fb09f4bc4a}";
    }

    /// <summary>
    /// Standard COM result codes returned across the credential provider interfaces.
    /// </summary>
    public static class HResultValues
    {
        public const int S_OK = 0;
        public const int S_FALSE = 1;
        /// <summary>
        /// unchecked is required because these hex values exceed int.MaxValue and are stored as
        /// negative ints.
        /// </summary>
        public const int E_NOTIMPL = unchecked((int)0x80004001);
        public const int E_FAIL = unchecked((int)0x80004005);
        public const int E_INVALIDARG = unchecked((int)0x80070057);
        public const int E_UNEXPECTED = unchecked((int)0x8000FFFF);
    }

    public static class IDs
    {
        /// <summary>
        /// Bare GUIDs without braces, each paired with the prog name that identifies the same
        /// component.
        /// </summary>
        public const string Filter = "df9eb5ba-c8f9-4fbb-a553-66fb09f4bc4e";
        public const string FilterProg = "TechIDFilter.Windows";

        public const string Elevate = "df9eb5ba-c8f9-4fbb-a553-66fb09f4bc4d";
        /// <summary>
        /// Tile GUIDs are separate from the class GUIDs; Filter has none.
        /// </summary>
        public const string ElevateTile = "92f6b095-1310-43bd-85de-b5cd461098af";
        public const string ElevateProg = "DorriRia.Windows";

        public const string Login = "df9eb5ba-c8f9-4fbb-a553-66fb09f4bc4c";
        public const string LoginTile = "92f6b095-1310-43bd-85de-b5cd461098ae";
        public const string LoginProg = "TechIDLogin.Windows";

        public const string Manual = "df9eb5ba-c8f9-4fbb-a553-66fb09f4bc4b";
        public const string ManualTile = "92f6b095-1310-43bd-85de-b5cd461098ad";
        public const string ManualProg = "TechIDManual.Windows";

        public const string OldManual = "df9eb5ba-c8f9-4fbb-a553-66fb09f4bc4a";
        public const string OldManualTile = "92f6b095-1310-43bd-85de-b5cd461098ac";
        public const string OldManualProg = "ZenleZo.WCP";
    }

    public static class Names
    {
        /// <summary>
        /// Same strings as the *Prog entries in IDs, so a change in one place must be made in both.
        /// </summary>
        public const string Filter = "TechIDFilter.Windows";
        public const string Elevate = "DorriRia.Windows";
        public const string Manual = "TechIDManual.Windows";
        public const string Login = "TechIDLogin.Windows";
        public const string OldManual = "ZenleZo.WCP";
    }
}
