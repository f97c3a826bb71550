using Microsoft.Win32;
using Telreria;

namespace DomainService
{
    /// <summary>
    /// The private key of the current store category (LocalDataStore's base category). It is kept
    /// apart from the category's values, so listing or clearing those leaves it alone.
    /// </summary>
    public class DomainKeyHelper
    {
        const string KeyRoot = @"SOFTWARE\TelreriaSoftware\TechIdentityManagerKeys";
        const string ValueName = "DomainPrivateKey";
        readonly string location;

        public DomainKeyHelper()
        {
            string category = LocalDataStore.GetBaseCategory();
            location = KeyRoot + (category != "" ? "\\" + category : "");
        }

        /// <summary>"" when none is set; setting "" clears it.</summary>
        public string DomainPrivateKey
        {
            get
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(location, false))
                    return key?.GetValue(ValueName) as string ?? "";
            }
            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(location, true))
                        key?.DeleteValue(ValueName, false);
                }
                else
                {
                    using (RegistryKey key = Registry.LocalMachine.CreateSubKey(location))
                        key.SetValue(ValueName, value, RegistryValueKind.String);
                }
            }
        }
    }
}
