using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Threading;
using Telreria;
using Telreria.Shared.REST;

namespace DomainService
{
    /// <summary>
    /// The scan: each instance (the Default Unique User Instance at the root, each DomainService\name
    /// and each SharedUser\name) keeps its technicians' accounts, on the schedule its options set.
    /// </summary>
    public partial class ServiceTechIDAgent
    {
        /// <summary>Set to end Runner's loop (the service's stop).</summary>
        protected readonly ManualResetEvent StopRequested = new ManualResetEvent(false);

        static readonly TimeSpan PassInterval = TimeSpan.FromMinutes(1);

        /// <summary>
        /// run_one_scan_and_exit: one pass over the instances in this process (force_update_and_exit
        /// runs each now, with new passwords). Otherwise the service's loop, pass after pass until
        /// StopRequested: the scan (spawned as "scan", or here with DirectScan=1), the local
        /// branding, and hourly "credprovider" and "runupdater".
        /// </summary>
        public void Runner(bool force_update_and_exit, bool run_one_scan_and_exit)
        {
            if (run_one_scan_and_exit)
            {
                RunPass(force_update_and_exit);
                return;
            }
            DateTime lastHourly = DateTime.MinValue;
            do
            {
                RetrieveLogLevel();
                if (LocalDataStore.GetStringValueFullPath("", "DirectScan") == "1") RunPass(force_update_and_exit);
                else Spawn("scan");
                force_update_and_exit = false;
                UpdateBranding();
                if (DateTime.Now - lastHourly > TimeSpan.FromHours(1))
                {
                    lastHourly = DateTime.Now;
                    Spawn("credprovider");
                    Spawn("runupdater");
                }
            } while (!StopRequested.WaitOne(PassInterval));
        }

