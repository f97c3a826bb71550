using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using DomainService;
using Telreria;
using Telreria.Shared.REST;

namespace Agent.Windows
{
    /// <summary>
    /// Takes the latest release of the agent from the central host: downloads it, checks its hash,
    /// unpacks it beside the current install (ProgramFiles\Telreria Software\{name}_{version}) and
    /// hands over to the new version's "{name}.exe update".
    /// </summary>
    public class VersionUpdater
    {
        readonly string name;

        public VersionUpdater(string name)
        {
            this.name = name;
        }

        /// <summary>
        /// True when a new version was handed over. force_update_and_exit takes a newer release
        /// whatever its UpdatePercent, and ends this process after the hand-over.
        /// </summary>
        public bool CheckAndDoUpdate(bool force_update_and_exit)
        {
            string updater = Consts.LocalDataStoreLocation.Updater;
            if (LocalDataStore.GetStringValueFullPath(updater, "DoNotUpdate") == "1")
            {
                ServiceTechIDAgent.Log("Updates are turned off (DoNotUpdate); no update.", BasicLogger.LogLevels.Info);
                return false;
            }
            string stability = LocalDataStore.GetStringValueFullPath(updater, "Stability");
            if (stability == "") stability = Consts.ReleaseStability.General;

            LocalDataStore.SetBaseCategory("");
            TechIDHost techIDHost = ServiceTechIDAgent.BuildTechIDHost();
            RESTData.ReleaseInformation release = techIDHost.release.GetLatestVersion(Consts.ReleaseProduct.Agent, Consts.ReleasePlatform.Windows, stability);
            if (!release.NewerThan(Consts.Version))
            {
                ServiceTechIDAgent.Log("Version " + Consts.Version + " is current (" + stability + ").", BasicLogger.LogLevels.Info);
                return false;
            }
            if (!force_update_and_exit && !release.ShouldUpdateCheck())
            {
                ServiceTechIDAgent.Log("Version " + release.Version + " is out; this agent takes it later.", BasicLogger.LogLevels.Info);
                return false;
            }

            ServiceTechIDAgent.Log("Updating to version " + release.Version, BasicLogger.LogLevels.Info);
            string archive = Path.Combine(Path.GetTempPath(), name + "_" + release.Version + ".zip");
            techIDHost.DownloadFile(release.DownloadURL, archive);
            if (!RSA.VerifyFileSHA256Hash(release.DownloadHash, archive))
            {
                ServiceTechIDAgent.Log("Downloaded file hash does not match " + release.DownloadHash + "; no update.", BasicLogger.LogLevels.Error);
                File.Delete(archive);
                return false;
            }

            string folder = Path.Combine(Consts.FileSystem.ProgramFilesRoot, name + "_" + release.Version);
            using (ZipArchive zip = ZipFile.OpenRead(archive))
            {
                foreach (ZipArchiveEntry entry in zip.Entries)
                {
                    string target = Path.Combine(folder, entry.FullName);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    if (entry.Name != "") entry.ExtractToFile(target, true);
                }
            }
            File.Delete(archive);

            string exe = Path.GetFullPath(Path.Combine(folder, name + ".exe"));
            ServiceTechIDAgent.Log("Handing over to " + exe + " update", BasicLogger.LogLevels.Info);
            Process.Start(new ProcessStartInfo(exe, "update") { UseShellExecute = false, WorkingDirectory = folder });
            if (force_update_and_exit) Environment.Exit(0);
            return true;
        }
    }
}
