namespace Telreria.WindowsCredentialProvider
{
    /// <summary>
    /// COM class ids of the credential providers
    /// </summary>
    public static class ClassIDs
    {
        /// <summary>COM GUID for the filter credential provider</summary>
        public const string Filter = "{df9eb5ba-c8f9-4fbb-a553-66fb09f4bc4e}";
        /// <summary>COM GUID for the elevate credential provider</summary>
        public const string Elevate = "{df9eb5ba-c8f9-4fbb-a553-66fb09f4bc4d}";
        /// <summary>COM GUID for the manual credential provider</summary>
        public const string Manual = "{df9eb5ba-c8f9-4fbb-a553-66fb09f4bc4b}";
        /// <summary>COM GUID for the logon credential provider</summary>
        public const string Login = "{df9eb5ba-c8f9-4fbb-a553-66fb09f4bc4c}";
        /// <summary>COM GUID for the oldmanual credential provider</summary>
        public const string OldManual = "{df9eb5ba-c8f9-4fbb-a553-66fb09f4bc4a}";


    }
}
