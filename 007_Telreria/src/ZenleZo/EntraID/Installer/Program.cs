/*
 * Interactive console installer that links an Entra ID tenant to an already-installed Azure base
 * agent as a linked installation. Main parses arguments, settles the ClientGuid, points the Azure
 * CLI at the commercial or US government cloud, fetches the base agent's public key, and signs in
 * through the CLI to get a Graph token and an ARM token, which it keeps in static fields. It then
 * either converts an existing Function App found by a resource-group search (ConvertToSecondary)
 * or registers a new domain (InstallSecondary). Both paths create an app registration, encrypt its
 * credentials with the primary public key, post them as options through the host client, and end
 * by posting a call URL that routes to the primary agent. Every az invocation goes through
 * RunAzCmd, which resolves and caches the CLI path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Azure.Core;
using Azure.Identity;
using Microsoft.Graph;
using Telreria;
using Telreria.Shared.REST;
using TechIDAgent.EntraID.Shared;

namespace ZenleZo.EntraID.Installer
{
    public class Program
    {
        /// <summary>
        /// Settings folder under the user profile, joined with backslashes; Main creates it if
        /// absent and keeps the last accepted ClientGuid in ClientGuid.txt inside it.
        /// </summary>
        public static string RSPath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + @"\TelreriaSoftware\TechIDAgent.EntraID";

        /// <summary>
        /// Bearer token for Azure Resource Manager, filled by GetARMAccessTokenFromAzureCLI after
        /// sign-in; used for the resource-group search and for reading Function App settings.
        /// </summary>
        private static string AzureARMToken = ""; //Azure CLI used to authentication
        /// <summary>
        /// Bearer token for Microsoft Graph, cut out of the CLI output; each GraphServiceClient
        /// built here sends it as its default Authorization header.
        /// </summary>
        private static string AzureToken = ""; //Azure CLI used to authentication
        /// <summary>
        /// Both base URLs end in a slash because callers append "v1.0/", ".default" or
        /// "subscriptions/..." directly to them; the gcc argument replaces both with the government
        /// endpoints.
        /// </summary>
        private static string AzureURLBase = "https://graph.microsoft.com/"; //For Azure Commercial
        private static string AzureARMURLBase = "https://management.azure.com/"; //For Azure Commercial
        private static bool AzureGovernment = false; //For Azure Commercial
        private static string ClientGuid = "";
        private static string TenantId = ""; //Azure Tenant ID
        /// <summary>
        /// When non-empty, InstallSecondary uses a freshly generated DomainGuid instead of the
        /// tenant ID and appends a backslash and this name to the registered domain name.
        /// </summary>
        private static string InstanceName = ""; // InstanceID (for multiple installs in the same tenant)
        private static bool AutoInstall = false;

        /// <summary>
        /// Cached path of the Azure CLI script, empty until LocateAzExecutable finds it; once set,
        /// later calls skip the lookup.
        /// </summary>
        public static string az = "";

        private static bool TenantIDSet
        {
            get { return !string.IsNullOrEmpty(TenantId); }
        }

        private static bool InstanceNameSet
        {
            get { return !string.IsNullOrEmpty(InstanceName); }
        }

        /// <summary>
        /// Shape of the "user" object in each `az account list` entry; the lower-case property
        /// names line up with the CLI's JSON keys.
        /// </summary>
        public class User
        {
            public string name { get; set; } = "";
            public string type { get; set; } = "";
        }

        /// <summary>
        /// One entry of `az account list` output as read by LogoutOfAzureCLI; only id, user and
        /// name are bound.
        /// </summary>
        public class Subscription
        {
            public string id { get; set; } = "";
            public User user { get; set; } = new Program.User();
            public string name { get; set; } = "";
        }

        /// <summary>
        /// Most error paths print a message and return without a nonzero exit code; only the token
        /// failures exit with code 1. Exceptions thrown anywhere in the flow, including from the
        /// helpers, land in the catch below and end the run after a key press.
        /// </summary>
        public static async Task Main(string[] args)
        {
            try
            {
                // A lone "version" argument prints the version and ends the process with exit code
                // 0 before anything else runs; "version" among other arguments is handled inside
                // the loop.
                if (args.Length == 1 && args[0].ToLower() == "version")
                {
                    Console.WriteLine(Telreria.Consts.BaseVersionString);
                    Environment.Exit(0);
                }
                for (int i = 0; i < args.Length; i++)
                {
                    // Arguments are compared after lower-casing and trimming, so "TenantId" and
                    // "tenantid" match alike; switches that take a value consume the next argument
                    // through ++i.
                    string arg = args[i].ToLower().Trim();
                    // Worked case: args {"tenantid"} gives i = 0 and 0 + 1 < 1 is false, so the
                    // missing-value message is printed and Main returns.
                    bool nextArgComing = i + 1 < args.Length;

                    if (arg == "tenantid")
                    {
                        if (!nextArgComing)
                        {
                            Console.WriteLine("TenantId not specified");
                            return;
                        }

                        TenantId = args[++i];
                    }
                    else if (arg == "instancename")
                    {
                        if (!nextArgComing)
                        {
                            Console.WriteLine("InstanceName not specified");
                            return;
                        }

                        // Stored without a backslash, as one entered at the prompt in
                        // InstallSecondary is; the backslash is added when the name is registered.
                        InstanceName = args[++i];
                    }
                    else if (arg == "clientguid")
                    {
                        if (!nextArgComing)
                        {
                            Console.WriteLine("ClientGuid not specified");
                            return;
                        }

                        ClientGuid = args[++i];
                    }
                    else if (arg == "autoinstall")
                    {
                        AutoInstall = true;
                    }
                    else if (arg == "version")
                    {
                        Console.WriteLine(Telreria.Consts.BaseVersionString);
                        return;
                    }
                    else if (arg == "gcc" || arg == "-gcc" || arg == "--gcc")
                    {
                        // The gcc switch may appear anywhere in the list; it sets the cloud flag
                        // and both base URLs together, so later Graph, ARM and CLI calls all
                        // target the government cloud.
                        AzureGovernment = true;
                        AzureURLBase = "https://graph.microsoft.us/";
                        AzureARMURLBase = "https://management.usgovcloudapi.net/";
                    }
                    else
                    {
                        // An unrecognized argument stops the run before the settings folder or any
                        // Azure call is touched.
                        Console.WriteLine("Unknown argument " + args[i]);
                        return;
                    }
                }

                Console.WriteLine("Running TechIDAgent.EntraID.Link version " + Telreria.Consts.Version);

                if (TenantIDSet)
                {
                    Console.WriteLine("Connecting to TenantID " + TenantId);
                }

                // Discards the REST client's log output so that only this program's own messages
                // reach the console.
                RESTClient.LoggingFunction = (string s, BasicLogger.LogLevels l) => { };

                //Load TechID Settings
                if (!Directory.Exists(RSPath))
                {
                    Directory.CreateDirectory(RSPath);
                }

                // A saved ClientGuid.txt overrides a clientguid argument, because the file is read
                // after argument parsing; whatever is loaded becomes the default offered at the
                // prompt.
                var file = Path.Combine(RSPath, "ClientGuid.txt");
                if (File.Exists(file))
                {
                    ClientGuid = File.ReadAllText(file).Trim();
                }

                //ClientGuid
                Console.Write("Enter your ClientGuid (default: " + ClientGuid + "):");
                string? ClientGuid_Users_Input = Console.ReadLine();

                if (string.IsNullOrEmpty(ClientGuid_Users_Input))
                {
                    ClientGuid_Users_Input = ClientGuid; // Use default if empty
                }

                // Empty input with no saved or argument value leaves nothing to fall back on, so
                // the run stops.
                if (string.IsNullOrEmpty(ClientGuid_Users_Input))
                {
                    Console.WriteLine("ClientGuid required");
                    return;
                }

                Guid userClientGuid;
                // TryParse only validates; the text as typed, not a normalized Guid, is what gets
                // kept and written to the file.
                if (!Guid.TryParse(ClientGuid_Users_Input, out userClientGuid))
                {
                    Console.WriteLine("Invalid ClientGuid");
                    return;
                }

                ClientGuid = ClientGuid_Users_Input;

                var directory = Path.GetDirectoryName(file);
                if (directory == null)
                {
                    Console.WriteLine("Error: Can't find ClientGuid.txt path");
                    return;
                }
                Directory.CreateDirectory(directory);
                // Written on every run, so the next run offers the latest accepted value as its
                // default.
                File.WriteAllText(file, ClientGuid);

                var techIDHost = new TechIDHost(ClientGuid, "");

                //Use Commercial or GCC/GCC-High AzureCLI
                if (AzureGovernment)
                {
                    // Sets the CLI's active cloud before any login, so that `az login` and the
                    // token requests go to the matching cloud.
                    await RunAzCmd("cloud set --name AzureUSGovernment");
                    Console.WriteLine("Using GCC/GCC-High Azure");
                }
                else
                {
                    await RunAzCmd("cloud set --name AzureCloud");
                    Console.WriteLine("Using Commercial Azure");
                }

                //Get the Base Agents public key for Primary Azure API Cloud
                var PrimaryPublicKey = techIDHost.domain.GetAzurePrimaryPublicKey(AzureGovernment ? "GCC" : "");
                // The empty-string argument asks for the commercial key and "GCC" for the
                // government one; an empty result means no base agent exists for that cloud, so
                // there is no key to encrypt the credentials with.
                if (String.IsNullOrEmpty(PrimaryPublicKey))
                {
                    Console.WriteLine("No Azure Base Agent installed for " + (AzureGovernment ? "GCC" : "Commercial") + ". Do the Base install for that first.");
                    return;
                }
                // Only the public key is set, so this object serves only to encrypt values for the
                // primary agent.
                var primaryRsa = new Telreria.RSA();
                primaryRsa.PublicKey = PrimaryPublicKey;

                Console.WriteLine($"If you are seeing too many \"logging out of ...\" lines and the next operation is taking too long, then you can delete (or rename) {Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)}\\.azure");
                // The default answer is yes; LogoutOfAzureCLI walks the accounts the CLI already
                // holds.
                if ("y" == AskYNQuestion("Do you want to logout of all Azure Tenants?", "y"))
                {
                    await LogoutOfAzureCLI();
                }

                // Runs before the sign-in below, and only when a tenant was passed on the command
                // line.
                if (TenantIDSet)
                {
                    await RunAzCmd($"account set --tenant {TenantId}");
                }

                //Open browser and login to Azure using Azure CLI
                Console.WriteLine("Logging into EntraID to link to your ZenleZo installation...");
                // The Graph token is requested first because GetAccessTokenFromAzureCLI runs `az
                // login`; the ARM request then reuses that CLI session through AzureCliCredential.
                AzureToken = await GetAccessTokenFromAzureCLI(); //Uses Azure CLI to authenticate
                AzureARMToken = await GetARMAccessTokenFromAzureCLI();
                // Both checks end the process with exit code 1 after a key press rather than
                // returning from Main.
                if (String.IsNullOrEmpty(AzureToken))
                {
                    Console.WriteLine("Error: No Azure Token. \"az login\" failed in some way.");
                    Console.WriteLine("Done. Press any key to exit.");
                    Console.ReadKey();
                    Environment.Exit(1);
                }
                if (String.IsNullOrEmpty(AzureARMToken))
                {
                    Console.WriteLine("Error: No AzureARMToken. \"az login\" failed in some way.");
                    Console.WriteLine("Done. Press any key to exit.");
                    Console.ReadKey();
                    Environment.Exit(1);
                }

                //Look for existing installs
                if ("y" == AskYNQuestion("Do you want to check for existing installations to convert?", "n"))
                {
                    // The search uses the ARM token and base URL, so it only sees resource groups
                    // in the cloud picked earlier.
                    var rsg = new ResourceGroupSearch(AzureARMToken, AzureARMURLBase);
                    await rsg.FindResourceGroupsAsync("techidmgr");
                    // The first group the user confirms is converted and the run ends there;
                    // declined groups are skipped.
                    foreach (var ResourceGroup in rsg.ResourceGroups)
                    {
                        Console.WriteLine("There appears to be an existing legacy TechIDAgent installation named (" + ResourceGroup.ResourceGroupName + ") or a Base install.");
                        if ("y" == AskYNQuestion("Is it a legacy installation you want to convert it to a linked installation or a Base installation you want to also be a linked installation", "y"))
                        {
                            await ConvertToSecondary(primaryRsa, techIDHost, ResourceGroup);
                            return;
                        }
                    }

                    // Reached only when every found group was declined; any existing group then
                    // blocks a new install in this run.
                    if (rsg.ResourceGroups.Count > 0)
                    {
                        Console.WriteLine("Can't install another instance of TechIDAgent.EntraID.");
                        Console.WriteLine("Done. Press any key to exit.");
                        Console.ReadKey();
                        return;
                    }
                }


                // Answering no falls through to the final "Done" prompt with nothing installed.
                if ("y" == AskYNQuestion("Do you want to install a new TechIDAgent.EntraID linked installation", "y"))
                {
                    await InstallSecondary(primaryRsa, techIDHost);
                    return;
                }

            }
            catch (Exception e)
            {
                Console.WriteLine($"Something went wrong. {e}");

                Console.WriteLine("Press any key to exit");
                Console.ReadKey();
                return;
            }

            Console.WriteLine("Done. Press any key to exit.");
            Console.ReadKey();
        }

        /// <summary>
        /// Converts an existing Function App install into a linked one. Its ZenleZo.* app
        /// settings are copied to the service, a new app registration is created, and the call URL
        /// is switched to the primary agent.
        /// </summary>
        public static async Task ConvertToSecondary(Telreria.RSA primaryRsa, TechIDHost techIDHost, ResourceGroupSearch.Data ResourceGroup)
        {
            var domainrsa = new Telreria.RSA();
            domainrsa.CreateKey(2048);

            Console.WriteLine("Reading existing setup...");
            GraphServiceClient graphClient_update = new GraphServiceClient(
                new HttpClient { DefaultRequestHeaders = { Authorization = new AuthenticationHeaderValue("bearer", AzureToken) } },
                baseUrl: AzureURLBase + "v1.0/");

            // The first organization returned is taken as the tenant; its ID is the fallback
            // DomainGuid and is later posted, encrypted, as the tenant option.
            var orgs = await graphClient_update.Organization.GetAsync();
            var TenantID_update = orgs.Value[0].Id.ToString();
            // The tenant ID is the fallback DomainGuid. A ZenleZo.DomainGuid app setting
            // found below overrides it.
            techIDHost.DomainGuid = Guid.Parse(TenantID_update);

            string subscriptionId = ResourceGroup.SubscriptionId;
            string resourceGroupName = ResourceGroup.ResourceGroupName;
            string functionAppName = ResourceGroup.FunctionAppName;

            // A POST to the appsettings "list" action returns every app setting as name/value
            // pairs under "properties"; EnsureSuccessStatusCode turns a non-success reply into an
            // exception that Main reports.
            string apiUrl_update = $"{AzureARMURLBase}subscriptions/{subscriptionId}/resourceGroups/{resourceGroupName}/providers/Microsoft.Web/sites/{functionAppName}/config/appsettings/list?api-version=2022-03-01";
            var request_update = new HttpRequestMessage(HttpMethod.Post, apiUrl_update)
            {
                Headers = { Authorization = new AuthenticationHeaderValue("Bearer", AzureARMToken) }
            };
            using (var httpClient = new HttpClient())
            {
                var response_update = await httpClient.SendAsync(request_update);

                response_update.EnsureSuccessStatusCode();
                var jsonResponse_update = await response_update.Content.ReadAsStringAsync();

                var json_update = JsonDocument.Parse(jsonResponse_update).RootElement;
                var appSettings_update = json_update.GetProperty("properties");

                string apps_update = "zenlezo.";

                Console.WriteLine("Function App Settings:");
                // The settings are walked twice: the first pass learns the domain key and
                // DomainGuid so the host is set up before anything is posted, and the second pass
                // posts.
                bool FoundDomainPrivateKey = false;

                foreach (var property in appSettings_update.EnumerateObject())
                {
                    string key = property.Name;
                    var element = property.Value;
                    string value = element.GetString() ?? "";

                    // The prefix check ignores case. Only settings under "zenlezo." are
                    // considered.
                    if (key.ToLower().StartsWith(apps_update))
                    {
                        // Masking checks "PrivateKey" case-sensitively, so only keys with that
                        // exact casing are shown as hidden.
                        Console.WriteLine("found " + key + " = " + (key.Contains("PrivateKey") ? "<hidden>" : value));
                        if (string.Compare(key, "ZenleZo.DomainPrivateKey", true) == 0)
                        {
                            Console.WriteLine("DomainPrivateKey found. Using it.");
                            // The stored setting holds the private key text as UTF-8 bytes in
                            // Base64; it is decoded here for the host, while the second pass posts
                            // the still-encoded value.
                            var bytes = Convert.FromBase64String(value);
                            var priv = Encoding.UTF8.GetString(bytes);
                            domainrsa.PrivateKey = priv;
                            techIDHost.DomainPrivateKey = priv;
                            FoundDomainPrivateKey = true;
                        }

                        if (string.Compare(key, "ZenleZo.DomainGuid", true) == 0)
                        {
                            techIDHost.DomainGuid = Guid.Parse(value);
                        }
                    }
                }

                // With no stored key, a new 2048-bit key is made and posted in the same
                // Base64-of-UTF-8 form, encrypted with the primary public key, so the option has
                // one format either way.
                if (!FoundDomainPrivateKey)
                {
                    Console.WriteLine("No DomainPrivateKey found. Generating one.");
                    var temprsa = new Telreria.RSA();
                    temprsa.CreateKey(2048);
                    domainrsa.PrivateKey = temprsa.PrivateKey;
                    techIDHost.DomainPrivateKey = temprsa.PrivateKey;
                    Console.WriteLine("Posting : ZenleZo.DomainPrivateKey = <hidden>");
                    PostOption(techIDHost, "enc.DomainPrivateKey", primaryRsa.EncryptS(Convert.ToBase64String(Encoding.UTF8.GetBytes(temprsa.PrivateKey))));
                    Console.WriteLine("DomainPrivateKey generated.");
                }

                // Second pass: DomainPrivateKey is re-posted encrypted; DomainGuid and ClientGuid
                // are already held by the host and CallURL is replaced at the end, so those three
                // are skipped; every other prefixed setting is posted in plain text.
                foreach (var property in appSettings_update.EnumerateObject())
                {
                    string key = property.Name;
                    var element = property.Value;
                    string value = element.GetString() ?? "";

                    if (key.ToLower().StartsWith(apps_update))
                    {
                        if (string.Compare(key, "ZenleZo.DomainPrivateKey", true) == 0)
                        {
                            Console.WriteLine("Posting : " + key + " = <hidden>");
                            PostOption(techIDHost, "enc.DomainPrivateKey", primaryRsa.EncryptS(value));
                            continue;
                        }
                        if (string.Compare(key, "ZenleZo.DomainGuid", true) == 0)
                        {
                            Console.WriteLine("Not posting " + key);
                            continue;
                        }
                        if (string.Compare(key, "ZenleZo.CallURL", true) == 0)
                        {
                            Console.WriteLine("Not posting " + key);
                            continue;
                        }
                        if (string.Compare(key, "ZenleZo.ClientGuid", true) == 0)
                        {
                            Console.WriteLine("Not posting " + key);
                            continue;
                        }

                        Console.WriteLine("Posting : " + key + " = " + value);
                        // The "zenlezo." prefix (14 characters) is removed, so
                        // "ZenleZo.HourToRun" is posted as option "HourToRun".
                        PostOption(techIDHost, key.Substring(apps_update.Length), value);
                    }
                }

                // Creates the app registration, then gives its service principal the Global
                // Administrator role; the returned dictionary is read through the labels used
                // below.
                var results_update = await AzureAppRegistration.CreateAzureApplicationAsync(graphClient_update, "ZenleZo.EntraID.Secondary");
                await AzureAppRegistration.AssignGlobalAdministratorRoleAsync(graphClient_update, results_update["Service principal ID"]);

                // Each credential is encrypted with the primary agent's public key before posting,
                // so reading them takes the primary agent's private key.
                PostOption(techIDHost, "enc.ClientId", primaryRsa.EncryptS(results_update["Application (client) ID"]));
                PostOption(techIDHost, "enc.ServicePrincipalId", primaryRsa.EncryptS(results_update["Service principal ID"]));
                PostOption(techIDHost, "enc.ClientSecret", primaryRsa.EncryptS(results_update["Client secret"]));
                PostOption(techIDHost, "enc.TenantId", primaryRsa.EncryptS(TenantID_update));
                PostOption(techIDHost, "enc.ClientSecretEndDateTime", primaryRsa.EncryptS(results_update["EndDateTime"]));
                // Only the government cloud gets an explicit Graph cloud option; commercial
                // installs post none.
                if (AzureGovernment)
                {
                    PostOption(techIDHost, "AzureGraphCloud", "usgov");
                }
                
                // The call URL is a placeholder naming the primary agent plus the escaped
                // DomainGuid, e.g. "{azureprimarygcc}&DomainGuid=..." in the government cloud and
                // "{azureprimary}&DomainGuid=..." otherwise.
                techIDHost.domain.PostCallURL("{azureprimary" + (AzureGovernment ? "gcc" : "") + "}&DomainGuid=" + Uri.EscapeDataString(techIDHost.DomainGuid.ToString()));
                Console.WriteLine("agent updated to a linked azure install.");
                Console.WriteLine("Done. Press any key to exit.");
                Console.ReadKey();
            }
        }

        /// <summary>
        /// A return of 0 from the host is reported as a failure, but the caller is not stopped, so
        /// later options are still posted.
        /// </summary>
        public static void PostOption(TechIDHost techIDHost, string name, string value)
        {
            var ret = techIDHost.domain.PostOption(name, value);
            if (ret == 0)
            {
                Console.WriteLine("ERROR: Failure to update Option (" + name + ")");
            }
        }
        
        /// <summary>
        /// Registers a new domain with the host, or takes over an existing registration, then
        /// creates the app registration, posts encrypted credentials and the options gathered by
        /// prompts, and finally posts the call URL. Errors before the app registration return
        /// without creating anything in Azure.
        /// </summary>
        public static async Task InstallSecondary(Telreria.RSA primaryRsa, TechIDHost techIDHost)
        {
            if (!InstanceNameSet)
            {
                // Without an instancename argument the user may still give one here; an empty
                // answer leaves InstanceNameSet false.
                if ("y" == AskYNQuestion("Do you want to use an InstanceName (only needed if installing multiple agents in a single EntraID tenant, this is not common)", "n"))
                {
                    InstanceName = AskQuestion("What InstanceName do you want to use", "");
                }
            }
            else
            {
                Console.WriteLine("Using InstanceName " + InstanceName);
            }

            var domainrsa = new Telreria.RSA();
            domainrsa.CreateKey(2048);
            var graphClient = new GraphServiceClient(
                new HttpClient { DefaultRequestHeaders = { Authorization = new AuthenticationHeaderValue("bearer", AzureToken) } },
                baseUrl: AzureURLBase + "v1.0/");
            var domains = (await graphClient.Domains.GetAsync()).Value;
            Console.WriteLine("Possible domains:");
            string DomainName_Shortest = "";
            // The default offered is the shortest domain containing ".onmicrosoft."; on equal
            // lengths the first one listed wins, e.g. "t.onmicrosoft.com" beats
            // "t-lab.onmicrosoft.com".
            foreach (var domain in domains)
            {
                Console.WriteLine(domain.Id);
                if (domain.Id.Contains(".onmicrosoft."))
                {
                    if (domain.Id.Length < DomainName_Shortest.Length || DomainName_Shortest == "")
                    {
                        DomainName_Shortest = domain.Id;
                    }
                }
            }
            Console.Write("Which domain do you want to use? (default: " + DomainName_Shortest + ")");
            // A null or empty reply takes the default; if no ".onmicrosoft." domain exists the
            // default is empty and the check below rejects it.
            string DomainName = Console.ReadLine();

            if (string.IsNullOrEmpty(DomainName))
            {
                DomainName = DomainName_Shortest; // Use default if empty
            }

            bool FoundADomainName = false;
            // The typed name is matched ignoring case and then replaced by the spelling Graph
            // returned, so the registered name uses the tenant's own casing.
            foreach (var domain in domains)
            {
                if (DomainName?.ToLower() == domain.Id.ToLower())
                {
                    DomainName = domain.Id;
                    FoundADomainName = true;
                    break;
                }
            }

            if (!FoundADomainName)
            {
                Console.WriteLine("Error: Not a valid domain");
                return;
            }

            var orgs = await graphClient.Organization.GetAsync();
            var TenantID = orgs.Value[0].Id.ToString();
            var TenantDisplayName = orgs.Value[0].DisplayName.ToString();

            // A default instance reuses the tenant ID as its DomainGuid, so a second default
            // install in the same tenant collides with the first; a named instance gets a random
            // GUID instead.
            string DomainGuid = TenantID;
            if (InstanceNameSet)
            {
                DomainGuid = Guid.NewGuid().ToString();
            }
            
            techIDHost.DomainGuid = Guid.Parse(DomainGuid);
            techIDHost.DomainPrivateKey = domainrsa.PrivateKey;
            // A failure whose message says the DomainGuid is in use triggers a takeover, in which
            // PostInfo sends this run's new public key for the existing registration; any other
            // failure stops the install.
            var ret = techIDHost.domain.PostNew();
            if (!ret.Success && ret.Message.Contains("DomainGuid already in use"))
            {
                Console.WriteLine("DomainGuid (" + DomainGuid + ") already in use. Attempting to take over...");
                // The registered name is the domain, plus a backslash and the instance name when
                // one is set, e.g. "tenant.onmicrosoft.com\lab"; the display name gets the
                // instance name appended directly.
                if (techIDHost.domain.PostInfo(DomainName + (InstanceNameSet ? "\\" : "") + InstanceName, TenantDisplayName + InstanceName, domainrsa.PublicKey) == 0)
                {
                    Console.WriteLine("Take over failed.");
                    Console.WriteLine(" If take over was intended, \"Clear the public key\" for the existing agent from the Management Console and try again....or Contact support@vendor.example");
                    Console.WriteLine(" If you want to create a new instance in this tenant use the \"InstanceName\" argument when starting this program.");
                    return;
                }
                Console.WriteLine("Take over worked.");
            }
            else if (!ret.Success)
            {
                Console.WriteLine("Registering the domain failed: " + ret.Message);
                return;
            }

            // App registration only happens once the domain registration or takeover has
            // succeeded.
            var results = await AzureAppRegistration.CreateAzureApplicationAsync(graphClient, "ZenleZo.EntraID.Secondary");
            await AzureAppRegistration.AssignGlobalAdministratorRoleAsync(graphClient, results["Service principal ID"]);
            // Posts the domain info again with the tenant display name alone, without the instance
            // suffix used in a takeover; its return value is not checked.
            techIDHost.domain.PostInfo(DomainName + (InstanceNameSet ? "\\" : "") + InstanceName, TenantDisplayName ?? "", domainrsa.PublicKey);
            
            PostOption(techIDHost, "DomainName", DomainName ?? "");
            PostOption(techIDHost, "InstanceName", InstanceName ?? "");
            PostOption(techIDHost, "enc.ClientId", primaryRsa.EncryptS(results["Application (client) ID"]));
            PostOption(techIDHost, "enc.ServicePrincipalId", primaryRsa.EncryptS(results["Service principal ID"]));
            PostOption(techIDHost, "enc.ClientSecret", primaryRsa.EncryptS(results["Client secret"]));
            // The domain private key is turned into Base64 of its UTF-8 text before encryption,
            // the same form ConvertToSecondary posts.
            var privatekey = Convert.ToBase64String(Encoding.UTF8.GetBytes(domainrsa.PrivateKey));
            PostOption(techIDHost, "enc.DomainPrivateKey", primaryRsa.EncryptS(privatekey));
            PostOption(techIDHost, "enc.TenantId", primaryRsa.EncryptS(TenantID));
            PostOption(techIDHost, "ClientGuid", ClientGuid);
            PostOption(techIDHost, "CentralHostAddress", techIDHost.BaseAddress?.ToString() ?? "");
            PostOption(techIDHost, "DomainGuid", DomainGuid);
            PostOption(techIDHost, "AccountType", "AzureAD");
            if (AzureGovernment)
            {
                PostOption(techIDHost, "AzureGraphCloud", "usgov");
            }

            // The y/n answer is stored as "1" or "0".
            PostOption(techIDHost, "JustInTime", AskYNQuestion("Should these accounts be JustInTime? (y/n)", "n") == "y" ? "1" : "0");
            PostOption(techIDHost, "FriendlyName", AskQuestion("What is the FriendlyName?", ""));
            PostOption(techIDHost, "RmmName", AskQuestion("What is the RmmName?", ""));
            // A named instance's suggested UserName format ends in the instance name, e.g.
            // "{user}.{company}.lab", so its account names stay apart from the default instance's.
            if (InstanceNameSet)
            {
                Console.WriteLine("This is not the default instance, so the UserName format should not overlap with the default instance. We suggest you include the InstanceName in the UserName format.");
                PostOption(techIDHost, "UserName", AskQuestion("What is the UserName format?", "{user}.{company}." + InstanceName));
            }
            else
            {
                PostOption(techIDHost, "UserName", AskQuestion("What is the UserName format?", "{user}.{company}"));
            }

            PostOption(techIDHost, "DisplayName", AskQuestion("What is the DisplayName?", ""));
            PostOption(techIDHost, "AccountDescription", AskQuestion("What is the AccountDescription?", ""));
            
            // Yes also asks for the HybridDomainGuid; a "No" answer posts no HybridDomainGuid.
            if ("y" == AskYNQuestion("Should this be managed as a hybrid domain, this is rare and not recommended (DC TechIDAgent makes account -> ADConnect syncs the account -> EntraID TechIDAgent sets rights)?", "n"))
            {
                PostOption(techIDHost, "Hybrid", "Yes");
                PostOption(techIDHost, "HybridDomainGuid", AskQuestion("What is the HybridDomainGuid?", ""));
            }
            else
            {
                PostOption(techIDHost, "Hybrid", "No");
            }

            // HourToRun defaults to "5" and LogLevel is fixed at "1"; both are posted as text.
            PostOption(techIDHost, "HourToRun", AskQuestion("What is the HourToRun?", "5"));
            PostOption(techIDHost, "LogLevel", "1");

            // Same call URL form as a conversion, built from the DomainGuid string chosen above.
            techIDHost.domain.PostCallURL("{azureprimary" + (AzureGovernment ? "gcc" : "") + "}&DomainGuid=" + Uri.EscapeDataString(DomainGuid));
            Console.WriteLine("Done. Press any key to exit. Agent options can be set from the Management Console.");
            Console.ReadKey();
        }




        /// <summary>
        /// Returns the trimmed reply, or def_answer when the reply is null, empty or only
        /// whitespace; def_answer itself may be null or empty.
        /// </summary>
        public static string AskQuestion(string question, string? def_answer)
        {
            Console.Write(question + " (default : " + def_answer + ") ");
            string? answer = Console.ReadLine();

            if (string.IsNullOrEmpty(answer?.Trim()))
                return def_answer;

            return answer.Trim();
        }

        /// <summary>
        /// Accepts y, yes, n or no after lower-casing and returns "y" or "n"; an empty reply
        /// returns def_answer unchanged. Ten unrecognized replies end the whole process with exit
        /// code 0.
        /// </summary>
        public static string AskYNQuestion(string question, string def_answer)
        {
            int BadTries = 0;
            while (BadTries < 10)
            {
                Console.Write(question + "? (y/n) default(" + def_answer + ") :");
                var ans = Console.ReadLine()?.ToLower();

                // Replies are not trimmed, so " y" counts as a bad try.
                if (string.IsNullOrEmpty(ans))
                {
                    return def_answer;
                }

                if (ans == "y" || ans == "yes")
                {
                    return "y";
                }

                if (ans == "n" || ans == "no")
                {
                    return "n";
                }

                Console.WriteLine("You didn't answer \"yes\" or \"no\". Please try again.");

                BadTries++;
            }

            Console.WriteLine("Too many bad tries to answer a simple question. Done.");
            Environment.Exit(0);
            return "";
        }


        //Used to authenticate to Azure to create the service asset
        private static async Task<string> GetAccessTokenFromAzureCLI()
        {
            try
            {
                // Runs the interactive `az login` and then asks the CLI for a token for the Graph
                // base URL; any exception is printed and an empty string returned, which Main
                // treats as a failed login.
                await RunAzCmd("login --allow-no-subscriptions");
                var results = await RunAzCmd("account get-access-token --resource " + AzureURLBase);
                // This will output the access token.
                int startIndex = results.IndexOf("\"accessToken\": \"") + 16;
                // The token is cut from the JSON text by position: 16 is the length of the quoted
                // "accessToken": " marker, and the token runs up to the next double quote.
                int endIndex = results.IndexOf('"', startIndex);
                return results.Substring(startIndex, endIndex - startIndex);
            }
            catch (Exception e)
            {
                Console.WriteLine("Error acquiring token: " + e.Message);
            }
            return "";
        }
        private static async Task<string> GetARMAccessTokenFromAzureCLI()
        {
            var credential = new AzureCliCredential();
            var tokenRequestContext = new TokenRequestContext(new[] { AzureARMURLBase + ".default" });
            var accessToken = await credential.GetTokenAsync(tokenRequestContext);
            return accessToken.Token;
        }



        /// <summary>
        /// Reads the CLI's account list and runs `account set --subscription` for each entry,
        /// printing each one's name and user; it returns true whenever it completes.
        /// </summary>
        private static async Task<bool> LogoutOfAzureCLI()
        {
            var text = await RunAzCmd("account list");

            // A null result from deserializing skips the loop.
            List<Subscription>? Logouts = JSON.Deserialize<List<Subscription>>(text);
            if (Logouts != null)
            {
                foreach (var s in Logouts)
                {
                    Console.WriteLine("Logging out of " + s.name + " as " + s.user.name);
                    await RunAzCmd("account set --subscription " + s.id);
                }
            }
            return true;
        }

        /// <summary>
        /// Runs the located CLI with the given arguments and returns its standard output; the exit
        /// code is not checked and standard error is not redirected, so CLI errors show on the
        /// console while the returned text may be empty.
        /// </summary>
        private static async Task<string> RunAzCmd(string cmd)
        {
            string azPath = LocateAzExecutable();

            using (var process = new System.Diagnostics.Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = azPath,
                    Arguments = cmd,
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WorkingDirectory = Path.GetDirectoryName(azPath)
                }
            })
            {
                process.Start();

                // Output is read to the end before WaitForExit, so a full output pipe cannot stall
                // the child while this waits.
                var text = await process.StandardOutput.ReadToEndAsync();
                process.WaitForExit();
                return text;
            }
        }

        /// <summary>
        /// Resolves the CLI path and caches it in az; when the lookup finds nothing, az stays empty
        /// and the lookup runs again on the next call.
        /// </summary>
        private static string LocateAzExecutable()
        {
            if (string.IsNullOrEmpty(az))
            {
                //This is done because on Windows where az.cmd was sometimes finding a different CLI named az.exe

                // Determine OS-specific locator
                string whereExec = Environment.OSVersion.Platform == PlatformID.Win32NT
                    ? "where"
                    : "which";

                string? whereOutput = null;
                string? result = null;
                try
                {
                    // On Windows the locator is "where az.cmd", elsewhere "which az".
                    var startInfo = new ProcessStartInfo
                    {
                        FileName = whereExec,
                        Arguments = whereExec == "where" ? "az.cmd" : "az",
                        RedirectStandardOutput = true,
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };

                    using (var process = System.Diagnostics.Process.Start(startInfo))
                    {
                        whereOutput = process?.StandardOutput.ReadToEnd();
                    }

                    if (string.IsNullOrWhiteSpace(whereOutput))
                    {
                        return null;
                    }

                    var lines = whereOutput.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

                    // Takes the first non-empty line but keeps replacing it while the current pick
                    // contains "x86". E.g. "C:\Program Files (x86)\...\az.cmd" followed by
                    // "C:\Program Files\...\az.cmd" yields the second; if every line has "x86",
                    // the last one is kept.
                    foreach (var line in lines)
                    {
                        if (!string.IsNullOrEmpty(line))
                        {
                            if (string.IsNullOrEmpty(result) || result.Contains("x86")) // We don't need the 32bit x86 version of Azure CLI. It doesn't work. Some windows shells point to it.
                                result = line;
                        }
                    }
                }
                catch
                {
                    // A failure to start the locator leaves the result empty, so nothing is
                    // cached.
                    result = null;
                }

                // Trim possible whitespace
                az = string.IsNullOrWhiteSpace(result) ? null : result.Trim();
            }
            return az;
        }
    }
}
