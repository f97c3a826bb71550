/*
 * Reconciles locally cached credential-provider branding with what the backend reports.
 * PrepareUpdate is the only way to get an instance, since the constructor is private: it reads the
 * upstream company name and icons from client options and loads the cached copy from a JSON file.
 * UpdateLocalBranding then rewrites that file when the two differ and checks each icon image,
 * deleting stale files and downloading upstream ones. The local copy may be null throughout, and
 * every step treats that as "nothing cached".
 */
using Telreria.Shared.REST;
using System;
using System.IO;
using System.Linq;

namespace Telreria.WindowsCredentialProvider
{
    public class BrandingUpdater
    {
        /// <summary>
        /// Host supplying client options (through tech) and the image downloader (through elevate).
        /// </summary>
        TechIDHost techIDHost;
        /// <summary>
        /// Cached branding read from disk; stays null when there is no file or it failed to parse.
        /// </summary>
        Branding local;
        Branding upstream;

        private BrandingUpdater()
        {
        }

        /// <summary>
        /// Loads the cached branding data from disk and the branding info provided by the backend.
        /// </summary>
        public static BrandingUpdater PrepareUpdate(TechIDHost techIDHost)
        {
            // Creates the resources folder up front so later writes of the data file and icon
            // images have a parent directory.
            Directory.CreateDirectory(Consts.FileSystem.Branding.ResourcesRoot);
            Branding localBranding = null;

            Branding upstreamBranding = new Branding(
                techIDHost.tech.GetClientOption("CompanyName"),
                techIDHost.tech.GetClientOption("Icon"),
                techIDHost.tech.GetClientOption("ElevateIcon")
            );

            var brandingDataPath = Consts.FileSystem.Branding.DataFilePath;
            if (File.Exists(brandingDataPath))
            {
                try
                {
                    localBranding = JSON.Deserialize<Branding>(File.ReadAllText(brandingDataPath));
                }
                catch (System.Exception)
                {
                    DomainService.ServiceTechIDAgent.Log(
                        "Existing branding data file is invalid. Cleaning up...",
                        BasicLogger.LogLevels.Debug
                    );
                    // Removing the unreadable file leaves local null, so UpdateLocalBranding will
                    // treat the cache as empty and write a fresh copy.
                    File.Delete(brandingDataPath);
                }
            }

            var branding = new BrandingUpdater {
                techIDHost = techIDHost,
                local = localBranding,
                upstream = upstreamBranding
            };

            return branding;
        }


        /// <summary>
        /// Compares branding info in cache against upstream backend provided info.
        /// Any diffences found will be updated
        /// </summary>
        public void UpdateLocalBranding()
        {
            var newJson = JSON.Serialize(upstream);
            // Check Hosted Branding Data
            DomainService.ServiceTechIDAgent.Log(
              $"Fetched branding data from server: ({newJson})",
              BasicLogger.LogLevels.Trace
            );
            DomainService.ServiceTechIDAgent.Log(
              $"Comparing against local data: ({JSON.Serialize(local)})",
              BasicLogger.LogLevels.Trace
            );
            // With no cached copy there is nothing to compare, so the upstream data is always
            // written.
            if (local != null && local.Equals(upstream))
            {
                DomainService.ServiceTechIDAgent.Log(
                    "Local branding information up to date.",
                    BasicLogger.LogLevels.Debug
                );
            }
            else
            {
                DomainService.ServiceTechIDAgent.Log(
                    "Updating local branding data...",
                    BasicLogger.LogLevels.Debug
                );
                File.WriteAllText(Consts.FileSystem.Branding.DataFilePath, newJson);
            }
            // Icons are checked even when the data file was current, because an image file can be
            // missing while its data entry still matches.
            CheckImageUpdate("Icon");
            CheckImageUpdate("ElevateIcon");
        }
        private void CheckImageUpdate(string icon)
        {
            bool upstreamHas = upstream.Has(icon);
            bool localHas = local != null && local.Has(icon);
            // Current when the upstream icon's file already exists, or when neither side has the
            // icon. For example, if upstream has an Icon whose file is missing, the old file is
            // deleted and the new one downloaded. If only local has it, the old file is deleted
            // and nothing is downloaded.
            if ((upstreamHas && File.Exists(upstream.PathFor(icon))) || (!upstreamHas && !localHas))
            {
                DomainService.ServiceTechIDAgent.Log(
                  $"Local {icon} up to date.",
                  BasicLogger.LogLevels.Debug
                );
            }
            else
            {
                // Delete the old:
                var oldPath = local?.PathFor(icon);
                // oldPath is null when nothing is cached, and File.Exists returns false for null,
                // so deletion is skipped.
                if (File.Exists(oldPath))
                {
                    try
                    {
                        File.Delete(oldPath);
                        DomainService.ServiceTechIDAgent.Log(
                          $"Deleted out-of-date {icon}: ({oldPath}).",
                          BasicLogger.LogLevels.Debug
                        );
              }
              catch (Exception e)
              {
                // A failed delete is only logged, so a locked file does not stop the download
                // below.
                DomainService.ServiceTechIDAgent.Log($"Failed to delete existing {icon} at {oldPath} --- {e}", BasicLogger.LogLevels.Warning);
                    }
                }

          // Download the new:
          if (upstream.Has(icon)) {
            DomainService.ServiceTechIDAgent.Log(
                $"Downloading new icon: ({upstream.Get(icon)})",
                BasicLogger.LogLevels.Debug
              );
            // Saves to the upstream path, which is the path the next run's File.Exists check looks
            // at.
            techIDHost.elevate.DownloadBrandingImage(upstream.Get(icon), upstream.PathFor(icon));
          }
        }
      }
    }
}
