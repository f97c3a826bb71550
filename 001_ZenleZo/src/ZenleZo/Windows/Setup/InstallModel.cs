/*
 * Holds the state behind the install UI: the chosen options, a list of validation errors, busy and
 * progress values, and an installer that Initialize creates and that BuildScript, InstallAsync and
 * both scans require. Long work goes through RunAsync, which runs one job at a time, hands it a
 * fresh cancellation token and resets busy, step and progress when it ends. Changes are announced
 * through PropertyChanged via Set or Update, and some also announce derived properties such as
 * CanInstall and ValidationMessage.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

using ZenleZo.Windows.Setup.Install;

using Telreria;
namespace ZenleZo.Windows.Setup
{
    /// <summary>
    /// One validation message; ErrorList holds these as nullable values, and null entries count as
    /// no error.
    /// </summary>
    public struct OptionError(string msg)
    {
        public readonly string Message = msg;
    }

    public class InstallModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        public RunLog Log { get; set; }

        public void WriteLog(string message, BasicLogger.LogLevels level = BasicLogger.LogLevels.Info)
        {
            Log.Add(message, level);
        }

        /// <summary>
        /// No installer exists yet, so DryRun reads false and the installer-backed methods throw
        /// until Initialize runs.
        /// </summary>
        public InstallModel(RunLog log)
        {
            this.Log = log;
            this.Options = new InstallOptions();
            this.ErrorList = new();
            this.currentStep = "";
            this.progressMax = 1;
        }

        /// <summary>
        /// Invoked on every IsBusy assignment with the new value, even when the value is unchanged.
        /// </summary>
        public Action<bool>? BusyChanged;

        private bool initialized = false;

        private Installer? Installer;

        public InstallOptions Options { get; }
        public bool DryRun
        {
            get => Installer?.DryRun ?? false;
            set
            {
                if (Installer is not null)
                    Installer.DryRun = value;
            }
        }

        public ExistingInstall? ExistingInstall
        {
            get => Options.UpdateTarget;
            // Set takes UpdateTarget by reference, so it stores straight into Options and raises
            // PropertyChanged for ExistingInstall only when the value differs.
            set => Set(ref Options.UpdateTarget, value);
        }


        /// <summary>
        /// Hands the installer Log.Add as its log sink and Progress as its progress callback, and
        /// makes any ErrorList change re-announce ValidationMessage and CanInstall.
        /// </summary>
        public void Initialize(Action<bool>? OnBusyChanged)
        {

            Installer = new ZenleZo.Windows.Setup.Install.Installer(Log.Add) { Progress = Progress };
            this.BusyChanged = OnBusyChanged;
            this.ErrorList.CollectionChanged += delegate
            {
                Update(["ValidationMessage", "CanInstall"]);
            };

            initialized = true;
        }


        /// <summary>
        /// Builds the command script.
        /// </summary>
        public async Task<string> BuildScript(CancellationToken ct)
        {
            // Not run through RunAsync, so it is neither blocked by a busy job nor marks the model
            // busy.
            if (Installer is null) throw new InvalidOperationException("Requires call to Initialize.");
            return await Installer.BuildScript(this.Options.Commands, ct);
        }

        /// <summary>
        /// Installs the software to the local system.
        /// </summary>
        /// <param name="onSuccess">What to do if the install completes successfully.</param>
        /// <param name="onFailure">What to do if the install fails because of a problem with another process.</param>
        public async Task InstallAsync(Action? onSuccess = null, Action<Exception>? onFailure = null)
        {
            if (Installer is null) throw new InvalidOperationException("Requires call to Initialize.");
            // A call made while another job is busy returns without installing or calling either
            // callback; onSuccess runs only if Install completes without throwing, and
            // cancellation reaches neither callback.
            await RunAsync(
                work: async (ct) =>
                {
                    await Installer.Install(Options, ct);
                    onSuccess?.Invoke();
                },
                onFailure: onFailure
            );
        }

        /// <summary>
        /// The current run's cancellation source, usually null.
        /// </summary>
        public CancellationTokenSource? Cancellation { get; private set; } = null;

        /// <summary>
        /// Event for processing a queued job.
        /// </summary>
        /// <param name="work">A task to run in the background.</param>
        /// <param name="onFailure">What to do if the task raises an unhandled exception.</param>
        /// <param name="onCancel">What to do if the user requests cancellation.</param>
        public async Task RunAsync(Func<CancellationToken, Task> work, Action<Exception>? onFailure = null, Action? onCancel = null)
        {
            // While busy the call returns at once and work never runs, with no error and no
            // callback.
            if (IsBusy) return;

            Cancellation = new();
            IsBusy = true;

            try
            {
                await work(Cancellation.Token);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is absorbed here whether or not onCancel is given, so it never
                // reaches onFailure or the caller.
                onCancel?.Invoke();
            }
            catch (Exception ex)
            {
                // Without onFailure the exception reaches the awaiting caller after the finally
                // block has reset state.
                if (onFailure is null)
                    throw;
                else
                    onFailure(ex);
            }
            finally
            {
                // Runs on success, cancellation and failure alike; resetting IsBusy also
                // re-announces CanInstall and ValidationMessage.
                IsBusy = false;
                CurrentStep = "";
                ProgressValue = 0;

                Cancellation?.Dispose();
                Cancellation = null;
            }
        }

        public string ValidationMessage
        {
            get
            {
                // Empty while busy or before Initialize; otherwise the first non-null error's
                // message, e.g. [null, "A", "B"] gives "A".
                if (IsBusy || !initialized) return "";

                return ErrorList.FirstOrDefault(e => e.HasValue)?.Message ?? "";
            }
        }
        public ObservableCollection<OptionError?> ErrorList { get; }

        /// <summary>
        /// OfType skips null entries, so a list holding only nulls still allows install.
        /// </summary>
        public bool CanInstall => !IsBusy && !ErrorList.OfType<OptionError>().Any();

        private bool isBusy;
        public bool IsBusy
        {
            get => isBusy;
            set
            {
                Set(ref isBusy, value, ["CanInstall", "ValidationMessage"]);
                BusyChanged?.Invoke(value);
            }
        }

        /// <summary>
        /// A report of 3 of 10 with step "Copying" sets ProgressValue 3, ProgressMax 10 and
        /// CurrentStep "Copying", each announced only if it changed.
        /// </summary>
        public void Progress(int done, int total, string desc)
        {
            ProgressValue = done;
            ProgressMax = total;
            CurrentStep = desc;
        }

        private string currentStep;
        public string CurrentStep
        {
            get => currentStep;
            set => Set(ref currentStep, value);
        }

        private int progressValue;
        public int ProgressValue
        {
            get => progressValue;
            set => Set(ref progressValue, value);
        }

        private int progressMax;
        public int ProgressMax
        {
            get => progressMax;
            // Clamped to at least 1, so a total of 0 or less stores 1.
            set => Set(ref progressMax, value < 1 ? 1 : value);
        }

        private bool progressIndeterminate;
        public bool ProgressIndeterminate
        {
            get => progressIndeterminate;
            set => Set(ref progressIndeterminate, value);
        }

        /// <summary>
        /// When the default comparer finds the value equal, nothing is stored or raised and false
        /// is returned; otherwise the caller's name is announced, then each name in fieldsChanged.
        /// </summary>
        protected bool Set<T>(ref T field, T value, string[]? fieldsChanged = null, [CallerMemberName] string? name = null)
        {
            if (System.Collections.Generic.EqualityComparer<T>.Default.Equals(field, value))
                return false;

            field = value;

            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

            if (fieldsChanged is not null)
                foreach (var changed in fieldsChanged)
                    this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(changed));

            return true;
        }

        public void Update(params string[] fields)
        {
            foreach (var field in fields)
            {
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(field));
            }
        }

        /// <summary>
        /// Scans for a bundled ClientGuid or one already set in the registry.
        /// </summary>
        /// <returns>A Guid if one is found, otherwise null.</returns>
        public async Task<Guid?> ScanForExistingClientGuid()
        {
            if (Installer is null) throw new InvalidOperationException("Requires call to Initialize.");

            WriteLog("Locating ClientGuid");

            // Stays null if neither source yields a non-empty GUID or if RunAsync skips the work
            // because another job is busy; read errors reach the caller since no onFailure is
            // given.
            Guid? foundGuid = default;
            var parsedGuid = Guid.Empty;

            await RunAsync(
                work: async (ct) =>
                {
                    string? loadedGuid;
                    // A non-empty GUID parsed from clientguid.txt, resolved against the working
                    // directory, wins and skips the store; unparsable or empty content falls
                    // through to the stored ClientGuid.
                    if (System.IO.File.Exists("clientguid.txt"))
                    {
                        loadedGuid = System.IO.File.ReadAllText("clientguid.txt");
                        if (Guid.TryParse(loadedGuid, out parsedGuid) && parsedGuid != Guid.Empty)
                        {
                            foundGuid = parsedGuid;
                            WriteLog($"Found bundled ClientGuid: {foundGuid}");
                            return;
                        }
                    }
                    loadedGuid = LocalDataStore.GetStringValue("ClientGuid");
                    if (Guid.TryParse(loadedGuid, out parsedGuid) && parsedGuid != Guid.Empty)
                    {
                        foundGuid = parsedGuid;
                        WriteLog($"Found local system ClientGuid: {foundGuid}");
                    }
                }
            );
            return foundGuid;
        }

        internal async Task ScanForExistingInstall()
        {
            if (Installer is null) throw new InvalidOperationException("Requires call to Initialize.");

            WriteLog("Searching for an existing TechIDAgent.Windows installation");

            // Exceptions from the scan are rethrown to the caller because no onFailure is given.
            // ExistingInstall is set only by a scan that ran, so a skipped scan keeps the last one.
            await RunAsync(work: async (ct) =>
            {
                this.ExistingInstall = await Installer.ScanForExistingInstall(ct);
            });
        }
    }
}
