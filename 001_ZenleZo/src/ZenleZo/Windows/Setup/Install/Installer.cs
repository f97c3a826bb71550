using System.IO;
using System.IO.Compression;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Web;
using ZenleZo.Windows.Setup;

namespace ZenleZo.Windows.Setup.Install;

/// <summary>
/// Orchestrates the install workflow: locate the host, fetch release metadata, download the payload,
/// unpack it, configure it, then install and start the service. On any failure or cancellation, the
/// service is rolled back before the error is rethrown.
/// </summary>
public class Installer
{
    private readonly AgentCli cli;
    private int stepIndex;
    private int stepTotal;

    /// <summary>Create an installer wired to a logging callback.</summary>
    public Installer(Action<string, Telreria.BasicLogger.LogLevels> log)
    {
        Log = log;
        cli = new AgentCli(log);
    }

    /// <summary>Callback receiving a log line and its severity.</summary>
    public Action<string, Telreria.BasicLogger.LogLevels> Log { get; set; }

    /// <summary>Callback reporting execution progress such as current task number, total progress count, and description of running process</summary>
    public Action<int, int, string>? Progress { get; set; }

    /// <summary>When true, preview actions without changing the system.</summary>
    public bool DryRun
    {
        get => cli.DryRun;
        set => cli.DryRun = value;
    }

    /// <summary>Report a completed step to the log and the progress callback.</summary>
    private void Step(string description, int steps = 1)
    {
        stepIndex += steps;
        Progress?.Invoke(stepIndex, stepTotal, description);
        Log($"[Setup] {description}", Telreria.BasicLogger.LogLevels.Info);
    }

    /// <summary>
    /// Look for an existing installation of the agent, reporting progress as each place is checked.
    /// </summary>
    public async Task<ExistingInstall?> ScanForExistingInstall(CancellationToken ct)
    {
        using var cancelled = ct.Register(() =>
        {
            Log("Scan cancelled.", Telreria.BasicLogger.LogLevels.Info);
        });
        try
        {
            // Progress is reset before the first step is reported; the scan reports 5 steps.
            stepIndex = 0;
            stepTotal = 5;

            Step("Checking for existing install", 1);

            var localInstall = default(ExistingInstall);

            await Task.Delay(300, ct);

            Step("Checking somewhere else", 1);

            await Task.Delay(400, ct);

            Step("These delays are for DEVELOPMENT PURPOSES ONLY", 1);

            await Task.Delay(100, ct);

            Step("One more place? I dunno. It's probably not here.", 1);

            await Task.Delay(200, ct);

            if (localInstall == null)
            {
                Log("No existing installation found. This run will create a new one.", Telreria.BasicLogger.LogLevels.Info);
            }
            else
            {
                Log($"Existing installation found: {localInstall.Version} at {localInstall.Path}", Telreria.BasicLogger.LogLevels.Info);
            }

            Step("Done", 1);

            return localInstall;
        }
        catch (Exception e)
        {
            Log("Scan failed.", Telreria.BasicLogger.LogLevels.Warning);
            Log($"Caused by {e}", Telreria.BasicLogger.LogLevels.Warning);
            throw;
        }
    }

    /// <summary>Query the installed agent for its current settings.</summary>
    public async Task<Dictionary<string, string>> GetAppSettingsAsync(CancellationToken ct = default)
    {
        var settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        var result = await cli.RunAsync(new CommandLineAction("show"), quiet: true, throwOnError: false, ct: ct);
        if (!result.Success || string.IsNullOrWhiteSpace(result.StdOut)) return settings;

        try
        {
            foreach (var entry in result.Json().EnumerateArray())
            {
                var name = entry.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "";
                var value = entry.TryGetProperty("value", out var v) ? v.GetString() ?? "" : "";
                if (!string.IsNullOrEmpty(name)) settings[name] = value;
            }
        }
        catch { /* leave whatever parsed so far */ }
        return settings;
    }

