/*
 * Holds each credential provider's class id as a bare GUID string, its tile id and its prog id.
 * The class ids are the ClassIDs values without braces, and RegistryKeys embeds them in braces.
 * The prog ids match the dll names in DLLPaths, so a change here must be repeated in those places.
 */
namespace Telreria.WindowsCredentialProvider
{
    /// <summary>
    /// class ids, tile ids and prog ids of the credential providers
    /// </summary>
    public static class IDs
    {
        /// <summary>
        /// Filter has a class id and a prog id but no tile id.
        /// </summary>
        public const string Filter = "df9eb5ba-c8f9-4fbb-a553-66fb09f4bc4e";
        public const string FilterProg = "TechIDFilter.Windows";

        public const string Elevate = "df9eb5ba-c8f9-4fbb-a553-66fb09f4bc4d";
        public const string ElevateTile = "92f6b095-1310-43bd-85de-b5cd461098af";
        public const string ElevateProg = "DorriRia.Windows";

        public const string Login = "df9eb5ba-c8f9-4fbb-a553-66fb09f4bc4c";
        public const string LoginTile = "92f6b095-1310-43bd-85de-b5cd461098ae";
        public const string LoginProg = "TechIDLogin.Windows";

        public const string Manual = "df9eb5ba-c8f9-4fbb-a553-66fb09f4bc4b";
        public const string ManualTile = "92f6b095-1310-43bd-85de-b5cd461098ad";
        public const string ManualProg = "TechIDManual.Windows";

        /// <summary>
        /// OldManual values refer to the legacy manual provider
        /// </summary>
        public const string OldManual = "df9eb5ba-c8f9-4fbb-a553-66fb09f4bc4a";
        public const string OldManualTile = "92f6b095-1310-43bd-85de-b5cd461098ac";
        public const string OldManualProg = "ZenleZo.WCP";
    }
	/// <summary>
	/// Repeats the prog ids of IDs under shorter names, so both classes must be changed together.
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
