using Telreria;
using Telreria.Windows;
using Telreria.WindowsCredentialProvider;

namespace DomainService
{
    /// <summary>
    /// "credprovider": brings the registered credential providers in line with the stored options
    /// (Login\LoginTile, Login\UserPasswordTile, Elevate\UACElevate).
    /// </summary>
    public class CredProviderManager
    {
        public void CmdLineCredProvider()
        {
            bool login = Consts.IsStringYesOneTrue(LocalDataStore.GetStringValueFullPath(Consts.LocalDataStoreLocation.Login, "LoginTile"));
            bool manual = Consts.IsStringYesOneTrue(LocalDataStore.GetStringValueFullPath(Consts.LocalDataStoreLocation.Login, "UserPasswordTile"));
            bool elevate = Consts.IsStringYesOneTrue(LocalDataStore.GetStringValueFullPath(Consts.LocalDataStoreLocation.Elevate, "UACElevate"));

            Apply(login, Assemblies.Login);
            Apply(manual, Assemblies.Manual);
            Apply(elevate, Assemblies.Elevate);
            Apply(elevate, Assemblies.Filter);
        }

        static void Apply(bool wanted, string name)
        {
            if (wanted == UACInfo.IsRegisteredWCPClass(name)) return;
            bool done = UACInfo.RegisterWCP(wanted, name);
            ServiceTechIDAgent.Log((wanted ? "Register " : "Unregister ") + name + " provider: " + (done ? "done" : "FAILED"),
                done ? BasicLogger.LogLevels.Info : BasicLogger.LogLevels.Error);
        }
    }
}
