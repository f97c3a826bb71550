using System;

namespace Telreria.WindowsCredentialProvider
{
    // brand logo
    // https://learn.microsoft.com/en-us/windows/win32/api/credentialprovider/ne-credentialprovider-cpfieldid

    // shared constants
    public static class SPECIAL_GUID
    {
        // Logo
        public static readonly Guid CPFG_CREDENTIAL_PROVIDER_LOGO = new Guid("2D837775-F6CD-464E-A745-482FD0B47493");

        // Label
        public static readonly Guid CPFG_CREDENTIAL_PROVIDER_LABEL = new Guid("286BBFF3-BAD4-438F-B007-79B7267C3D48");

    }
}