        /// <summary>Runs this program with the arguments and waits for it.</summary>
        static void Spawn(string arguments)
        {
            try
            {
                using (var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                    System.Reflection.Assembly.GetExecutingAssembly().Location, arguments) { UseShellExecute = false, CreateNoWindow = true }))
                {
                    p.WaitForExit();
                    if (p.ExitCode != 0) Log("\"" + arguments + "\" ended with exit code " + p.ExitCode, BasicLogger.LogLevels.Warning);
                }
            }
            catch (Exception e)
            {
                Log("Cannot run \"" + arguments + "\": " + e.Message, BasicLogger.LogLevels.Error);
            }
        }

        static void UpdateBranding()
        {
            try
            {
                lock (StoreLock)
                {
                    LocalDataStore.SetBaseCategory("");
                    Telreria.WindowsCredentialProvider.BrandingUpdater.PrepareUpdate(BuildTechIDHost()).UpdateLocalBranding();
                }
            }
            catch (Exception e)
            {
                Log("Branding update failed: " + e.Message, BasicLogger.LogLevels.Warning);
            }
        }

        /// <summary>One pass over every instance; the base category is the root afterwards.</summary>
        void RunPass(bool force)
        {
            foreach (string category in Instances())
            {
                lock (StoreLock)
                {
                    LocalDataStore.SetBaseCategory(category);
                    try
                    {
                        RunInstance(category, force);
                    }
                    catch (Exception e)
                    {
                        Log("Instance (" + InstanceName(category) + ") failed: " + e, BasicLogger.LogLevels.Error);
                    }
                    LocalDataStore.SetBaseCategory("");
                }
            }
        }

        static List<string> Instances()
        {
            var result = new List<string> { "" };
            lock (StoreLock)
            {
                foreach (string parent in new[] { Consts.LocalDataStoreLocation.Instance, Consts.LocalDataStoreLocation.SharedUser })
                {
                    LocalDataStore.SetBaseCategory(parent);
                    var children = LocalDataStore.GetCategories("");
                    children.Sort();
                    result.AddRange(children.Select(c => parent + "\\" + c));
                }
                LocalDataStore.SetBaseCategory("");
            }
            return result;
        }

        static string InstanceName(string category) => category == "" ? "Default Unique User" : category;

        static bool IsSharedUser(string category) => category.StartsWith(Consts.LocalDataStoreLocation.SharedUser + "\\");

        /// <summary>The hours of a HourToRun value such as "2, 14".</summary>
        static List<int> ParseHours(string hours) => hours.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(h => int.TryParse(h, out int x) ? x : -1).Where(h => h >= 0 && h < 24).ToList();

        /// <summary>
        /// The update is due when it has not run since the start of the latest listed hour: within
        /// that hour, or, with runAfterMiss, at any time after it.
        /// </summary>
        public static bool UpdateDue(DateTime now, List<int> hours, DateTime lastUpdate, bool runAfterMiss)
        {
            if (hours.Count == 0) return false;
            DateTime hourStart = new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0);
            DateTime latest = Enumerable.Range(0, 24).Select(i => hourStart.AddHours(-i)).First(d => hours.Contains(d.Hour));
            return lastUpdate < latest && (runAfterMiss || latest == hourStart);
        }

        void RunInstance(string category, bool force)
        {
            if (LocalDataStore.GetStringValue("DoNotRun") == "1")
            {
                Log("Instance (" + InstanceName(category) + ") is set to NOT run", BasicLogger.LogLevels.Debug);
                return;
            }
            DateTime now = DateTime.Now;
            bool forced = force || LocalDataStore.GetStringValue("FORCE") == "1";
            if (forced) LocalDataStore.SetStringValue("FORCE", "0");

            bool runAfterMiss = LocalDataStore.GetStringValue("", "RunAfterMiss", true) == "1";
            List<int> hours = ParseHours(LocalDataStore.GetStringValue("", "HourToRun", true));
            DateTime lastUpdate = LocalDataStore.GetDateTimeValue("LastUpdateRunTime");
            bool update = forced || UpdateDue(now, hours, lastUpdate, runAfterMiss);
            if (!update && LocalDataStore.GetDateTimeValue("LastCheckRunTime") > now.AddHours(-1)) return;

            Log("Instance (" + InstanceName(category) + ") " + (update ? "update" : "check"), BasicLogger.LogLevels.Info);
            TechIDHost techIDHost = BuildTechIDHost();
            // Without a HourToRun of its own the instance takes the hour the host's setup gives.
            bool didUpdate = IsSharedUser(category)
                ? RunSharedUser(techIDHost, update, h => hours.Count == 0 && UpdateDue(now, new List<int> { h }, lastUpdate, runAfterMiss))
                : RunUniqueAccounts(techIDHost, update, h => hours.Count == 0 && UpdateDue(now, new List<int> { h }, lastUpdate, runAfterMiss));

            LocalDataStore.SetDateTimeValue("LastCheckRunTime", now);
            if (didUpdate) LocalDataStore.SetDateTimeValue("LastUpdateRunTime", now);
        }

        static string Option(string name) => LocalDataStore.GetStringValue("", name, true);

        /// <summary>Registers the instance with its options and returns the host's setup for it.</summary>
        static RESTData.Domain Register(TechIDHost techIDHost, string accountType, out RESTData.PasswordCriteria pc, out List<string> words)
        {
            string agentType = LocalDataStore.GetStringValue("JustInTime") == "1" ? Consts.AgentType.JIT : Consts.AgentType.Managed;
            techIDHost.domain.PostInfo(techIDHost.Name, Environment.MachineName, accountType, Option("FriendlyName"), Option("RmmName"),
                Option("OU"), Option("UserName"), Option("DisplayName"), Option("AccountDescription"), agentType, techIDHost.DomainPublicKey);
            RESTData.Domain setup = techIDHost.domain.GetSetup();
            pc = setup.PasswordCriteria ?? new RESTData.PasswordCriteria();
            techIDHost.domain.UpdatePasswordCriteriaFromOptions(pc, Option("PasswordLength"), Option("PasswordWordCount"), Option("PasswordStyle"));
            if (pc.Style == "default") pc.Style = setup.PasswordCriteria?.Style ?? "";
            words = pc.Style == "word"
                ? techIDHost.wordlist.GetList().Split(new[] { '\n', '\r', ' ', ',', '"', '[', ']' }, StringSplitOptions.RemoveEmptyEntries).ToList()
                : new List<string>();
            return setup;
        }

        /// <summary>The found account type: Domain on a domain controller, else LocalMachine.</summary>
        static string FindAccountType()
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT ProductType FROM Win32_OperatingSystem"))
                    foreach (ManagementObject os in searcher.Get())
                        if (Convert.ToInt32(os["ProductType"]) == 2) return Consts.AccountType.Domain;
            }
            catch (Exception e)
            {
                Log("Cannot read the product type: " + e.Message, BasicLogger.LogLevels.Debug);
            }
            return Consts.AccountType.LocalMachine;
        }

        static bool IsDisabled(RESTData.Tech tech) =>
            tech.Status == Consts.TechStatus.disable || tech.Status == Consts.TechStatus.delete || tech.AccountStatus == Consts.AccountStatus.disable;

        bool RunUniqueAccounts(TechIDHost techIDHost, bool update, Func<int, bool> hostHourDue)
        {
            string accountType = LocalDataStore.GetStringValue("AccountType");
            if (accountType == "")
            {
                accountType = FindAccountType();
                LocalDataStore.SetStringValue("AccountType", accountType);
            }
            RESTData.Domain setup = Register(techIDHost, accountType, out var pc, out var words);
            update = update || hostHourDue(setup.Hour24ToRun);

            List<RESTData.Tech> techs = techIDHost.tech.GetDomainSpecificList();
            bool jit = LocalDataStore.GetStringValue("JustInTime") == "1";
            var active = jit
                ? techIDHost.domain.GetJITAccountRequestList().Where(r => r.Active).Select(r => r.Username).ToList()
                : new List<string>();

            int changed = 0, errors = 0;
            foreach (RESTData.Tech tech in techs)
            {
                try
                {
                    var user = new User(false)
                    {
                        RotatePassword = update || tech.ForcePasswordRotation,
                        PasswordCriteria = pc,
                        WordList = words,
                    };
                    string userName = User.MakeUserName(tech);
                    user.Enabled = !IsDisabled(tech) && (!jit || active.Any(a =>
                        string.Equals(a, tech.Name, StringComparison.OrdinalIgnoreCase) || string.Equals(a, userName, StringComparison.OrdinalIgnoreCase)));
                    user.CreateOrUpdateUserAccount(tech);
                    if (user.PasswordChanged || user.StateChanged)
                    {
                        SendAccountInfo(techIDHost, tech, accountType, user.AD_UserName, user.PasswordChanged ? user.AD_Password : "", user.Enabled);
                        changed++;
                    }
                }
                catch (Exception e)
                {
                    errors++;
                    Log("Account of " + tech.Name + " failed: " + e.Message, BasicLogger.LogLevels.Error);
                }
            }
            techIDHost.domain.PostStatus($"{techs.Count} techs, {changed} accounts changed, {errors} errors", errors > 0);
            return update;
        }

        bool RunSharedUser(TechIDHost techIDHost, bool update, Func<int, bool> hostHourDue)
        {
            string userName = LocalDataStore.GetStringValue("UserName");
            string accountType = LocalDataStore.GetStringValue("AccountType");
            if (accountType == "")
            {
                accountType = FindAccountType() == Consts.AccountType.Domain ? Consts.AccountType.SharedDomain : Consts.AccountType.SharedLocalMachine;
                LocalDataStore.SetStringValue("AccountType", accountType);
            }
            RESTData.Domain setup = Register(techIDHost, accountType, out var pc, out var words);
            update = update || hostHourDue(setup.Hour24ToRun);

            var shared = new SharedUser(userName, techIDHost.tech.GetDomainSpecificList());
            if (!shared.UserExists())
            {
                techIDHost.domain.PostStatus("User (" + userName + ") does not exist", true);
                return false;
            }
            if (!update) return false;
            string password = shared.UpdatePassword(pc, words);
            foreach (RESTData.Tech tech in shared.Techs.Where(t => !IsDisabled(t)))
                SendAccountInfo(techIDHost, tech, accountType, userName, password, true);
            techIDHost.domain.PostStatus("Password of " + userName + " rotated for " + shared.Techs.Count + " techs", false);
            return true;
        }

        /// <summary>Sends the account to the host, its name and password encrypted with the tech's public key.</summary>
        static void SendAccountInfo(TechIDHost techIDHost, RESTData.Tech tech, string accountType, string userName, string password, bool enabled)
        {
            var rsa = new RSA { PublicKey = tech.PublicKey };
            var ai = new RESTData.AccountInfo
            {
                TechId = tech.TechId,
                TechGuid = tech.TechGuid,
                TechName = tech.Name,
                DomainGuid = techIDHost.DomainGuid,
                DomainName = techIDHost.Name,
                MachineName = Environment.MachineName,
                FriendlyName = Option("FriendlyName"),
                RmmName = Option("RmmName"),
                AccountType = accountType,
                LocalMachineAccount = accountType == Consts.AccountType.LocalMachine || accountType == Consts.AccountType.SharedLocalMachine,
                AgentType = LocalDataStore.GetStringValue("JustInTime") == "1" ? Consts.AgentType.JIT : Consts.AgentType.Managed,
                Status = enabled ? Consts.AccountStatus.enable : Consts.AccountStatus.disable,
                EncryptedUserName = rsa.EncryptS(userName),
                EncryptedPassword = password == "" ? "" : rsa.EncryptS(password),
            };
            techIDHost.tech.SaveAccountInfo(ai);
        }
    }
}
