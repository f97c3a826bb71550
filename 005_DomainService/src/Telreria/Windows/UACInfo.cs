using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Telreria.WindowsCredentialProvider;

namespace Telreria.Windows
{
    /// <summary>
    /// Registers the credential provider DLLs (Assemblies.Elevate, Filter, Login, Manual) as Windows
    /// loads them: the COM class of the .NET type (HKCR\CLSID\{ClassIDs.X} with its InprocServer32)
    /// and the provider or filter key (RegistryKeys.X).
    /// </summary>
    public static class UACInfo
    {
        const string ClassesRoot = @"SOFTWARE\Classes\";

        static bool Lookup(string name, out string dllPath, out string classId, out string progId, out string providerKey)
        {
            dllPath = classId = progId = providerKey = null;
            switch (name)
            {
                case Assemblies.Elevate: dllPath = DLLPaths.Elevate; classId = ClassIDs.Elevate; progId = Names.Elevate; providerKey = RegistryKeys.Elevate; break;
                case Assemblies.Filter: dllPath = DLLPaths.Filter; classId = ClassIDs.Filter; progId = Names.Filter; providerKey = RegistryKeys.Filter; break;
                case Assemblies.Login: dllPath = DLLPaths.Login; classId = ClassIDs.Login; progId = Names.Login; providerKey = RegistryKeys.Login; break;
                case Assemblies.Manual: dllPath = DLLPaths.Manual; classId = ClassIDs.Manual; progId = Names.Manual; providerKey = RegistryKeys.Manual; break;
                default: return false;
            }
            return true;
        }

        /// <summary>
        /// Writes (register) or removes the registration of one provider. False when the DLL is
        /// missing, its COM class is not found, or a registry write fails.
        /// </summary>
        public static bool RegisterWCP(bool register, string name)
        {
            if (!Lookup(name, out string dllPath, out string classId, out string progId, out string providerKey)) return false;
            if (!File.Exists(dllPath)) return false;
            try
            {
                if (!register)
                {
                    Registry.LocalMachine.DeleteSubKeyTree(providerKey, false);
                    Registry.LocalMachine.DeleteSubKeyTree(ClassesRoot + @"CLSID\" + classId, false);
                    Registry.LocalMachine.DeleteSubKeyTree(ClassesRoot + progId, false);
                    return true;
                }

                Assembly assembly = Assembly.LoadFrom(dllPath);
                Type type = assembly.GetTypes().FirstOrDefault(t =>
                    string.Equals("{" + t.GetCustomAttribute<GuidAttribute>()?.Value + "}", classId, StringComparison.OrdinalIgnoreCase));
                if (type == null) return false;

                using (RegistryKey clsid = Registry.LocalMachine.CreateSubKey(ClassesRoot + @"CLSID\" + classId))
                {
                    clsid.SetValue("", type.FullName);
                    using (RegistryKey prog = clsid.CreateSubKey("ProgId")) prog.SetValue("", progId);
                    using (RegistryKey inproc = clsid.CreateSubKey("InprocServer32"))
                    {
                        inproc.SetValue("", "mscoree.dll");
                        inproc.SetValue("ThreadingModel", "Apartment");
                        inproc.SetValue("Class", type.FullName);
                        inproc.SetValue("Assembly", assembly.FullName);
                        inproc.SetValue("RuntimeVersion", assembly.ImageRuntimeVersion);
                        inproc.SetValue("CodeBase", new Uri(Path.GetFullPath(dllPath)).AbsoluteUri);
                    }
                }
                using (RegistryKey prog = Registry.LocalMachine.CreateSubKey(ClassesRoot + progId))
                using (RegistryKey progClsid = prog.CreateSubKey("CLSID"))
                {
                    prog.SetValue("", type.FullName);
                    progClsid.SetValue("", classId);
                }
                using (RegistryKey provider = Registry.LocalMachine.CreateSubKey(providerKey))
                    provider.SetValue("", progId);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>True when the provider or filter key of that name is present.</summary>
        public static bool IsRegisteredWCPClass(string name)
        {
            if (!Lookup(name, out _, out _, out _, out string providerKey)) return false;
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(providerKey, false))
                return key != null;
        }
    }
}
