namespace Telreria.WindowsCredentialProvider;

/// <summary>
/// List of assemblies implementing a credential provider.
/// </summary>
public static class Assemblies {
    /** CredUi Logon Credential Provider assembly */
    public const string Elevate = "elevate";

    /** CredUi Logon Filter assembly */
    public const string Filter = "filter";

    /** Default Logon Credential Provider assembly */
    public const string Login = "login";

    /** Whitelist Logon Credential Provider assembly */
    public const string Manual = "manual";

    /** Legacy and depricated Whitelist Manager assembly */
    public const string OldManual = "oldmanual";
}

/// <summary>
/// List of CLIDs labeling native library implementing a credential provider.
/// </summary>
public static class ClassIDs {
    /** CredUi Logon Filter class assembly */
    public const string Filter = "{df9eb5ba-c8f9-4fbb-a553-66fb09f4bc4e}";

    /** CredUi Logon Credential Provider class assembly */
    public const string Elevate = "{df9eb5ba-c8f9-4fbb-a553-66fb09f4bc4d}";

    /** Whitelist Logon Credential Provider class assembly */
    public const string Manual = "{df9eb5ba-c8f9-4fbb-a553-66fb09f4bc4b}";

    /** Default Logon Credential Provider class assembly */
    public const string Login = "{df9eb5ba-c8f9-4fbb-a553-66fb09f4bc4c}";

    /** Legacy and depricated Whitelist Manager class assembly */
    public const string OldManual = "{df9eb5ba-c8f9-4fbb-a553-66fb09f4bc4a}";
}

/// <summary>
/// List of HRESULT return values.
/// References of general value: 
/// - https://learn.microsoft.com/en-us/dotnet/api/system.unmanagedtype?redirectedfrom=MSDN&view=netframework-4.8
/// - https://learn.microsoft.com/en-us/cpp/atl-mfc-shared/hresult-typedefs?view=msvc-170
/// </summary>
public static class HResultValues {
    /** HResult Success return value */
    public const int S_OK = 0x00000000;

    /** HResult Success return value - unruly equality */
    public const int S_FALSE = 0x00000001;

    /** HResult Error return value - lack of implementation (for partial interface implementation) */
    public const int E_NOTIMPL = unchecked((int)0x80004001);

    /** HResult Error return value - failure */
    public const int E_FAIL = unchecked((int)0x80004005);

    /** HResult Error return value - invalid argument */
    public const int E_INVALIDARG = unchecked((int)0x80070057);

    /** HResult Error return value - catastrophic failure */
    public const int E_UNEXPECTED = unchecked((int)0x8000FFFF);
}

/// <summary>
/// List of IDs labeling a credential provider and its tile.
/// </summary>
public static class IDs {
    /** Filter ID (GUID) */
    public const string Filter = "df9eb5ba-c8f9-4fbb-a553-66fb09f4bc4e";

    /** Filter Program ID (ProgID) */
    public const string FilterProg = Names.Filter;

    /** Elevation Credential Provider ID (GUID) */
    public const string Elevate = "df9eb5ba-c8f9-4fbb-a553-66fb09f4bc4d";

    /** Elevation Credential Provider Tile ID (GUID) */
    public const string ElevateTile = "92f6b095-1310-43bd-85de-b5cd461098af";

    /** Elevation Credential Provider Program ID (ProgrID) */
    public const string ElevateProg = Names.Elevate;

    /** Login Credential Provider ID (GUID) */
    public const string Login = "df9eb5ba-c8f9-4fbb-a553-66fb09f4bc4c";

    /** Login Credential Provider Tile ID (GUID) */
    public const string LoginTile = "92f6b095-1310-43bd-85de-b5cd461098ae";

    /** Login Credential Provider Program ID (ProgID) */
    public const string LoginProg = Names.Login;

    /** Manual Credential Provider ID (GUID) */
    public const string Manual = "df9eb5ba-c8f9-4fbb-a553-66fb09f4bc4b";

    /** Manual Credential Provider Tile ID (GUID) */
    public const string ManualTile = "92f6b095-1310-43bd-85de-b5cd461098ad";

    /** Manual Credential Provider Program ID (ProgID) */
    public const string ManualProg = Names.Manual;

    /** Old Manual Credential Provider ID (GUID) */
    public const string OldManual = "df9eb5ba-c8f9-4fbb-a553-66fb09f4bc4a";

    /** Old Manual Credential Provider Tile ID (GUID) */
    public const string OldManualTile = "92f6b095-1310-43bd-85de-b5cd461098ac";

    /** Old Manual Credential Provider Program ID (ProgID) */
    public const string OldManualProg = Names.OldManual;
}

/// <summary>
/// List of depricated char labels of credential providers
/// </summary>
public static class Names {
    /** Filter depricated char name */
    public const string Filter = "TechIDFilter.Windows";

    /** Elevation Provider depricated char name */
    public const string Elevate = "DorriRia.Windows";

    /** Manual Provider depricated char name */
    public const string Manual = "TechIDManual.Windows";

    /** Login Provider depricated char name */
    public const string Login = "TechIDLogin.Windows";

    /** Old Manual Provider depricated char name */
    public const string OldManual = "ZenleZo.WCP";
}
