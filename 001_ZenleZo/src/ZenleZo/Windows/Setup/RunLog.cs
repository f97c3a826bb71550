using Telreria;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Threading;

namespace ZenleZo.Windows.Setup
{
    public class RunLog
    {
        public static BasicLogger.LogLevels MinimumLogLevel = BasicLogger.LogLevels.Info;

        private const int MaxVisibleEntries = 5000;

        public event Action<LogEntry>? EntryAdded;

        public ObservableCollection<LogEntry> Entries { get; } = new ObservableCollection<LogEntry>();

        public string LogFilePath { get; }


        private readonly object fileLock = new object();

        public RunLog()
        {
            string folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "MeldaBex", "TechIDAgent.Windows", "InstallerLogs");

            try
            {
                Directory.CreateDirectory(folder);
            }
            catch
            {
                // If we can't create a folder in their user profile folder, we really don't
                // have options to mitigate
                folder = Path.GetTempPath();
            }

            LogFilePath = Path.Combine(folder,
                $"Installer_{DateTime.Now:yyyyMMdd_HHmmss}.log");
        }

        public void Add(string text, BasicLogger.LogLevels severity = BasicLogger.LogLevels.Info)
        {

            // Messages below the static minimum level are dropped from both the screen and the
            // file.
            if (severity < MinimumLogLevel)
                return;


            if (text is null) return;

            var entry = new LogEntry
            {
                Text = text,
                Severity = severity
            };

            // Outside a WPF application this falls back to the calling thread's dispatcher, so the
            // entry is added inline.
            var dispatcher = (Application.Current as DispatcherObject)?.Dispatcher
                             ?? Dispatcher.CurrentDispatcher;

            if (dispatcher.CheckAccess())
            {
                // Safe to add on the UI thread.
                AddCore(entry);
            }
            else
            {
                // Background thread: marshal to UI. BeginInvoke keeps logging nonblocking for the installer,
                // so the UI stays purely a display of information and the installer code the single source of truth.
                dispatcher.BeginInvoke(new Action(() => AddCore(entry)));
            }

            // File-based logging
            WriteToFile(entry);
        }

        private void AddCore(LogEntry entry)
        {
            // Keep the UI thread responsive by capping retained entries.
            Entries.Add(entry);
            // At most 5000 entries are kept, with the oldest removed first. The file keeps
            // everything.
            while (Entries.Count > MaxVisibleEntries)
                Entries.RemoveAt(0);

            EntryAdded?.Invoke(entry);
        }

        private void WriteToFile(LogEntry entry)
        {
            try
            {
                // The lock serialises appends from several threads to the one log file.
                lock (fileLock)
                {
                    File.AppendAllText(LogFilePath, entry.ToString() + Environment.NewLine, Encoding.UTF8);
                }
            }
            catch
            {
                // Logging must never crash the installer.
            }
        }

        /// <summary>
        /// Only clears the on-screen list. The log file is left untouched.
        /// </summary>
        public void Clear() => Entries.Clear();

        public string GetText()
        {
            var sb = new StringBuilder();
            // Reads Entries without marshalling, so it should be called on the UI thread.
            foreach (var e in Entries) sb.AppendLine(e.ToString());
            return sb.ToString();
        }
    }
}
