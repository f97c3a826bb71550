/*
 * Entry point for the agent executable. With no usable arguments it hands control to the Windows
 * service runtime; otherwise it runs as a command-line tool in two passes. The first pass walks
 * the arguments, writes option values into LocalDataStore under its current base category, pushes
 * changed options to the host through UploadOption, and raises flags. The second pass acts on
 * those flags in a fixed order: updater, stop, uninstall, reset run times, install, start, scan,
 * credential provider, GUI. The static helpers install, remove, start and stop the service, and
 * the exit code reports whether any step failed.
 */
using System;
using System.Collections.Generic;
using System.Configuration.Install;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Security.Cryptography;
using System.ServiceProcess;
using Telreria;
using Telreria.Shared.REST;
using Telreria.Windows;
using Telreria.WindowsCredentialProvider;

namespace DomainService
{
    /// <summary>
    /// Holds only static members. The shared state they rely on is LocalDataStore's base category.
    /// SetBaseCategory moves it, and every later GetStringValue or SetStringValue in the argument
    /// loop is scoped by it. The category one argument leaves behind is therefore the one the next
    /// argument writes into.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// Full path of the running assembly. The installer calls use it to register and unregister
        /// the service from this same file, and Help prints it so the user can see which executable
        /// ran.
        /// </summary>
        readonly static string _exePath = Assembly.GetExecutingAssembly().Location;

        /// <summary>
        /// Runs the agent's work loop in the foreground instead of under the service control
        /// manager. Main passes force_scanno as the first argument; that value comes from a FORCE
        /// flag the scan argument consumed. run_one_scan is passed second.
        /// </summary>
        static void CmdLineMain(bool force_update_and_exit, bool run_one_scan_and_exit)
        {
            ServiceTechIDAgent agent = new ServiceTechIDAgent();
            agent.Runner(force_update_and_exit, run_one_scan_and_exit);
        }

        /// <summary>
        /// Forwards to the agent's logger, so messages from the command-line tool go to the same
        /// log and obey the same level filter that RetrieveLogLevel loaded.
        /// </summary>
        public static void Log(string message, BasicLogger.LogLevels level = BasicLogger.LogLevels.Info)
        {
            ServiceTechIDAgent.Log(message, level);
        }

        /// <summary>
        /// The gui argument opens a WPF window on this thread, and WPF requires a single-threaded
        /// apartment, so the attribute must stay on Main.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            // The log level is loaded before anything is logged, so the command-line echo below
            // already respects it. The REST client's logging is pointed at the same logger before
            // any option upload can make a request.
            ServiceTechIDAgent.RetrieveLogLevel();
            RESTClient.LoggingFunction = ServiceTechIDAgent.Log;

            // Captured before the argument loop because the host argument overwrites
            // Consts.TechIDHostAddress in memory. "host reset" restores the address from this
            // copy.
            string default_host = Consts.TechIDHostAddress;
            // Set by either catch block or by a failed install; it decides between exit code 1 and
            // 0.
            bool has_error = false;