    /// <summary>Run the full install, configure, and service start workflow.</summary>
    public async Task Install(InstallOptions options, CancellationToken ct = default)
    {
        // The registration ends with this method, so a later cancel of the token rolls nothing
        // back; a cancel during the install is rolled back once, by the catch below.
        using var cancelled = ct.Register(() =>
        {
            Log("Install cancelled.", Telreria.BasicLogger.LogLevels.Info);
        });

        var downloadFilename = default(string);
        var unpackFilename = default(string);
        try
        {
            // Each fixed phase below advances by configSteps, so with N configuration options the
            // progress reaches 8 × N + 1. For example, with N = 3 the total is 25: seven phases of 3
            // (21), three single configuration steps (3), and a final 1.
            var configSteps = options.Configuration.Count();
            var stepsPerConfig = options.IsUpdate
                ? throw new NotImplementedException("Configuring an existing installation is not yet supported.")
                : 8;

            stepIndex = 0;
            stepTotal = stepsPerConfig * configSteps + 1;

            var downloadUrl = "";

            var mode = options.IsUpdate ? "Updating the existing" : "Installing a new";
            var dryrun = cli.DryRun ? "[DRY RUN] " : "";

            Log($"[Setup] {dryrun}{mode} TechIDAgent.Windows agent.", Telreria.BasicLogger.LogLevels.Info);
            

            // Step is called before the await, so the bar reports a phase as it starts rather than
            // when it finishes.
            Step("Initializing connection to server...", configSteps);
            var clientGuidOption = (InputOption)options.Commands.First(x => x.Command == "clientguid");
            var clientguid = clientGuidOption.Value;
            // The host object is built here only to surface connection errors early;
            // FetchReleaseInfoForClient constructs its own.
            _ = await Task.Run(() => new Telreria.Shared.REST.TechIDHost(clientguid, ""), ct);

            Step("Fetching metadata...", configSteps);
            var releaseInfo = await FetchReleaseInfoForClient(clientguid, ct);

            downloadUrl = releaseInfo["DownloadURL"].ToString() ?? "";
            var downloadSHA256Hash = releaseInfo["DownloadHash"].ToString() ?? "";
            // This is a bare file name, so the archive lands in the process's current working
            // directory rather than in the install folder.
            downloadFilename = Path.GetFileName(downloadUrl);

            Step("Downloading TechIDAgent...", configSteps);
            if (cli.DryRun)
            {
                await Task.Delay(900, ct);
                downloadFilename = "<dry run>";
            }
            else
            {
                // A leftover file of the same name is removed first so the download does not
                // append to stale content or collide with it.
                if (File.Exists(downloadFilename)) File.Delete(downloadFilename);
                await Task.Run(() => Telreria.HttpHelper.DownloadFile(downloadUrl, downloadFilename), ct);
            }

            Log($"Archive downloaded to {downloadFilename}", Telreria.BasicLogger.LogLevels.Info);


            Step("Checking hash...", configSteps);
            if (cli.DryRun)
            {
                await Task.Delay(300, ct);
            }
            else
            {
                using var filestream = File.OpenRead(downloadFilename);
                using var hash = SHA256.Create();
                // ToHexString yields uppercase, so the comparison ignores case to accept a
                // lowercase hash from the server.
                var output = Convert.ToHexString(hash.ComputeHash(filestream));
                if (!output.Equals(downloadSHA256Hash, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException($"Downloaded file hash ({output}) does not match expected hash ({downloadSHA256Hash}).");
            }

            Step("Unpacking TechIDAgent...", configSteps);
            // The folder is keyed on this build's own version constant, not on the downloaded
            // release. If a folder from an earlier run exists, it is reused and its files are
            // overwritten.
            unpackFilename = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                "Telreria Software",
                $"TechIDAgent_{Telreria.Consts.Version}"
                );

            if (cli.DryRun)
            {
                await Task.Delay(700, ct);
            }
            else
            {
                if (!Directory.Exists(unpackFilename))
                {
                    Directory.CreateDirectory(unpackFilename);
                    Log($"Created destination path ${unpackFilename}", Telreria.BasicLogger.LogLevels.Info);
                }
                using var filestream = new FileStream(downloadFilename, FileMode.Open);
                new ZipArchive(filestream).ExtractToDirectory(unpackFilename, true);
            }

            Log($"Payload written to {unpackFilename}", Telreria.BasicLogger.LogLevels.Info);

            // Progress is not advanced here; the loop below adds exactly 1 per option.
            Step("Configuring...", 0);
            // This must run before any configuration command so that they target the freshly
            // unpacked executable.
            cli.LinkToInstallation(unpackFilename);
            foreach (var opt in options.Configuration)
            {
                Step($"Configuring {opt.Label}...", 1);
                // Command results are not checked, so one failed option does not stop the install.
                await cli.RunAsync(opt, quiet: true, throwOnError: false, ct: ct);
            }

            Step("Installing the TechIDAgent service...", configSteps);
            await cli.RunAsync(new CommandLineAction("install"), quiet: true, throwOnError: true, ct: ct);
            await Task.Delay(700, ct);

            Step("Starting the TechIDAgent service...", configSteps);
            await cli.RunAsync(new CommandLineAction("start"), quiet: true, throwOnError: true, ct: ct);
            await Task.Delay(700, ct);

            Step("Done.", 1);

            //Verify that service is running
            await cli.RunAsync(new CommandLineAction("show"), quiet: true, throwOnError: true, ct: ct);
        }
        catch (OperationCanceledException)
        {
            // Rollback reporting restarts the bar at 0 of 3 and ends it at 3 of 3.
            stepIndex = 0;
            stepTotal = 3;
            Step("Install canceled, rolling back service...", 1);
            await DoRollback();
            Step("Rollback complete", 2);
            throw;
        }
        catch (Exception e)
        {
            stepIndex = 0;
            stepTotal = 3;
            Log("Install failed.", Telreria.BasicLogger.LogLevels.Warning);
            Log($"Caused by {e}", Telreria.BasicLogger.LogLevels.Warning);
            Log("Attempting rollback.", Telreria.BasicLogger.LogLevels.Info);
            Step("Install failed, rolling back service...", 1);
            await DoRollback();
            Step("Rollback complete", 2);
            throw;
        }

        Log("Install complete.", Telreria.BasicLogger.LogLevels.Info);
    }


    /// <summary>Best-effort undo of a failed install, removing the service.</summary>
    private async Task DoRollback()
    {
        try
        {
            // No token is passed, so the rollback still runs after the install token has been
            // cancelled.
            await cli.RunAsync(new CommandLineAction("uninstall"), quiet: true, throwOnError: false);
        }
        catch
        {
            // Nothing to roll back if the service never reached a usable state.
        }
    }


    public async Task<string> BuildScript(IEnumerable<ICommandLineOption> commands, CancellationToken ct)

    {
        var clientGuidOption = (InputOption)commands.First(x => x.Command == "clientguid");
        var clientguid = clientGuidOption.Value;
        var releaseInfo = await FetchReleaseInfoForClient(clientguid, ct);

        var downloadUrl = releaseInfo["DownloadURL"].ToString() ?? "";
        var downloadSHA256Hash = releaseInfo["DownloadHash"].ToString() ?? "";

        StringBuilder sb = new();
        sb.AppendLine(AgentPayload.ScriptPrefix(downloadUrl, downloadSHA256Hash));

        // Only options flagged ShouldRun are emitted, one per line, each relative to the directory
        // the prefix script changed into.
        var commandStr = string.Join("\r\n", commands.Where(cmd => cmd.ShouldRun).Select(cmd => ".\\TechIDAgent.exe " + cmd.CommandString));
        if (commandStr.Length > 0)
            sb.AppendLine(commandStr + "\r\n");

        sb.AppendLine(".\\TechIDAgent.exe install\r\n");
        sb.AppendLine(".\\TechIDAgent.exe start");
        return sb.ToString();
    }

    /// <summary>Fetch release metadata for a TechIDHost client, throwing when required fields are missing.</summary>
    public async Task<Dictionary<string, object>> FetchReleaseInfoForClient(string clientguid, CancellationToken ct)
    {
        var techidhost = await Task.Run(() => new Telreria.Shared.REST.TechIDHost(clientguid, ""), ct);
        return await Task.Run(() =>
        {
            var releaseInfoUri = $"{techidhost.BaseAddress}release/techidagent/windows/{Telreria.Consts.BaseVersionString}{Telreria.Consts.Platform}/general";
            var json = Telreria.HttpHelper.DownloadString(releaseInfoUri);
            var releaseInfo = JsonSerializer.Deserialize<Dictionary<string, object>>(json) ?? new Dictionary<string, object>();
            Log($"Release info downloaded from host: {JsonSerializer.Serialize(releaseInfo, new JsonSerializerOptions { WriteIndented = true })}", Telreria.BasicLogger.LogLevels.Info);
            // A release without a download location or hash is refused here.
            if (!releaseInfo.TryGetValue("DownloadURL", out var downloadUrlObj) || string.IsNullOrWhiteSpace(downloadUrlObj.ToString()) ||
                !releaseInfo.TryGetValue("DownloadHash", out var downloadHashObj) || string.IsNullOrWhiteSpace(downloadHashObj.ToString()))
                throw new InvalidDataException($"Release metadata from {releaseInfoUri} is missing required fields.");

            return releaseInfo;
        }, ct);
    }
}
