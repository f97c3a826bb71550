using System;

namespace Telreria.WindowsCredentialProvider
{
    /// <summary>
    /// Special GUIDs in registry which determine behavior and appearance of providers.
    /// </summary>
    public static class SPECIAL_GUID
    {
        /// <summary>
        /// These field GUIDs are well-known values from the Credential Provider API and must not be
        /// changed.
        /// </summary>
        public readonly static Guid CPFG_CREDENTIAL_PROVIDER_LOGO = new Guid("2D837775-F6CD-464E-A745-482FD0B47493");
        public readonly static Guid CPFG_CREDENTIAL_PROVIDER_LABEL = new Guid("286BBFF3-BAD4-438F-B007-79B7267C3D48");
    }
}