            // Service mode is chosen when there are no arguments, and also when the first argument
            // is empty or a single character. For example, a stray "x" as the only argument starts
            // the service runtime instead of failing as an unknown option.
            if (args != null && args.Length > 0 && args[0].Length > 1)
            {
                // These flags are only collected while parsing. Nothing acts on them until the
                // second try block, so their position on the command line does not matter. Values
                // written inside the switch, by contrast, take effect at once and in argument
                // order.
                bool force_scanno = false;
                bool run_one_scan = false;
                bool install_me = false;
                bool uninstall_me = false;
                bool start_me = false;
                bool stop_me = false;
                bool cmdline = false;
                bool credprovider = false;
                bool force_update_and_exit = false;
                bool call_gui = false;
                bool reset_all_last_run_times = false;
                bool write_local_datastore = false;
                bool force_updater = false;
                try
                {
                    // Some command lines are not echoed to the log. Those carrying a domain
                    // private key, a service password or a second factor are left out, and so are
                    // the scan, credprovider and runupdater runs and a lone version or
                    // build_version query. The scan/credprovider/runupdater test uses exact case;
                    // the key, password and second-factor tests ignore case.
                    bool do_log_cmd_line = true;
                    if (args.Contains("scan") || args.Contains("credprovider") || args.Contains("runupdater"))
                    {
                        do_log_cmd_line = false;
                    }
                    if (args.Length == 1 && args[0] == "version")
                    {
                        do_log_cmd_line = false;
                    }
                    if (args.Length == 1 && args[0] == "build_version")
                    {
                        do_log_cmd_line = false;
                    }
                    if (args.Contains("setdomainprivatekey", StringComparer.OrdinalIgnoreCase))
                    {
                        do_log_cmd_line = false;
                    }
                    if (args.Contains("set_service_password", StringComparer.OrdinalIgnoreCase))
                    {
                        do_log_cmd_line = false;
                    }
                    if (args.Contains("settechsecondfactor", StringComparer.OrdinalIgnoreCase))
                    {
                        do_log_cmd_line = false;
                    }

                    if (do_log_cmd_line)
                    {
                        Log("command line: " + String.Join(" ", args), BasicLogger.LogLevels.Info);
                    }

                    // Cases that take a value read it with args[++i], so the value is consumed and
                    // never re-read as a keyword. Keywords are lowercased and trimmed before
                    // matching, while values keep the case they were typed in. Any exception ends
                    // the loop: earlier arguments stay applied, and the second pass still runs
                    // with whatever flags were set so far.
                    for (int i = 0; i < args.Length; i++)
                    {
                        string arg = args[i].ToLower().Trim();
                        switch (arg)
                        {
                            case "install":
                            case "installunique":
                                install_me = true;
                                break;

                            // These install variants also decide whether the root instance should
                            // stay active. If the root category holds no real options yet, it is
                            // marked DoNotRun, so only the instance types configured by later
                            // arguments do any work.
                            case "installlamsonly":
                            case "installlams":
                            case "install_lams":
                            case "installlapsonly":
                            case "installlaps":
                            case "install_laps":
                            case "installshareduser":
                            case "installshared":
                                install_me = true;

                                // install our local admin safety net (Default Unique User Instance)
                                // set it to not run
                                LocalDataStore.ResetBaseCategory();
                                // ResetBaseCategory has just moved to the root, so this lists the
                                // root's value names regardless of any instance chosen by an
                                // earlier argument.
                                List<string> value_names = LocalDataStore.GetStringValueNames("");
                                bool isset = false;
                                // remove values that will exist, but don't mean the options are set
                                value_names.Remove("ClientGuid");
                                value_names.Remove("Version");
                                value_names.Remove("DoNotRun");


                                // Worked case: a fresh root holding only ClientGuid and Version
                                // leaves an empty list after the removals, so the root is marked
                                // DoNotRun. A root that already has Phone set keeps a non-empty
                                // list and is left running.
                                if (value_names.Count == 0)
                                {
                                    isset = true;
                                }


                                if (value_names.Contains("DomainGuid"))
                                {
                                    isset = false;
                                }

                                if (isset)
                                {
                                    LocalDataStore.SetStringValue("DoNotRun", "1");
                                    Log("Default Unique User Instance set to NOT run", BasicLogger.LogLevels.Info);
                                    Log("", BasicLogger.LogLevels.Info);
                                }
                                else
                                {
                                    Log("Default Unique User Instance already has options set. Leaving it set to run.",
                                        BasicLogger.LogLevels.Info);
                                }

                                break;

                            // Same root DoNotRun check as the variants above. It then also turns
                            // on both elevation options.
                            case "installelevate":
                            case "installuac":
                                install_me = true;

                                // install our local admin safety net (Default Unique User Instance)
                                // set it to not run
                                LocalDataStore.ResetBaseCategory();
                                List<string> elevate_value_names = LocalDataStore.GetStringValueNames("");
                                bool elevate_isset = false;
                                // remove values that will exist, but don't mean the options are set
                                elevate_value_names.Remove("ClientGuid");
                                elevate_value_names.Remove("Version");
                                elevate_value_names.Remove("DoNotRun");


                                if (elevate_value_names.Count == 0)
                                {
                                    elevate_isset = true;
                                }


                                if (elevate_value_names.Contains("DomainGuid"))
                                {
                                    elevate_isset = false;
                                }

                                if (elevate_isset)
                                {
                                    LocalDataStore.SetStringValue("DoNotRun", "1");
                                    Log("Default Unique User Instance set to NOT run", BasicLogger.LogLevels.Info);
                                    Log("", BasicLogger.LogLevels.Info);
                                }
                                else
                                {
                                    Log("Default Unique User Instance already has options set. Leaving it set to run.",
                                        BasicLogger.LogLevels.Info);
                                }

                                // The elevation values live in their own category. After writing
                                // them the code returns to the root, not to any instance an
                                // earlier argument selected.
                                LocalDataStore.SetBaseCategory(Consts.LocalDataStoreLocation.Elevate);
                                LocalDataStore.SetStringValue("UACElevate", "yes");
                                LocalDataStore.SetStringValue("RemoveLocalAdmin", "yes");
                                LocalDataStore.SetBaseCategory("");

                                // The dotted name tells UploadOption to read the value from the
                                // Elevate category. If no ClientGuid is stored, UploadOption
                                // throws and the remaining arguments are skipped, but install_me
                                // is already set, so the install still happens.
                                UploadOption(Consts.LocalDataStoreLocation.Elevate + ".UACElevate");
                                UploadOption(Consts.LocalDataStoreLocation.Elevate + ".RemoveLocalAdmin");

                                break;

                            case "uninstall":
                                uninstall_me = true;
                                break;

                            case "start":
                                start_me = true;
                                break;

                            case "stop":
                                stop_me = true;
                                break;

                            // Raises all four flags. Because the second pass always runs stop,
                            // uninstall, install and start in that order, this performs a full
                            // reinstall no matter where "update" appears.
                            case "update":
                                stop_me = true;
                                uninstall_me = true;
                                install_me = true;
                                start_me = true;
                                break;

                            case "cmdline":
                                cmdline = true;
                                break;

                            // Printed immediately. Parsing continues with the next argument.
                            case "help":
                                Help();
                                break;

                            case "credprovider":
                                credprovider = true;
                                break;

                            // Writes FORCE in the current category and clears the run times, but
                            // leaves the service running; only scans that read FORCE are affected.
                            case "forceonly":
                                reset_all_last_run_times = true;
                                LocalDataStore.SetStringValue("FORCE", "1");
                                break;

                            // Stops the service, writes FORCE into the root, every DomainService
                            // instance and every SharedUser, and then restarts it. The fixed order
                            // of the second pass means the service is stopped, the run times are
                            // cleared and then it starts. The run-time reset uses the category
                            // restored at the end of this case.
                            case "force":
                                stop_me = true;
                                reset_all_last_run_times = true;
                                string current_sub_category = LocalDataStore.GetBaseCategory();

                                LocalDataStore.SetBaseCategory("");

                                Console.WriteLine("Forcing default DomainService");
                                LocalDataStore.SetStringValue("FORCE", "1");

                                LocalDataStore.SetBaseCategory("DomainService");
                                List<string> instances = LocalDataStore.GetCategories("");
                                instances.Sort();
                                foreach (string instance in instances)
                                {
                                    Console.WriteLine("Forcing DomainService Instance: " + instance);
                                    LocalDataStore.SetBaseCategory("DomainService\\" + instance);
                                    LocalDataStore.SetStringValue("FORCE", "1");
                                }

                                LocalDataStore.SetBaseCategory("SharedUser");
                                List<string> shared_users = LocalDataStore.GetCategories("");
                                shared_users.Sort();
                                foreach (string shared_user in shared_users)
                                {
                                    Console.WriteLine("Forcing SharedUser: " + shared_user);
                                    LocalDataStore.SetBaseCategory("SharedUser\\" + shared_user);
                                    LocalDataStore.SetStringValue("FORCE", "1");
                                }

                                LocalDataStore.SetBaseCategory(current_sub_category);


                                start_me = true;
                                break;

                            case "resetlastchecked":
                                reset_all_last_run_times = true;
                                break;

                            // DateTime.Parse uses the current culture. A value it cannot read
                            // throws, which ends argument processing through the outer catch.
                            case "setlastcheckruntime":
                                if (args.Length <= i + 1)
                                {
                                    throw new Exception("Missing {Instance} after " + arg + " on commandline");
                                }

                                DateTime checktime = DateTime.Parse(args[++i]);

                                LocalDataStore.SetDateTimeValue("LastCheckRunTime", checktime);
                                break;

                            case "setlastupdateruntime":
                                if (args.Length <= i + 1)
                                {
                                    throw new Exception("Missing {Instance} after " + arg + " on commandline");
                                }

                                DateTime updatetime = DateTime.Parse(args[++i]);

                                LocalDataStore.SetDateTimeValue("LastUpdateRunTime", updatetime);
                                break;

                            // Runs one scan in the foreground. FORCE is read into force_scanno and
                            // then set to "0" before the scan starts, so a force requested earlier
                            // applies to exactly one scan.
                            case "scan":
                            case "scannow":
                                cmdline = true;
                                run_one_scan = true;

                                if (LocalDataStore.GetStringValue("FORCE") == "1")
                                {
                                    force_scanno = true;
                                }

                                LocalDataStore.SetStringValue("FORCE", "0");

                                // Both keywords reach this case, so the raw argument is checked
                                // again. Only scannow drops the two last-run times in the current
                                // category, which makes the scan treat both checks as due.
                                if (args[i].ToLower().Trim() == "scannow")
                                {
                                    LocalDataStore.RemoveStringValue("LastCheckRunTime");
                                    LocalDataStore.RemoveStringValue("LastUpdateRunTime");
                                }

                                break;
                            // Moves the base category to DomainService\name for every later
                            // argument until another one moves it. For example, "instance A phone
                            // 123" stores Phone on instance A, not on the root. An instance
                            // without a Version value gets the current executable's version.
                            case "instance":
                                if (args.Length <= i + 1)
                                {
                                    throw new Exception("Missing {Instance} after " + arg + " on commandline");
                                }

                                string instance_name = args[++i];

                                LocalDataStore.SetBaseCategory("DomainService\\" + instance_name);

                                if (LocalDataStore.GetStringValue("Version") == "")
                                {
                                    LocalDataStore.SetStringValue("Version", Consts.Version);
                                }

                                break;

                            // Deletes the whole category for that shared user, not just its
                            // values. write_local_datastore only triggers the closing notice and
                            // the LastCheckRunTime reset.
                            case "removeshareduser":
                                if (args.Length <= i + 1)
                                {
                                    throw new Exception("Missing {username} after " + arg + " on commandline");
                                }

                                string remove_username = args[++i];
                                LocalDataStore.RemoveCategory("SharedUser\\" + remove_username);
                                write_local_datastore = true;

                                break;

                            case "removeinstance":
                                if (args.Length <= i + 1)
                                {
                                    throw new Exception("Missing {Instance} after " + arg + " on commandline");
                                }

                                string remove_instance_name = args[++i];
                                LocalDataStore.RemoveCategory("DomainService\\" + remove_instance_name);
                                write_local_datastore = true;

                                break;

                            // Interactive confirmation: only "y" goes ahead, in any case and with
                            // surrounding spaces ignored. It removes the root values, every
                            // subcategory and the domain private key.
                            case "reset_all":
                                Console.WriteLine("This is catastrophic and permanent. Are you sure? (y/n)");
                                if (Console.ReadLine().ToLower().Trim() == "y")
                                {
                                    Log("Clearing EVERYTHING ...", BasicLogger.LogLevels.Info);
                                    LocalDataStore.SetBaseCategory("");
                                    LocalDataStore.RemoveCategoryValues("");

                                    // The base category was set to the root just above, so
                                    // GetCategories("") lists the top-level categories, and each
                                    // is removed with its contents.
                                    foreach (var category in LocalDataStore.GetCategories(""))
                                    {
                                        LocalDataStore.RemoveCategory(category);
                                    }

                                    Log("Clearing DomainPrivateKey ...", BasicLogger.LogLevels.Info);
                                    new DomainKeyHelper().DomainPrivateKey = "";

                                    write_local_datastore = true;
                                }
                                else
                                {
                                    Log("NOT CLEARING", BasicLogger.LogLevels.Info);
                                }

                                break;

                            // One leading "{" and one trailing "}" are stripped before validation,
                            // so "{x}" is stored as "x". The bare form is what lands in the store.
                            case "clientguid":
                            case "clientid":
                                if (args.Length <= i + 1)
                                {
                                    throw new Exception("Missing {ClientGuid} after " + arg + " on commandline");
                                }

                                string client_guid_string = args[++i];

                                if (client_guid_string.StartsWith("{"))
                                {
                                    client_guid_string = client_guid_string.Substring(1);
                                }

                                if (client_guid_string.EndsWith("}"))
                                {
                                    client_guid_string = client_guid_string.Substring(0, client_guid_string.Length - 1);
                                }

                                Guid client_guid;
                                if (!Guid.TryParse(client_guid_string, out client_guid))
                                {
                                    throw new Exception("Bad {ClientGuid} after " + arg + " on commandline");
                                }

                                // Stored in the current base category. UploadOption reads
                                // ClientGuid from the root, so this enables uploads when the base
                                // category is the root.
                                LocalDataStore.SetStringValue("ClientGuid", client_guid_string);
                                Log("ClientGUID set to " + client_guid_string, BasicLogger.LogLevels.Info);
                                write_local_datastore = true;

                                // Now that a ClientGuid exists, every option already stored in the
                                // current category is pushed to the host. This covers options set
                                // earlier, when uploads were not yet possible. Bookkeeping names
                                // in except_opts are skipped, compared without regard to case.
                                List<string> valuenames = LocalDataStore.GetStringValueNames("");
                                List<string> except_opts = new List<string>()
                                {
                                    "LastCheckRunTime",
                                    "LastUpdateRunTime",
                                    "DomainGuid",
                                    "ClientGuid",
                                    "CentralHostAddress",
                                    "TechIDHostAddress",
                                    "Version",
                                    "DoNotRun",
                                    "RunRequest"
                                };

                                foreach (string option in valuenames)
                                {
                                    if (!except_opts.Contains(option, StringComparer.OrdinalIgnoreCase))
                                    {
                                        UploadOption(option);
                                    }
                                }

                                break;

                            // Braces are stripped exactly as for the client GUID. "reset" in any
                            // case removes DomainGuid and stops the service. Nothing restarts it
                            // here unless another argument sets start_me.
                            case "domainguid":
                            case "domainid":
                                if (args.Length <= i + 1)
                                {
                                    throw new Exception("Missing {DomainGuid} after " + arg + " on commandline");
                                }

                                string domain_guid_string = args[++i];
                                if (domain_guid_string.StartsWith("{"))
                                {
                                    domain_guid_string = domain_guid_string.Substring(1);
                                }

                                if (domain_guid_string.EndsWith("}"))
                                {
                                    domain_guid_string = domain_guid_string.Substring(0, domain_guid_string.Length - 1);
                                }

                                if (domain_guid_string.ToLower() == "reset")
                                {
                                    LocalDataStore.RemoveStringValue("DomainGuid");
                                    stop_me = true;
                                }
                                else
                                {
                                    Guid domain_guid;
                                    if (!Guid.TryParse(domain_guid_string, out domain_guid))
                                    {
                                        throw new Exception("Bad {DomainGuid} after " + arg + " on commandline");
                                    }

                                    LocalDataStore.SetStringValue("DomainGuid", domain_guid_string);
                                }

                                break;

                            // The value is trimmed before storing and then uploaded. This requires
                            // a stored ClientGuid, or the remaining arguments are abandoned.
                            case "friendlyname":
                                if (args.Length <= i + 1)
                                {
                                    throw new Exception("Missing {FriendlyName} after " + arg + " on commandline");
                                }

                                string friendlyname = args[++i];

                                LocalDataStore.SetStringValue("FriendlyName", friendlyname.Trim());

                                UploadOption("FriendlyName");

                                write_local_datastore = true;

                                break;

                            case "rmmname":
                                if (args.Length <= i + 1)
                                {
                                    throw new Exception("Missing {RmmName} after " + args[i] + " on commandline");
                                }

                                string rmmname = args[++i];

                                LocalDataStore.SetStringValue("RmmName", rmmname.Trim());

                                UploadOption("RmmName");

                                write_local_datastore = true;

                                break;


                            // Only the exact lowercase "reset" clears the value. Unlike domain or
                            // ou, "Reset" would be stored as a phone number. The braces give the
                            // local variable its own scope.
                            case "phone":
                            {
                                if (args.Length <= i + 1)
                                {
                                    throw new Exception("Missing {phone} after " + arg + " on commandline");
                                }

                                string phone = args[++i];

                                if (phone == "reset")
                                {
                                    LocalDataStore.SetStringValue("Phone", "");
                                }
                                else
                                {
                                    LocalDataStore.SetStringValue("Phone", phone.Trim());
                                }

                                UploadOption("Phone");

                                write_local_datastore = true;
                            }
                            break;


                            case "email":
                            {
                                if (args.Length <= i + 1)
                                {
                                    throw new Exception("Missing {email} after " + arg + " on commandline");
                                }

                                string email = args[++i];

                                if (email == "reset")
                                {
                                    LocalDataStore.SetStringValue("Email", "");
                                }
                                else
                                {
                                    LocalDataStore.SetStringValue("Email", email.Trim());
                                }

                                UploadOption("Email");

                                write_local_datastore = true;
                            }
                            break;

                            // Stores an empty AccountType so the next run records whatever value
                            // it finds, and sends the empty value to the host at once.
                            case "clearaccounttype":
                                Log(
                                    "Clearing AccountType. Next run will update it with currently found value.",
                                    BasicLogger.LogLevels.Info);
                                LocalDataStore.SetStringValue("AccountType", "");

                                UploadOption("AccountType");

                                write_local_datastore = true;

                                break;

                            // FORCE is set and run times are cleared only when the mode actually
                            // changes. Worked case: a stored "0" or "" becomes "1" and forces the
                            // next scan. A stored "1" is left as is and nothing is forced.
                            case "justintime":
                            case "jit":
                                if (LocalDataStore.GetStringValue("JustInTime") != "1")
                                {
                                    reset_all_last_run_times = true;
                                    LocalDataStore.SetStringValue("FORCE", "1");
                                }

                                LocalDataStore.SetStringValue("JustInTime", "1");

                                UploadOption("JustInTime");
                                write_local_datastore = true;

                                break;

                            // The mirror of jit: switching to "0" forces a fresh scan unless the
                            // stored value is already "0".
                            case "static":
                            case "notjit":
                            case "notjustintime":
                            case "managed":
                                if (LocalDataStore.GetStringValue("JustInTime") != "0")
                                {
                                    reset_all_last_run_times = true;
                                    LocalDataStore.SetStringValue("FORCE", "1");
                                }

                                LocalDataStore.SetStringValue("JustInTime", "0");

                                UploadOption("JustInTime");
                                write_local_datastore = true;

                                break;

                            // Only the stored DirectScan flag changes here. The running agent
                            // reads it on its next scan, as the log line tells the user.
                            case "spawnscan":
                                LocalDataStore.SetStringValue("DirectScan", "0");
                                Log("TelreriaDomainService scan style change will take effect on the next scan.",
                                    BasicLogger.LogLevels.Info);

                                UploadOption("DirectScan");
                                break;

                            case "directscan":
                                LocalDataStore.SetStringValue("DirectScan", "1");
                                Log("TelreriaDomainService scan style change will take effect on the next scan.",
                                    BasicLogger.LogLevels.Info);
                                Log("This type of scan has known issues and is NOT recommended",
                                    BasicLogger.LogLevels.Info);

                                UploadOption("DirectScan");
                                break;

                            // Changes the in-memory host address for the rest of this process and
                            // stores it as CentralHostAddress. "reset" in any case restores the
                            // address captured in default_host and removes the stored value before
                            // the upload.
                            case "host":
                            case "centralhostaddress":
                            case "techidhostaddress":
                                if (args.Length <= i + 1)
                                {
                                    throw new Exception("Missing {host} after " + arg + " on commandline");
                                }

                                string host = args[++i];
                                if (host.ToLower() == "reset")
                                {
                                    Consts.TechIDHostAddress = default_host;
                                    LocalDataStore.RemoveStringValue("CentralHostAddress");
                                }
                                else
                                {
                                    Consts.TechIDHostAddress = host;
                                    LocalDataStore.SetStringValue("CentralHostAddress", Consts.TechIDHostAddress);
                                }

                                UploadOption("CentralHostAddress");
                                break;

                            case "domain":
                                if (args.Length <= i + 1)
                                {
                                    throw new Exception("Missing {domain} after " + arg + " on commandline");
                                }

                                string domain_string = args[++i];

                                // Rejects directory-style input: "DC=corp,DC=local" fails on both
                                // "dc=" and the comma, while "corp.local" passes. The check runs
                                // before the reset test, which is unaffected because "reset"
                                // contains neither.
                                if (domain_string.ToLower().Contains("dc=") || domain_string.ToLower().Contains(","))
                                {
                                    throw new Exception(arg + " bad format (" + domain_string +
                                                        ") on commandline");
                                }

                                if (domain_string.ToLower() == "reset")
                                {
                                    LocalDataStore.SetStringValue("Domain", "");
                                }
                                else
                                {
                                    LocalDataStore.SetStringValue("Domain", domain_string);
                                }

                                UploadOption("Domain");
                                break;

                            case "ou":
                                if (args.Length <= i + 1)
                                {
                                    throw new Exception("Missing {OU} after " + arg + " on commandline");
                                }

                                string ou = args[++i];

                                // Spaces are removed and the text lowercased before the test, so
                                // "OU = Techs, DC = corp" is still caught by "=" and the comma. A
                                // plain name like "Techs" is accepted and stored exactly as typed.
                                string ou_test = ou.Replace(" ", "").ToLower();
                                if (ou_test.Contains("=") || ou_test.Contains(",") || ou_test.Contains("dc="))
                                {
                                    throw new Exception("OU appears to be of the wrong format (" + ou +
                                                        "). It should be the name of the OU to create or use. Please see the documentation for an example.");
                                }

                                if (ou.ToLower() == "reset")
                                {
                                    LocalDataStore.SetStringValue("OU", "");
                                }
                                else
                                {
                                    LocalDataStore.SetStringValue("OU", ou);
                                }

                                UploadOption("OU");
                                write_local_datastore = true;

                                break;
                            // This case and the username, displayname and company cases share one
                            // shape: "reset" in any case stores an empty string, any other value
                            // is stored untrimmed, and the option is then uploaded.
                            case "accountdescription":
                                if (args.Length <= i + 1)
                                {
                                    throw new Exception("Missing {AccountDescription} after " + arg +
                                                        " on commandline");
                                }

                                string accountdescription = args[++i];

                                if (accountdescription.ToLower() == "reset")
                                {
                                    LocalDataStore.SetStringValue("AccountDescription", "");
                                }
                                else
                                {
                                    LocalDataStore.SetStringValue("AccountDescription", accountdescription);
                                }

                                UploadOption("AccountDescription");
                                write_local_datastore = true;

                                break;

                            case "username":
                                if (args.Length <= i + 1)
                                {
                                    throw new Exception("Missing {UserNameFormat} after " + arg + " on commandline");
                                }

                                string username = args[++i];

                                if (username.ToLower() == "reset")
                                {
                                    LocalDataStore.SetStringValue("UserName", "");
                                }
                                else
                                {
                                    LocalDataStore.SetStringValue("UserName", username);
                                }

                                UploadOption("UserName");
                                write_local_datastore = true;

                                break;

                            case "displayname":
                                if (args.Length <= i + 1)
                                {
                                    throw new Exception("Missing {DisplayNameFormat} after " + arg +
                                                        " on commandline");
                                }

                                string displayname = args[++i];

                                if (displayname.ToLower() == "reset")
                                {
                                    LocalDataStore.SetStringValue("DisplayName", "");
                                }
                                else
                                {
                                    LocalDataStore.SetStringValue("DisplayName", displayname);
                                }

                                UploadOption("DisplayName");
                                write_local_datastore = true;

                                break;

                            case "company":
                                if (args.Length <= i + 1)
                                {
                                    throw new Exception("Missing {CompanyFormat} after " + arg + " on commandline");
                                }

                                string company = args[++i];

                                if (company.ToLower() == "reset")
                                {
                                    LocalDataStore.SetStringValue("Company", "");
                                }
                                else
                                {
                                    LocalDataStore.SetStringValue("Company", company);
                                }

                                UploadOption("Company");
                                write_local_datastore = true;

                                break;

                            // Prints the raw value of one name in the current category. If
                            // ConvertStringToDateTimeString returns a non-empty reading of it,
                            // that reading is appended in parentheses, in the form "name": "value"
                            // (converted).
                            case "showoption":
                                if (args.Length <= i + 1)
                                {
                                    throw new Exception("Missing {item} after " + arg + " on commandline");
                                }

                                string showitem = args[++i];
                                var show = LocalDataStore.GetStringValue(showitem);
                                string showtime = LocalDataStore.ConvertStringToDateTimeString(show);
                                Console.WriteLine("\"" + showitem + "\": \"" + show + "\" " +
                                                  (string.IsNullOrEmpty(showtime) ? "" : "(" + showtime + ")"));

                                break;

                            // Builds one dictionary per section, keyed by section title, and
                            // prints them all as a single pretty JSON document. Sections are
                            // written in this order: root, each DomainService instance, each
                            // SharedUser, updater, service state, login and elevation. The case
                            // finishes with the base category back at the root.
                            case "show":
                            {
                                LocalDataStore.SetBaseCategory("");
                                Dictionary<string, Dictionary<string, string>> show_json =
                                    new Dictionary<string, Dictionary<string, string>>();

                                Dictionary<string, string> show_default_instance =
                                    new Dictionary<string, string>();
                                show_json.Add("TechIDAgent Default Instance", show_default_instance);
                                var values = LocalDataStore.GetStringNamesAndValues("");
                                // Values are sorted by name so the printed order is stable. Any
                                // value whose converted form is non-empty is shown as "raw
                                // (converted)".
                                values.Sort(delegate(Tuple<string, string> a, Tuple<string, string> b) { return a.Item1.CompareTo(b.Item1); });
                                foreach (var tuple in values)
                                {
                                    string converted = LocalDataStore.ConvertStringToDateTimeString(tuple.Item2);
                                    show_default_instance.Add(tuple.Item1,
                                        tuple.Item2 + (converted != "" ? " (" + converted + ")" : ""));
                                }

                                // Only reports whether a key is present; the key text itself is
                                // never put into the output. A stored value already named
                                // DomainPrivateKey would make this Dictionary.Add throw for the
                                // duplicate key.
                                if (String.IsNullOrEmpty(new DomainKeyHelper().DomainPrivateKey))
                                {
                                    show_default_instance.Add("DomainPrivateKey", "NOT set");
                                }
                                else
                                {
                                    show_default_instance.Add("DomainPrivateKey", "set");
                                }

                                LocalDataStore.SetBaseCategory("DomainService");
                                List<string> show_instances = LocalDataStore.GetCategories("");
                                show_instances.Sort();
                                foreach (string instance in show_instances)
                                {
                                    LocalDataStore.SetBaseCategory("DomainService\\" + instance);

                                    Dictionary<string, string> show_instance =
                                        new Dictionary<string, string>();
                                    show_json.Add("TechIDAgent Instance:" + instance, show_instance);

                                    values = LocalDataStore.GetStringNamesAndValues("");
                                    values.Sort(delegate(Tuple<string, string> a, Tuple<string, string> b) { return a.Item1.CompareTo(b.Item1); });
                                    foreach (var tuple in values)
                                    {
                                        string converted = LocalDataStore.ConvertStringToDateTimeString(tuple.Item2);
                                        show_instance.Add(tuple.Item1,
                                            tuple.Item2 + (converted != "" ? " (" + converted + ")" : ""));
                                    }

                                    if (String.IsNullOrEmpty(new DomainKeyHelper().DomainPrivateKey))
                                    {
                                        show_instance.Add("DomainPrivateKey", "NOT set");
                                    }
                                    else
                                    {
                                        show_instance.Add("DomainPrivateKey", "set");
                                    }
                                }

                                LocalDataStore.SetBaseCategory("SharedUser");

                                List<string> show_shared_users = LocalDataStore.GetCategories("");
                                show_shared_users.Sort();

                                foreach (string shared_user in show_shared_users)
                                {
                                    LocalDataStore.SetBaseCategory("SharedUser\\" + shared_user);

                                    Dictionary<string, string> show_sharedUser =
                                        new Dictionary<string, string>();
                                    show_json.Add("SharedUser Instance:" + shared_user, show_sharedUser);

                                    values = LocalDataStore.GetStringNamesAndValues("");
                                    values.Sort(delegate(Tuple<string, string> a, Tuple<string, string> b) { return a.Item1.CompareTo(b.Item1); });
                                    foreach (var tuple in values)
                                    {
                                        string converted = LocalDataStore.ConvertStringToDateTimeString(tuple.Item2);
                                        show_sharedUser.Add(tuple.Item1,
                                            tuple.Item2 + (converted != "" ? " (" + converted + ")" : ""));
                                    }

                                    if (String.IsNullOrEmpty(new DomainKeyHelper().DomainPrivateKey))
                                    {
                                        show_sharedUser.Add("DomainPrivateKey", "NOT set");
                                    }
                                    else
                                    {
                                        show_sharedUser.Add("DomainPrivateKey", "set");
                                    }
                                }

                                LocalDataStore.SetBaseCategory(Consts.LocalDataStoreLocation.Updater);
                                Dictionary<string, string> updater_options = new Dictionary<string, string>();
                                show_json.Add("Options for Updater", updater_options);

                                values = LocalDataStore.GetStringNamesAndValues("");
                                values.Sort(delegate (Tuple<string, string> a, Tuple<string, string> b) { return a.Item1.CompareTo(b.Item1); });

                                foreach (var tuple in values)
                                {
                                    string converted = LocalDataStore.ConvertStringToDateTimeString(tuple.Item2);
                                    updater_options.Add(tuple.Item1,
                                        tuple.Item2 + (converted != "" ? " (" + converted + ")" : ""));
                                }

                                Dictionary<string, string> service_opts = new Dictionary<string, string>();
                                show_json.Add("Options for Service (TechIDAgent)", service_opts);

                                // Service state is queried live instead of read from the store. A
                                // null Status is shown as an empty string.
                                ServiceHelper sh = new ServiceHelper("TechIDAgent", ServiceTechIDAgent.BasicLogger);
                                service_opts.Add("Service installed", string.Format("{0}", sh.IsInstalled()));
                                service_opts.Add("Service status", sh.Status() ?? "");

                                Dictionary<string, string> login_options = new Dictionary<string, string>();
                                show_json.Add("Options for TechIDLogin", login_options);

                                LocalDataStore.SetBaseCategory(Consts.LocalDataStoreLocation.Login);

                                values = LocalDataStore.GetStringNamesAndValues("");
                                values.Sort(delegate (Tuple<string, string> a, Tuple<string, string> b) { return a.Item1.CompareTo(b.Item1); });

                                foreach (var tuple in values)
                                {
                                    string converted = LocalDataStore.ConvertStringToDateTimeString(tuple.Item2);
                                    login_options.Add(tuple.Item1,
                                        tuple.Item2 + (converted != "" ? " (" + converted + ")" : ""));
                                }

                                // Registration of the credential-provider classes is checked on
                                // the system directly, so it reflects reality even when stored
                                // options say otherwise.
                                login_options.Add("Manual provider registered", UACInfo.IsRegisteredWCPClass(Assemblies.Manual) ? "yes" : "no");
                                login_options.Add("Login provider registered", UACInfo.IsRegisteredWCPClass(Assemblies.Login) ? "yes" : "no");

                                Dictionary<string, string> elevate_options = new Dictionary<string, string>();
                                show_json.Add("Options for DorriRia", elevate_options);

                                LocalDataStore.SetBaseCategory(Consts.LocalDataStoreLocation.Elevate);

                                values = LocalDataStore.GetStringNamesAndValues("");
                                values.Sort(delegate (Tuple<string, string> a, Tuple<string, string> b) { return a.Item1.CompareTo(b.Item1); });

                                foreach (var tuple in values)
                                {
                                    string converted = LocalDataStore.ConvertStringToDateTimeString(tuple.Item2);
                                    elevate_options.Add(tuple.Item1,
                                        tuple.Item2 + (converted != "" ? " (" + converted + ")" : ""));
                                }

                                elevate_options.Add("Elevate provider registered", UACInfo.IsRegisteredWCPClass(Assemblies.Elevate) ? "yes" : "no");

                                Console.WriteLine(JSON.SerializePretty(show_json));

                                LocalDataStore.SetBaseCategory("");
                            }
                            break;

                            // The level is stored without validation and then reloaded at once, so
                            // log calls later in this same run already use it.
                            case "loglevel":
                                if (args.Length <= i + 1)
                                {
                                    throw new Exception("Missing {loglevel} after " + arg + " on commandline");
                                }

                                string loglevel = args[++i];

                                LocalDataStore.SetStringValue("LogLevel", loglevel);

                                ServiceTechIDAgent.RetrieveLogLevel();

                                UploadOption("LogLevel");

                                write_local_datastore = true;

                                break;

                            case "hourtorun":
                                if (args.Length <= i + 1)
                                {
                                    throw new Exception("Missing {hourtorun} after " + arg + " on commandline");
                                }

                                string hourstorun = args[++i];

                                // Accepts a comma- or space-separated list: "3, 15" splits into
                                // "3" and "15", both within 0-23. "25" throws. Only tokens that
                                // parse as integers are range-checked, and the original string,
                                // not the parsed hours, is stored. The error text uses args[i -
                                // 1], which is the keyword, because i has already moved onto the
                                // value.
                                foreach (string hourtorun in hourstorun.Split(new char[] {',', ' '},
                                    StringSplitOptions.RemoveEmptyEntries))
                                {
                                    int hour = 0;
                                    if (int.TryParse(hourtorun, out hour))
                                    {
                                        if (hour < 0 || hour >= 24)
                                        {
                                            throw new Exception(args[i - 1] +
                                                                " outside acceptable range (0-23) on commandline");
                                        }
                                    }
                                }

                                LocalDataStore.SetStringValue("HourToRun", hourstorun);

                                UploadOption("HourToRun");

                                write_local_datastore = true;

                                break;


                            // Exact lowercase "reset" clears the value. Otherwise the number must
                            // be 8 to 128 inclusive: 8 is stored and 7 throws. Text that is not a
                            // number writes nothing, but the currently stored value is still
                            // uploaded below.
                            case "passwordlength":
                                if (args.Length <= i + 1)
                                {
                                    throw new Exception("Missing {passwordlength} after " + arg + " on commandline");
                                }

                                string passwordlength = args[++i];
                                if (passwordlength == "reset")
                                {
                                    LocalDataStore.SetStringValue("PasswordLength", "");
                                }
                                else
                                {
                                    int length = 0;
                                    if (int.TryParse(passwordlength, out length))
                                    {
                                        if (length >= 8 && length <= 128)
                                        {
                                            LocalDataStore.SetStringValue("PasswordLength", passwordlength);
                                        }
                                        else
                                        {
                                            throw new Exception(args[i - 1] +
                                                                " outside acceptable range (8-128) on commandline");
                                        }
                                    }
                                }

                                UploadOption("PasswordLength");

                                write_local_datastore = true;

                                break;


                            // Accepts 2 to 20 words inclusive. A valid count also switches
                            // PasswordStyle to "word", though only PasswordWordCount is uploaded
                            // here.
                            case "passwordwordcount":
                                if (args.Length <= i + 1)
                                {
                                    throw new Exception("Missing {wordcount} after " + arg + " on commandline");
                                }

                                string passwordwordcount = args[++i];
                                if (passwordwordcount == "reset")
                                {
                                    LocalDataStore.SetStringValue("PasswordWordCount", "");
                                }
                                else
                                {
                                    int wordcount = 0;
                                    if (int.TryParse(passwordwordcount, out wordcount))
                                    {
                                        if (wordcount >= 2 && wordcount <= 20)
                                        {
                                            LocalDataStore.SetStringValue("PasswordWordCount", passwordwordcount);
                                            LocalDataStore.SetStringValue("PasswordStyle", "word");
                                        }
                                        else
                                        {
                                            throw new Exception(args[i - 1] +
                                                                " outside acceptable range (2-20) on commandline");
                                        }
                                    }
                                }

                                UploadOption("PasswordWordCount");

                                write_local_datastore = true;

                                break;

                            // The three password-style keywords store "word", "random" or
                            // "default" in the current category and upload the new style.
                            case "usewordlistpassword":
                                LocalDataStore.SetStringValue("PasswordStyle", "word");

                                UploadOption("PasswordStyle");

                                write_local_datastore = true;

                                break;

                            case "userandompassword":
                                LocalDataStore.SetStringValue("PasswordStyle", "random");

                                UploadOption("PasswordStyle");

                                write_local_datastore = true;

                                break;

                            case "usedefaultpassword":
                                LocalDataStore.SetStringValue("PasswordStyle", "default");

                                UploadOption("PasswordStyle");

                                write_local_datastore = true;

                                break;

                            // "1" turns the setting on. allowlongnames stores an empty string
                            // instead of "0".
                            case "forceshortnames":
                                LocalDataStore.SetStringValue("ForceShortNames", "1");

                                UploadOption("ForceShortNames");

                                write_local_datastore = true;

                                break;

                            case "allowlongnames":
                                LocalDataStore.SetStringValue("ForceShortNames", "");

                                UploadOption("ForceShortNames");

                                write_local_datastore = true;

                                break;

                            // RunAfterMiss "1" and runinwindow's "0" are the two values this flag
                            // takes from the command line.
                            case "runaftermiss":
                                LocalDataStore.SetStringValue("RunAfterMiss", "1");

                                UploadOption("RunAfterMiss");

                                write_local_datastore = true;

                                break;

                            case "runinwindow":
                                LocalDataStore.SetStringValue("RunAfterMiss", "0");

                                UploadOption("RunAfterMiss");
                                write_local_datastore = true;

                                break;

                            // Compares this executable's version with the Version stored in the
                            // current category. An earlier "instance" argument can change which
                            // category that is. An empty or equal stored value prints only the
                            // bare version; any other prints both.
                            case "version":
                                {

                                    string current_version = Consts.Version;
                                    string write_version = LocalDataStore.GetStringValue("Version");
                                    if (write_version == "" || write_version == current_version)
                                    {
                                        Console.WriteLine(Consts.Version);
                                    }
                                    else
                                    {
                                        // user used the instance paramater to alter which section the version is being retrieved from
                                        Console.WriteLine("This executable is version: " + Consts.Version);
                                        Console.WriteLine("The last run was version: " + (write_version == "" ? " unknown " : write_version));
                                    }
                                }
                                break;

                            case "build_version":
                                Console.WriteLine(Consts.BaseVersionString);
                                break;

                            // The window opens in the second pass, after any install, start or
                            // scan requested on the same command line.
                            case "gui":
                                call_gui = true;
                                write_local_datastore = true;
                                break;

                            case "hideonloginscreen":
                                LocalDataStore.SetStringValue("HideUserNamesOnLogin", "1");

                                UploadOption("HideUserNamesOnLogin");
                                write_local_datastore = true;

                                break;

                            case "showonloginscreen":
                                LocalDataStore.SetStringValue("HideUserNamesOnLogin", "0");

                                UploadOption("HideUserNamesOnLogin");

                                write_local_datastore = true;

                                break;

                            // The name is trimmed and becomes the base category for every later
                            // argument. FixSpacingInNames runs over the SharedUser categories
                            // before the lookup. UserName is always overwritten, and RunAfterMiss
                            // defaults to "1" only when it has no value yet.
                            case "shareduser":
                                if (args.Length <= i + 1)
                                {
                                    throw new Exception("Missing {username} after " + arg + " on commandline");
                                }

                                string input_username = args[++i].Trim();
                                string temp_username;

                                LocalDataStore.FixSpacingInNames("SharedUser");

                                LocalDataStore.SetBaseCategory("SharedUser\\" + input_username);

                                temp_username = LocalDataStore.GetStringValue("UserName");
                                LocalDataStore.SetStringValue("UserName", input_username);

                                if (LocalDataStore.GetStringValue("RunAfterMiss") == "")
                                {
                                    LocalDataStore.SetStringValue("RunAfterMiss", "1");
                                }

                                // The account lookup happens only while ExistanceConfirmed is
                                // empty. A missing account is logged as fatal but throws nothing
                                // and stores nothing, so it is checked again the next time this
                                // argument is given.
                                if (LocalDataStore.GetStringValue("ExistanceConfirmed") == "")
                                {
                                    SharedUser new_su = new SharedUser(input_username, new List<Telreria.RESTData.Tech>());

                                    if (new_su.UserExists())
                                    {
                                        LocalDataStore.SetStringValue("ExistanceConfirmed", "Yes");
                                        Log("Found user (" + input_username + ")", BasicLogger.LogLevels.Info);

                                    }
                                    else
                                    {
                                        Log("ERROR: User (" + input_username + ") does not exist. No account will be controled by this shareduser instance", BasicLogger.LogLevels.Fatal);
                                    }
                                }

                                // Uploads run only when the stored UserName was different or
                                // absent. A new category has no UserName, so the defaults are
                                // sent; repeating the same name in a different case, such as
                                // "Admin" then "admin", skips them. Passing false keeps a missing
                                // ClientGuid from aborting the rest of the arguments.
                                if ((temp_username?.ToLower() ?? "") != input_username.ToLower())
                                {
                                    UploadOption("RunAfterMiss", false);
                                    UploadOption("ExistanceConfirmed", false);
                                }

                                break;

                            // Applies to whatever category is current. The root has an empty
                            // category name, so it is reported as "Default Unique User".
                            case "donotrun":
                                LocalDataStore.SetStringValue("DoNotRun", "1");
                                string not_run_category = LocalDataStore.GetBaseCategory();
                                if (not_run_category == "")
                                {
                                    not_run_category = "Default Unique User";
                                }

                                Log("Instance (" + not_run_category + ") set to NOT run", BasicLogger.LogLevels.Info);
                                UploadOption("DoNotRun");
                                write_local_datastore = true;

                                break;

                            case "dorun":
                            {
                                LocalDataStore.SetStringValue("DoNotRun", "0");
                                string run_category = LocalDataStore.GetBaseCategory();
                                if (run_category == "")
                                {
                                    run_category = "Default Unique User";
                                }

                                Log("Instance (" + run_category + ") set to run", BasicLogger.LogLevels.Info);
                                UploadOption("DoNotRun");

                                write_local_datastore = true;
                            }
                            break;

                            // Turns off only the root instance: the current category is saved, the
                            // root is marked DoNotRun, and the saved category is restored, so
                            // later arguments still target the instance chosen before.
                            case "lamsonly":
                            {
                                string currentCategory = LocalDataStore.GetBaseCategory();
                                LocalDataStore.ResetBaseCategory();
                                LocalDataStore.SetStringValue("DoNotRun", "1");
                                Log("Instance (Default Unique User) set to NOT run, other instances will still run",
                                    BasicLogger.LogLevels.Info);
                                LocalDataStore.SetBaseCategory(currentCategory);

                                UploadOption("DoNotRun");
                            }
                            break;

                            // Only stores or removes the NoArgIsService flag; nothing in this
                            // method reads it.
                            case "noargisservice":
                                LocalDataStore.SetStringValue("NoArgIsService", "1");
                                break;

                            case "checkargsforservice":
                                LocalDataStore.RemoveStringValue("NoArgIsService");
                                break;

                            case "autologon":
                                LocalDataStore.SetStringValue("AutoLogon", "1");
                                UploadOption("AutoLogon");
                                break;

                            case "removeautologon":
                                LocalDataStore.SetStringValue("AutoLogon", "0");
                                UploadOption("AutoLogon");
                                break;

                            case "servicename":
                                if (args.Length <= i + 1)
                                {
                                    throw new Exception("Missing {servicename} after " + arg + " on commandline");
                                }

                                string servicename = args[++i];
                                LocalDataStore.SetStringValue("ServiceName", servicename);
                                UploadOption("ServiceName");
                                write_local_datastore = true;
                                break;

                            case "removeservicename":
                                LocalDataStore.RemoveStringValue("ServiceName");
                                break;

                            // Writes the domain private key in clear text to the console between
                            // two dashed lines.
                            case "showdomainprivatekey":
                                Console.WriteLine("DomainPrivateKey:");
                                Console.WriteLine("-----");
                                Console.WriteLine(new DomainKeyHelper().DomainPrivateKey);
                                Console.WriteLine("-----");
                                break;

                            // The key is handed to DomainKeyHelper rather than the option store.
                            // This command line is one of those kept out of the log.
                            case "setdomainprivatekey":
                                if (args.Length <= i + 1)
                                {
                                    throw new Exception("Missing {key} after " + arg + " on commandline");
                                }

                                string security_key_string = args[++i];

                                Log("Setting DomainPrivateKey ...", BasicLogger.LogLevels.Info);
                                new DomainKeyHelper().DomainPrivateKey = security_key_string;

                                break;

                            case "export":
                            case "import":
                                break;

                            // The value is cleared, uploaded and logged immediately; no service
                            // restart is requested.
                            case "clearmsdssupportedencryptiontypes":
                                LocalDataStore.SetStringValue("msDSSupportedEncryptionTypes", "");
                                UploadOption("msDSSupportedEncryptionTypes");
                                Log("Cleared msDSSupportedEncryptionTypes", BasicLogger.LogLevels.Info);
                                break;

                            case "setmsdssupportedencryptiontypes":
                                if (args.Length <= i + 1)
                                {
                                    throw new Exception("Missing {password} after " + arg + " on commandline");
                                }

                                string newval = args[++i];
                                LocalDataStore.SetStringValue("msDSSupportedEncryptionTypes", newval);
                                UploadOption("msDSSupportedEncryptionTypes");
                                Log("Set msDSSupportedEncryptionTypes to " + newval, BasicLogger.LogLevels.Info);
                                break;

                            // The three sensitive-account keywords store "", "1" or "0" under
                            // SensativeAccount, upload it and log the new state.
                            case "clearsensitiveaccount":
                                LocalDataStore.SetStringValue("SensativeAccount", "");
                                UploadOption("SensativeAccount");
                                Log("Cleared SensativeAccount", BasicLogger.LogLevels.Info);
                                break;

                            case "setsensitiveaccount":
                                LocalDataStore.SetStringValue("SensativeAccount", "1");
                                UploadOption("SensativeAccount");
                                Log("Set SensativeAccount to 1", BasicLogger.LogLevels.Info);
                                break;

                            case "setnotsensitiveaccount":
                                LocalDataStore.SetStringValue("SensativeAccount", "0");
                                UploadOption("SensativeAccount");
                                Log("Set SensativeAccount to 0", BasicLogger.LogLevels.Info);
                                break;

                            // agentgroup, leaf and guaranteedright share one shape: exact
                            // lowercase "reset" stores an empty string, and any other value is
                            // trimmed before it is stored and uploaded.
                            case "agentgroup":
                                if (args.Length <= i + 1)
                                {
                                    throw new Exception("Missing {agentgroup} after " + arg + " on commandline");
                                }

                                string agentgroup = args[++i];

                                if (agentgroup == "reset")
                                {
                                    LocalDataStore.SetStringValue("AgentGroup", "");
                                }
                                else
                                {
                                    LocalDataStore.SetStringValue("AgentGroup", agentgroup.Trim());
                                }

                                UploadOption("AgentGroup");

                                write_local_datastore = true;

                                break;

                            case "leaf":
                                if (args.Length <= i + 1)
                                {
                                    throw new Exception("Missing {path} after " + arg + " on commandline");
                                }

                                string leafpath = args[++i];

                                if (leafpath == "reset")
                                {
                                    LocalDataStore.SetStringValue("Leaf", "");
                                }
                                else
                                {
                                    LocalDataStore.SetStringValue("Leaf", leafpath.Trim());
                                }

                                UploadOption("Leaf");

                                write_local_datastore = true;

                                break;

                            case "guaranteedright":
                                if (args.Length <= i + 1)
                                {
                                    throw new Exception("Missing {key} after " + arg + " on commandline");
                                }

                                string key_path = args[++i];

                                if (key_path == "reset")
                                {
                                    LocalDataStore.SetStringValue("GuaranteedRight", "");
                                }
                                else
                                {
                                    LocalDataStore.SetStringValue("GuaranteedRight", key_path.Trim());
                                }

                                UploadOption("GuaranteedRight");

                                write_local_datastore = true;

                                break;


                            // Stops the service immediately instead of through the flag. It then
                            // removes DomainGuid and the domain private key from the root, from
                            // every DomainService instance and from every SharedUser. Shared users
                            // also lose ExistanceConfirmed, so each account is looked up again on
                            // the next run. It ends with the base category at the root.
                            case "sysprep":
                                StopMe();
                                LocalDataStore.SetBaseCategory("");

                                Console.WriteLine("SysPrepping:");
                                Console.WriteLine("");
                                Console.WriteLine("sysprep for default DomainService");

                                LocalDataStore.RemoveStringValue("DomainGuid");
                                new DomainKeyHelper().DomainPrivateKey = "";

                                Console.WriteLine("End Instance sysprep");
                                Console.WriteLine("");

                                LocalDataStore.SetBaseCategory("DomainService");
                                List<string> sysprep_instances = LocalDataStore.GetCategories("");
                                sysprep_instances.Sort();

                                foreach (string instance in sysprep_instances)
                                {
                                    Console.WriteLine("sysprep for DomainService Instance: " + instance);
                                    LocalDataStore.SetBaseCategory("DomainService\\" + instance);

                                    LocalDataStore.RemoveStringValue("DomainGuid");
                                    new DomainKeyHelper().DomainPrivateKey = "";

                                    Console.WriteLine("End Instance sysprep");
                                    Console.WriteLine("");
                                }

                                LocalDataStore.SetBaseCategory("SharedUser");
                                List<string> sysprep_shared_users = LocalDataStore.GetCategories("");
                                sysprep_shared_users.Sort();
                                foreach (string shared_user in sysprep_shared_users)
                                {
                                    Console.WriteLine("sysprep for SharedUser: " + shared_user);
                                    LocalDataStore.SetBaseCategory("SharedUser\\" + shared_user);

                                    LocalDataStore.RemoveStringValue("ExistanceConfirmed");

                                    LocalDataStore.RemoveStringValue("DomainGuid");
                                    new DomainKeyHelper().DomainPrivateKey = "";

                                    Console.WriteLine("End SharedUser sysprep");
                                    Console.WriteLine("");
                                }

                                Console.WriteLine("End of sysprep");

                                LocalDataStore.SetBaseCategory("");

                                break;

                            // Takes two values in order, the tech name and then the second factor;
                            // either one missing throws. The request goes to the host at once, and
                            // failures are printed, not thrown.
                            case "settechsecondfactor":
                                if (args.Length <= i + 1)
                                {
                                    throw new Exception("Missing {tech} after " + arg + " on commandline");
                                }
                                string tech_name = args[++i];
                                if (args.Length <= i + 1)
                                {
                                    throw new Exception("Missing {secondfactor} after " + arg + " on commandline");
                                }
                                string second_factor = args[++i];

                                SetSecondFactor(tech_name, second_factor);
                                break;
                            // runupdater only runs the updater in the second pass. forceupdater
                            // also passes true to CheckAndDoUpdate.
                            case "runupdater":
                                force_updater = true;
                                break;
                            case "forceupdater":
                                force_updater = true;
                                force_update_and_exit = true;
                                break;
                            // The updater's flag lives in its own category. Afterwards the base
                            // category returns to the root, not to any instance chosen earlier;
                            // every case below that switches categories this way does the same.
                            case "donotupdate":
                                LocalDataStore.SetBaseCategory(Consts.LocalDataStoreLocation.Updater);
                                LocalDataStore.SetStringValue("DoNotUpdate", "1");
                                LocalDataStore.SetBaseCategory("");
                                
                                UploadOption(Consts.LocalDataStoreLocation.Updater + ".DoNotUpdate");
                                
                                Log("Set DoNotUpdate to 1", BasicLogger.LogLevels.Info);

                                break;
                            case "doupdate":
                                LocalDataStore.SetBaseCategory(Consts.LocalDataStoreLocation.Updater);
                                LocalDataStore.SetStringValue("DoNotUpdate", "0");
                                LocalDataStore.SetBaseCategory("");
                                
                                UploadOption(Consts.LocalDataStoreLocation.Updater + ".DoNotUpdate");

                                Log("Set DoNotUpdate to 0", BasicLogger.LogLevels.Info);

                                break;

                            case "stability":
                                if (args.Length <= i + 1)
                                {
                                    throw new Exception("Missing {stability} after " + arg + " on commandline");
                                }
                                string stability = args[++i];

                                // The value must pass Consts.ReleaseStability.Valid, or argument
                                // processing stops with an error before anything is stored.
                                if (!Consts.ReleaseStability.Valid(stability))
                                {
                                    throw new Exception("Invalid stability value \"" + stability + "\"");
                                }

                                LocalDataStore.SetBaseCategory(Consts.LocalDataStoreLocation.Updater);
                                LocalDataStore.SetStringValue("Stability", stability);
                                LocalDataStore.SetBaseCategory("");
                                
                                UploadOption(Consts.LocalDataStoreLocation.Updater + ".stability");
                                
                                Log("Set Stability to " + stability, BasicLogger.LogLevels.Info);

                                break;
                            case "logintile":
                                LocalDataStore.SetBaseCategory(Consts.LocalDataStoreLocation.Login);
                                LocalDataStore.SetStringValue("LoginTile", "yes");
                                LocalDataStore.SetBaseCategory("");

                                UploadOption(Consts.LocalDataStoreLocation.Login + ".LoginTile");

                                break;
                            case "nologintile":
                                LocalDataStore.SetBaseCategory(Consts.LocalDataStoreLocation.Login);
                                LocalDataStore.SetStringValue("LoginTile", "no");
                                LocalDataStore.SetBaseCategory("");

                                UploadOption(Consts.LocalDataStoreLocation.Login + ".LoginTile");

                                break;

                            // "reset" stores an empty agent GUID. Any other value must pass
                            // Guid.Parse.
                            case "loginagentguid":
                                if (args.Length <= i + 1)
                                {
                                    throw new Exception("Missing {agentguid} after " + arg + " on commandline");
                                }
                                try
                                {
                                    string agentguid = args[++i];
                                    if (agentguid == "reset")
                                    {
                                        agentguid = "";
                                    }
                                    else
                                    {
                                        Guid guid = Guid.Parse(agentguid);
                                    }

                                    LocalDataStore.SetBaseCategory(Consts.LocalDataStoreLocation.Login);
                                    LocalDataStore.SetStringValue("ToDomainGuid", agentguid);
                                    LocalDataStore.SetBaseCategory("");

                                    UploadOption(Consts.LocalDataStoreLocation.Login + ".ToDomainGuid");
                                }
                                catch (FormatException fe)
                                {
                                    Log("Guid is invalid: " + fe.Message, BasicLogger.LogLevels.Info);
                                }
                                catch (Exception)
                                {
                                    throw;
                                }

                                break;

                            case "loginagentname":
                                if (args.Length <= i + 1)
                                {
                                    throw new Exception("Missing {agentname} after " + arg + " on commandline");
                                }

                                string agentname = args[++i];

                                LocalDataStore.SetBaseCategory(Consts.LocalDataStoreLocation.Login);
                                LocalDataStore.SetStringValue("ToDomainName", agentname);
                                LocalDataStore.SetBaseCategory("");

                                UploadOption(Consts.LocalDataStoreLocation.Login + ".ToDomainName");

                                break;

                            case "loginforceazuread":
                                if (args.Length <= i + 1)
                                {
                                    throw new Exception("Missing {yes/no} after " + arg + " on commandline");
                                }

                                string yesorno = args[++i];

                                // The yes/no test ignores case, but the value is stored as typed,
                                // so "YES" is kept as "YES".
                                if (yesorno.ToLower() != "yes" && yesorno.ToLower() != "no")
                                {
                                    throw new Exception("Only {yes/no} allowed after " + arg + " on commandline");
                                }

                                LocalDataStore.SetBaseCategory(Consts.LocalDataStoreLocation.Login);
                                LocalDataStore.SetStringValue("ForceAzureAD", yesorno);
                                LocalDataStore.SetBaseCategory("");
                                
                                UploadOption(Consts.LocalDataStoreLocation.Login + ".ForceAzureAD");

                                break;

                            case "userpasswordtile":
                                LocalDataStore.SetBaseCategory(Consts.LocalDataStoreLocation.Login);
                                LocalDataStore.SetStringValue("UserPasswordTile", "yes");
                                LocalDataStore.SetBaseCategory("");
                                
                                UploadOption(Consts.LocalDataStoreLocation.Login + ".UserPasswordTile");
                                
                                break;

                            case "nouserpasswordtile":
                                LocalDataStore.SetBaseCategory(Consts.LocalDataStoreLocation.Login);
                                LocalDataStore.SetStringValue("UserPasswordTile", "no");
                                LocalDataStore.SetBaseCategory("");
                                
                                UploadOption(Consts.LocalDataStoreLocation.Login + ".UserPasswordTile");
                                
                                break;

                            // Turns both elevation options on together; nodorriria turns both off.
                            // The removelocaladmin pair below change only RemoveLocalAdmin.
                            case "dorriria":
                                LocalDataStore.SetBaseCategory(Consts.LocalDataStoreLocation.Elevate);
                                LocalDataStore.SetStringValue("UACElevate", "yes");
                                LocalDataStore.SetStringValue("RemoveLocalAdmin", "yes");
                                LocalDataStore.SetBaseCategory("");

                                UploadOption(Consts.LocalDataStoreLocation.Elevate + ".UACElevate");
                                UploadOption(Consts.LocalDataStoreLocation.Elevate + ".RemoveLocalAdmin");

                                break;

                            case "nodorriria":
                                LocalDataStore.SetBaseCategory(Consts.LocalDataStoreLocation.Elevate);
                                LocalDataStore.SetStringValue("UACElevate", "no");
                                LocalDataStore.SetStringValue("RemoveLocalAdmin", "no");
                                LocalDataStore.SetBaseCategory("");

                                UploadOption(Consts.LocalDataStoreLocation.Elevate + ".UACElevate");
                                UploadOption(Consts.LocalDataStoreLocation.Elevate + ".RemoveLocalAdmin");

                                break;

                            case "removelocaladmin":
                                LocalDataStore.SetBaseCategory(Consts.LocalDataStoreLocation.Elevate);
                                LocalDataStore.SetStringValue("RemoveLocalAdmin", "yes");
                                LocalDataStore.SetBaseCategory("");

                                UploadOption(Consts.LocalDataStoreLocation.Elevate + ".RemoveLocalAdmin");

                                break;

                            case "donotremovelocaladmin":
                                LocalDataStore.SetBaseCategory(Consts.LocalDataStoreLocation.Elevate);
                                LocalDataStore.SetStringValue("RemoveLocalAdmin", "no");
                                LocalDataStore.SetBaseCategory("");

                                UploadOption(Consts.LocalDataStoreLocation.Elevate + ".RemoveLocalAdmin");

                                break;

                            // Any unknown keyword throws, which stops processing at that point.
                            // Flags and values set by earlier arguments still stand.
                            default:
                                throw new Exception("Invalid commandline parameter \"" + arg + "\"");
                        }
                    }
                }
                catch (Exception e)
                {
                    // Logged as fatal and recorded in the exit code. Execution still falls through
                    // to the second pass.
                    Log("Error:" + e.Message, BasicLogger.LogLevels.Fatal);
                    has_error = true;
                }

                // Second pass. The flag checks run in this fixed order: updater, then stop,
                // uninstall, run-time reset, install and start, and only then the foreground scan,
                // credential provider and GUI.
                try
                {
                    if (force_updater)
                    {
                        Agent.Windows.VersionUpdater vu = new Agent.Windows.VersionUpdater("TechIDAgent");
                        vu.CheckAndDoUpdate(force_update_and_exit);
                    }
                    if (stop_me)
                    {
                        StopMe();
                    }
                    if (uninstall_me)
                    {
                        UninstallMe();
                    }
                    // The run times are removed from whichever category the last processed
                    // argument left current, not from every instance.
                    if (reset_all_last_run_times)
                    {
                        LocalDataStore.RemoveDateTimeValue("LastUpdateRunTime");
                        LocalDataStore.RemoveDateTimeValue("LastCheckRunTime");
                    }
                    if (install_me)
                    {
                        // An install failure adds to has_error, and later steps such as start
                        // still run.
                        has_error |= !InstallMe();
                    }
                    if (start_me)
                    {
                        StartMe();
                    }
                    if (cmdline)
                    {
                        CmdLineMain(force_scanno, run_one_scan);
                    }
                    if (credprovider)
                    {
                        CredProviderManager cpm = new CredProviderManager();
                        cpm.CmdLineCredProvider();
                    }
                    if (call_gui)
                    {
                        CallGUI();
                    }
                    // Removing LastCheckRunTime makes the next check due at once, so the new
                    // options are picked up at the next check instead of waiting out the normal
                    // interval.
                    if (write_local_datastore)
                    {
                        LocalDataStore.RemoveDateTimeValue("LastCheckRunTime");
                        Console.WriteLine("Options changes can take up to 1 hour to be applied and for tech account changes to occur.");
                        Console.WriteLine("Some options changes are only applied once a day.");
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("Error: " + e);
                    has_error = true;
                }
            }
            else
            {
                try
                {
                    // ServiceBase.Run blocks until the service stops. A failure here is printed
                    // but does not set has_error, so the exit code stays 0.
                    ServiceBase.Run(new DomainService.ServiceTechIDAgent());
                }
                catch (Exception e)
                {
                    Console.WriteLine("Error: " + e);
                }
            }

            if (has_error)
            {
                return 1;
            }

            return 0;
        }
        /// <summary>
        /// Prints the executable path and a pointer to the documentation. Parsing continues after
        /// it.
        /// </summary>
        private static void Help()
        {
            Console.WriteLine(_exePath);
            Console.WriteLine("Complete documentation is available on https://www.product-docs.example");
        }

