// Plays the part of the Windows host (LogonUI / CredUI) in an administrator prompt, for the two
// credential provider DLLs, and no more: it creates their COM classes from the registration the agent
// wrote (or, unregistered, by type), runs the filter over a provider list, then drives the elevate
// tile as a user would: reason, "Request Permission", wait for the answer, GetSerialization.
//
//   mono CredentialHost.exe "install printer driver" [seconds to wait]
extern alias provider;
extern alias filter;

using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;
using P = provider::CredentialProvider.Interop;
using F = filter::CredentialProvider.Interop;

class Host : P.ICredentialProviderEvents, P.ICredentialProviderCredentialEvents
{
    const uint IndexReason = 2, IndexRequest = 4, IndexFeedbackText = 5;
    const uint CREDUIWIN_ENUMERATE_ADMINS = 0x100;
    static readonly Guid PasswordProvider = new Guid("60b78e88-ead8-445c-9cfd-0b87f74ea6cd");
    static readonly Guid DorriRia = new Guid("df9eb5ba-c8f9-4fbb-a553-66fb09f4bc4d");
    static readonly Guid Filter = new Guid("df9eb5ba-c8f9-4fbb-a553-66fb09f4bc4e");

    readonly AutoResetEvent credentialsChanged = new AutoResetEvent(false);

    static int Main(string[] args)
    {
        string reason = args.Length > 0 ? args[0] : "install printer driver";
        int seconds = args.Length > 1 ? int.Parse(args[1]) : 300;
        return new Host().Run(reason, seconds);
    }

    /// <summary>The COM class as mscoree would make it: the registered assembly and class, else by type.</summary>
    static object Create(Guid clsid, string dll)
    {
        using (RegistryKey inproc = Registry.LocalMachine.OpenSubKey($@"SOFTWARE\Classes\CLSID\{{{clsid}}}\InprocServer32"))
        {
            if (inproc != null)
            {
                string codeBase = (string)inproc.GetValue("CodeBase"), className = (string)inproc.GetValue("Class");
                Console.WriteLine($"{{{clsid}}}: {className} from {codeBase} (registered)");
                return Assembly.LoadFrom(new Uri(codeBase).LocalPath).CreateInstance(className);
            }
        }
        Assembly assembly = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, dll));
        Type type = assembly.GetTypes().First(t => t.GetCustomAttribute<GuidAttribute>() is GuidAttribute g && new Guid(g.Value) == clsid);
        Console.WriteLine($"{{{clsid}}}: {type.FullName} from {dll} (not registered: by type)");
        return Activator.CreateInstance(type);
    }

    int Run(string reason, int seconds)
    {
        var filterObject = (F.ICredentialProviderFilter)Create(Filter, "TechIDFilter.Windows.dll");
        Guid[] providers = { PasswordProvider, DorriRia };
        int[] allow = new int[providers.Length];
        filterObject.Filter(F._CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI, CREDUIWIN_ENUMERATE_ADMINS, ref providers[0], ref allow[0], (uint)providers.Length);
        for (int i = 0; i < providers.Length; i++)
            Console.WriteLine($"filter: {providers[i]} {(allow[i] != 0 ? "shown" : "hidden")}");
        if (allow[1] == 0) return 1;

        var credentialProvider = (P.ICredentialProvider)Create(DorriRia, "DorriRia.Windows.dll");
        credentialProvider.SetUsageScenario(P._CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI, 0);
        credentialProvider.Advise(this, 1);
        credentialProvider.GetFieldDescriptorCount(out uint fields);
        credentialProvider.GetCredentialCount(out uint count, out _, out _);
        credentialProvider.GetCredentialAt(0, out P.ICredentialProviderCredential tile);
        tile.Advise(this);
        tile.GetStringValue(1, out string title);
        Console.WriteLine($"tile: \"{title}\" ({fields} fields, {count} credential)");

        tile.SetSelected(out _);
        tile.SetStringValue(IndexReason, reason);
        Console.WriteLine("reason: " + reason + "; Request Permission");
        tile.CommandLinkClicked(IndexRequest);

        // The tile tells the host through the provider when the technician has answered.
        if (!credentialsChanged.WaitOne(TimeSpan.FromSeconds(seconds)))
        {
            Console.WriteLine("no answer within " + seconds + " s");
            return 2;
        }
        tile.GetStringValue(IndexFeedbackText, out string feedback);
        Console.WriteLine("feedback: " + feedback.Trim());
        tile.SetSelected(out int autoLogon);
        tile.GetSerialization(out var response, out var serialization, out string status, out _);
        Console.WriteLine($"GetSerialization: {response} \"{status}\"");
        if (response != P._CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_RETURN_CREDENTIAL_FINISHED)
            return 3;

        // KERB_INTERACTIVE_LOGON as CredPackAuthenticationBuffer packed it: domain, user, password.
        byte[] block = new byte[serialization.cbSerialization];
        Marshal.Copy(serialization.rgbSerialization, block, 0, block.Length);
        string Text(int at) => System.Text.Encoding.Unicode.GetString(block, (int)BitConverter.ToUInt64(block, at + 8), BitConverter.ToUInt16(block, at));
        Console.WriteLine($"approved: serialization for {Text(8)}\\{Text(24)} (password {Text(40).Length} characters, " +
            $"package {serialization.ulAuthenticationPackage}, provider {serialization.clsidCredentialProvider}, auto logon {autoLogon})");
        return 0;
    }

    public int CredentialsChanged(uint upAdviseContext)
    {
        credentialsChanged.Set();
        return 0;
    }

    public int SetFieldString(P.ICredentialProviderCredential pcpc, uint dwFieldID, string psz) => 0;
    public int SetFieldState(P.ICredentialProviderCredential pcpc, uint dwFieldID, P._CREDENTIAL_PROVIDER_FIELD_STATE cpfs) => 0;
    public int SetFieldInteractiveState(P.ICredentialProviderCredential pcpc, uint dwFieldID, P._CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE cpfis) => 0;
    public int SetFieldCheckbox(P.ICredentialProviderCredential pcpc, uint dwFieldID, int bChecked, string pszLabel) => 0;
    public int SetFieldBitmap(P.ICredentialProviderCredential pcpc, uint dwFieldID, IntPtr hbmp) => 0;
    public int SetFieldComboBoxSelectedItem(P.ICredentialProviderCredential pcpc, uint dwFieldID, uint dwSelectedItem) => 0;
    public int DeleteFieldComboBoxItem(P.ICredentialProviderCredential pcpc, uint dwFieldID, uint dwItem) => 0;
    public int AppendFieldComboBoxItem(P.ICredentialProviderCredential pcpc, uint dwFieldID, string pszItem) => 0;
    public int SetFieldSubmitButton(P.ICredentialProviderCredential pcpc, uint dwFieldID, uint dwAdjacentTo) => 0;
    public int OnCreatingWindow(out IntPtr phwndOwner) { phwndOwner = IntPtr.Zero; return 0; }
}
