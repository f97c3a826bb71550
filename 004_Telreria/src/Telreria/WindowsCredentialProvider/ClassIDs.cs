/*
 * CLSID strings in braces, the form used in registry key names. RegistryKeys appends them to the
 * provider and filter roots, and IDs holds the same values without braces.
 */
namespace Telreria.WindowsCredentialProvider
{
    public static class ClassIDs
    {
        //---------------------------
        // ClassIDs for this project
        //---------------------------
        public const string Filter = "{df9eb5ba-c8f9-4fbb-a553-66fb09f4bc4e}";
        public const string Elevate = "{df9eb5ba-c8f9-4fbb-a553-66fb09f4bc4d}";
        public const string Manual = "{df9eb5ba-c8f9-4fbb-a553-66fb09f4bc4b}";
        public const string Login = "{df9eb5ba-c8f9-4fbb-a553-66fb09f4bc4c}";
        public const string OldManual = "{df9eb5ba-c8f9-4fbb-a553-66fb09f4bc4a}";
    }
}