        /// <summary>
        /// Registers the service through its installer classes and then creates the watchdog
        /// scheduled task. Returns false, with the error logged, if either step throws; the task is
        /// created only after the install succeeds.
        /// </summary>
        public static bool InstallMe()
        {
            try
            {
                // Runs the installer classes in this assembly the way installutil would. The
                // watchdog task is created only if that step did not throw.
                ManagedInstallerClass.InstallHelper(new[] { _exePath });
                ServiceHelper sh = new ServiceHelper("TechIDAgent", ServiceTechIDAgent.BasicLogger);
                sh.CreateWatchDogScheduledTask();
            }
            catch (Exception e)
            {
                Log("Error: install failed: " + e.Message, BasicLogger.LogLevels.Fatal);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Creates a WPF application on the calling thread and blocks until the window closes. It
        /// relies on Main being STAThread.
        /// </summary>
        public static void CallGUI()
        {
            System.Windows.Application app = new System.Windows.Application();

            app.Run(new DomainServiceGUI());
        }

        /// <summary>
        /// Removes the service registered under the older name "TelreriaDomainService" together with
        /// its watchdog task. Each step ignores errors so that a machine without the old service is
        /// not affected.
        /// </summary>
        public static void UninstallOld()
        {
            // Stops the service under the old name before removing it, so its removal does not
            // fail on a running service.
            StopOld();
            try
            {
                ServiceHelper sh = new ServiceHelper("TelreriaDomainService", ServiceTechIDAgent.BasicLogger);
                sh.UninstallMe(false);
                sh.DeleteWatchDogScheduledTask();
            }
            catch
            {
            }

            try
            {
                // This uninstall call is given the bare file name rather than _exePath, and any
                // error is ignored.
                ManagedInstallerClass.InstallHelper(new[] { "/u", "DomainService.exe" });
            }
            catch
            {
            }

        }

        /// <summary>
        /// Full removal. The old service goes first, then the four credential-provider assemblies
        /// are unregistered, each in its own try so one failure does not block the rest, then the
        /// watchdog task is deleted. Only the final installer uninstall decides the return value.
        /// </summary>
        public static bool UninstallMe()
        {
            UninstallOld();

            try
            {
                if (!UACInfo.RegisterWCP(false, Assemblies.Login))
                {
                    Log("Agent failed to unregister login DLL.", BasicLogger.LogLevels.Info);
                }
            }
            catch
            {
            }

            try
            {
                if (!UACInfo.RegisterWCP(false, Assemblies.Elevate))
                {
                    Log("Agent failed to unregister elevate DLL.", BasicLogger.LogLevels.Info);
                }
            }
            catch
            {
            }
            
            try
            {
                if (!UACInfo.RegisterWCP(false, Assemblies.Manual))
                {
                    Log("Agent failed to unregister manual DLL.", BasicLogger.LogLevels.Info);
                }
            }
            catch
            {
            }

            try
            {
                if (!UACInfo.RegisterWCP(false, Assemblies.Filter))
                {
                    Log("Agent failed to unregister filter DLL.", BasicLogger.LogLevels.Info);
                }
            }
            catch
            {
            }

            try
            {
                ServiceHelper sh = new ServiceHelper("TechIDAgent", ServiceTechIDAgent.BasicLogger);
                sh.DeleteWatchDogScheduledTask();
            }
            catch
            {
            }

            try
            {
                ManagedInstallerClass.InstallHelper(new[] { "/u", _exePath });
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Does nothing if the service is already running; otherwise it starts it and waits up to
        /// five seconds. Any exception, whether from reading Status on a service that does not
        /// exist or from the wait, ends in the same console message.
        /// </summary>
        public static void StartMe()
        {
            ServiceController sc = new ServiceController("TechIDAgent");
            try
            {
                if (sc.Status != ServiceControllerStatus.Running)
                {
                    Console.WriteLine("Starting: " + sc.ServiceName);
                    sc.Start();
                    sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(5));
                }
                Console.WriteLine("Service status: " + sc.Status.ToString());
            }
            catch
            {
                Console.WriteLine("Unable to start service, probably because it is not installed.");
            }
        }

        /// <summary>
        /// Stops the service under its old name, waiting up to five seconds. Every error is
        /// swallowed, so machines without that service are unaffected.
        /// </summary>
        public static void StopOld()
        {
            try
            {
                ServiceController sc_old = new ServiceController("TelreriaDomainService");
                if (sc_old.Status != ServiceControllerStatus.Stopped)
                {
                    Console.WriteLine("Stopping: " + sc_old.ServiceName);
                    sc_old.Stop();
                    sc_old.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(5));
                }
                Console.WriteLine("Service status: " + sc_old.Status.ToString());
            }
            catch
            {
            }
        }

        /// <summary>
        /// Stops the old service first and then the current one, waiting up to five seconds for the
        /// stop.
        /// </summary>
        public static void StopMe()
        {
            StopOld();

            try
            {
                ServiceController sc = new ServiceController("TechIDAgent");
                if (sc.Status != ServiceControllerStatus.Stopped)
                {
                    Console.WriteLine("Stopping: " + sc.ServiceName);
                    sc.Stop();
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(5));
                }
                Console.WriteLine("Service status: " + sc.Status.ToString());
            }
            catch
            {
                Console.WriteLine("Unable to stop service, probably because it is not installed.");
            }
        }

        /// <summary>
        /// Removes both last-run times from the root, every DomainService instance and every
        /// SharedUser, which makes every instance due on its next check. It leaves the base
        /// category at the root.
        /// </summary>
        public static void ClearAllLastRuns()
        {
            LocalDataStore.SetBaseCategory("");
            LocalDataStore.RemoveStringValue("LastUpdateRunTime");
            LocalDataStore.RemoveStringValue("LastCheckRunTime");
            LocalDataStore.SetBaseCategory("DomainService");
            List<string> instances = LocalDataStore.GetCategories("");
            instances.Sort();
            foreach (string instance in instances)
            {
                LocalDataStore.SetBaseCategory("DomainService\\" + instance);
                LocalDataStore.RemoveStringValue("LastUpdateRunTime");
                LocalDataStore.RemoveStringValue("LastCheckRunTime");
            }

            LocalDataStore.SetBaseCategory("SharedUser");
            List<string> shared_users = LocalDataStore.GetCategories("");
            shared_users.Sort();
            foreach (string shared_user in shared_users)
            {
                LocalDataStore.SetBaseCategory("SharedUser\\" + shared_user);
                LocalDataStore.RemoveStringValue("LastUpdateRunTime");
                LocalDataStore.RemoveStringValue("LastCheckRunTime");
            }

            LocalDataStore.SetBaseCategory("");
        }

        /// <summary>
        /// Pushes one stored option to the host. A ClientGuid must be readable from the root
        /// category; without one it throws by default, or returns silently when
        /// throwonclientguiderror is false. Each call first reposts the agent's identity and then
        /// posts the option.
        /// </summary>
        public static void UploadOption(string name, bool throwonclientguiderror = true)
        {
            Guid client_guid;
            if (!Guid.TryParse(LocalDataStore.GetStringValue("", "ClientGuid", true), out client_guid))
            {
                if (throwonclientguiderror)
                {
                    throw new ArgumentException("ClientGuid must be set before setting any options");
                }
                return;
            }

            // A dot after the first character splits the name. "A.B" reads value "B" from category
            // "A", and "Phone" reads from category "". A leading dot at index 0 is not treated as
            // a separator. The full name, dot included, is what PostOption sends.
            int dot_index = name.IndexOf('.');
            string value_name = name;
            string category = "";
            if (dot_index > 0)
            {
                category = name.Substring(0, dot_index);
                value_name = name.Substring(dot_index + 1);
            }

            var value = LocalDataStore.GetStringValue(category, value_name, false);

            TechIDHost techidHost = ServiceTechIDAgent.BuildTechIDHost();

            // PostInfo returns 0 on failure. The option is then not posted at all, and the
            // exception ends command-line processing in Main.
            if (techidHost.domain.PostInfo(techidHost.Name, Environment.MachineName, techidHost.DomainPublicKey) ==
                0)
            {
                throw new Exception("Error posting information about TechIDAgent with TechIDHost.");
            }
            techidHost.domain.PostOption(name, value);
        }

        /// <summary>
        /// Looks up the tech by exact, case-sensitive name in the host's list for this domain and
        /// acts on the first match. Returns true only when the host reports success; an unknown
        /// name or any exception returns false after printing a message.
        /// </summary>
        public static bool SetSecondFactor(string techName, string secondFactor)
        {
            try
            {
                TechIDHost techidHost = ServiceTechIDAgent.BuildTechIDHost();

                List<Telreria.RESTData.Tech> techs = techidHost.tech.GetDomainSpecificList();

                foreach (Telreria.RESTData.Tech tech in techs)
                {
                    if (tech.Name == techName)
                    {

                        // The second factor is encrypted with that tech's public key before it
                        // leaves this machine, so the host receives only ciphertext.
                        Telreria.RSA rsa = new Telreria.RSA();
                        rsa.PublicKey = tech.PublicKey;

                        Telreria.RESTData.SimpleReturn result = techidHost.tech.PostAccountInfoSecondFactor(tech.Name, tech.TechId, rsa.EncryptS(secondFactor));

                        if (result.Success)
                        {
                            Console.WriteLine("Second factor set for " + techName);
                            return true;
                        }
                        else
                        {
                            Console.WriteLine("Failed to set second factor for " + techName + ": " + result.Message);
                            return false;
                        }

                    }
                }

                Console.WriteLine("Failed to set second factor for " + techName + " because tech is unknown");
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error setting second factor: " + ex.Message);
            }
            return false;
        }

    }
}
