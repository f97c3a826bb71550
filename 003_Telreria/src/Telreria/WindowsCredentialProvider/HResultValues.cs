namespace Telreria.WindowsCredentialProvider
{
    /// <summary>
    /// HRESULT values used by the credential provider interfaces
    /// </summary>
    public static class HResultValues
    {

        /// <summary>
        /// The operation was successful.
        /// </summary>
        public const int S_OK = 0x00000000; 

        /// <summary>
        /// The operation resulted in a "no operation" result.
        /// </summary>
        public const int S_FALSE = 0x00000001;

        /// <summary>
        /// Not implemented
        /// </summary>
        public const int E_NOTIMPL = unchecked((int)0x80004001);

        /// <summary>
        /// Operation failed.
        /// </summary>
        public const int E_FAIL = unchecked((int)0x80004005);

        /// <summary>
        /// Invalid argument
        /// </summary>
        public const int E_INVALIDARG = unchecked((int)0x80070057);

        /// <summary>
        /// Unexpected Error
        /// </summary>
        public const int E_UNEXPECTED = unchecked((int)0x8000FFFF);
    }
}
