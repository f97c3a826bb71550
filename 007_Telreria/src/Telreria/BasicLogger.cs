/*
 * Writes leveled log lines to the console and to one file per logger under a shared log folder,
 * and manages that file's lifecycle. Log filters by level, then appends under one static lock;
 * after a run of calls it checks whether the current file is too large or old and rotates it by
 * renaming it with a timestamp. Rotated files matching the logger's prefix are gzip-compressed by
 * CompressOlderLogs and removed by DeleteOlderLogs, both by last write time. Several settings,
 * including CurrentLogLevel and the rotation counter, are static, so all instances share them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;

namespace Telreria
{
    public class BasicLogger
    {
        public static LogLevels DefaultLogLevel = LogLevels.Info;
        /// <summary>
        /// Compressed archives are removed by DeleteOlderLogs after this many days without a write;
        /// plain rotated files are compressed after DaysToKeepLogsUncompressed days, which also
        /// bounds the live log's age by its creation time.
        /// </summary>
        public static int DaysToKeepLogsCompressed = 180;
        public static int DaysToKeepLogsUncompressed = 7;
        /// <summary>
        /// Size limit in bytes for the live log; IsLogTooBig compares against it with a strict
        /// greater-than.
        /// </summary>
        public static int MaxLogFileSize = 100000000;
        public static bool InlineLogRotation = true;
        /// <summary>
        /// Number of logging calls between rotation checks. The counter starts at the maximum, but
        /// the constructor's RotateLogs resets it to zero before any Log call.
        /// </summary>
        static int RotationCheckMax = 1000;
        static int RotationCheckCount = RotationCheckMax;

        public static readonly string ProgramFilesRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Telreria Software");
        public static string LogRootDefault = Path.Combine(ProgramFilesRoot, "Logs");
        /// <summary>
        /// Shared by every instance, and each constructor overwrites it, so the most recently built
        /// logger sets the threshold for all of them.
        /// </summary>
        public static LogLevels CurrentLogLevel = LogLevels.Info;

        private string LogRoot;
        /// <summary>
        /// Static, so one lock serialises writes and reads from every BasicLogger instance in the
        /// process.
        /// </summary>
        private static object log_lock = new object();
        public Action<string, LogLevels> LogWatcher;
        public bool LogToConsole;
        public bool LogToFile = true;

        private readonly string LogFilePrefix;
        private readonly string LogFilePathPrefix;
        private readonly string LogFilePath;

        /// <summary>
        /// Only loggers constructed after this call pick up the new default, because the
        /// constructor copies LogRootDefault into LogRoot. If neither the assembly location nor the
        /// main module yields a directory, the folder becomes a relative "Logs" under the current
        /// directory.
        /// </summary>
        public static void SetLogRootEXEPath()
        {
            string? exeDir =
                Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)
                ?? Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName);

            if (exeDir == null)
                exeDir = string.Empty;
            LogRootDefault = Path.Combine(exeDir, "Logs");
        }

        public string GetLogFilePath()
        {
            return LogFilePath;
        }

        /// <summary>
        /// Matching ignores case, and unknown text maps to Unspecified, which Log later treats as
        /// Info. A null value throws when ToLowerInvariant is called on it.
        /// </summary>
        public static LogLevels LogLevelFromString(string value)
        {
            switch (value.ToLowerInvariant())
            {
                case "verbose":
                    return LogLevels.Verbose;

                case "trace":
                    return LogLevels.Trace;

                case "debug":
                    return LogLevels.Debug;

                case "info":
                    return LogLevels.Info;

                case "warning":
                    return LogLevels.Warning;

                case "error":
                    return LogLevels.Error;

                case "fatal":
                    return LogLevels.Fatal;

                default:
                    return LogLevels.Unspecified;
            }
        }

        /// <summary>
        /// Does nothing; it is assigned in the constructor so LogWatcher starts out non-null.
        /// </summary>
        public void LogWatcherDefault(string message, LogLevels logLevel)
        {
        }

        /// <summary>
        /// The fields are set in dependency order: LogRoot, then the path prefix, then the file
        /// path, because RotateLogs at the end uses all of them. With logName "App" and the default
        /// root, the file is ProgramFiles\Telreria Software\Logs\App.log.
        /// </summary>
        public BasicLogger(string logName = "TelreriaApplication", LogLevels logLevel = LogLevels.Info, string logRoot = "", bool logToConsole = true, bool logToFile = true)
        {
            CurrentLogLevel = logLevel;
            LogFilePrefix = logName;
            LogToConsole = logToConsole;
            LogToFile = logToFile;
            LogRoot = string.IsNullOrWhiteSpace(logRoot) ? LogRootDefault : logRoot;
            LogFilePathPrefix = Path.Combine(LogRoot, LogFilePrefix);
            LogFilePath = LogFilePathPrefix + ".log";
            LogWatcher = LogWatcherDefault;
            RotateLogs();
        }

        public void DeleteLogFile()
        {
            if (File.Exists(LogFilePath))
                File.Delete(LogFilePath);
        }
        private void CheckCreateLoggingDirectory()
        {
            if (!Directory.Exists(LogRoot))
                Directory.CreateDirectory(LogRoot);
        }
        /// <summary>
        /// The output is written to newPath plus ".gz", so with the default arguments "x.log"
        /// becomes "x.log.gz" and "x.log" is deleted.
        /// </summary>
        private void GZipFile(string path, string newPath = "", bool deleteOriginal = true)
        {
            if (string.IsNullOrWhiteSpace(newPath))
                newPath = path;

            FileStream originalFileStream = File.OpenRead(path);
            FileStream compressedFileStream = File.OpenWrite(newPath + ".gz");
            GZipStream compressionStream = new GZipStream(compressedFileStream, CompressionMode.Compress);

            originalFileStream.CopyTo(compressionStream);

            compressionStream.Close();
            compressedFileStream.Close();
            originalFileStream.Close();

            if (deleteOriginal)
                File.Delete(path);
        }
        private DateTime GetFileCreation(string path)
        {
            return File.GetCreationTime(path);
        }
        private string GetDateMark()
        {
            // Stamps have one-second resolution; rotating twice in the same second yields the same
            // target name, and File.Move then throws because the destination exists.
            return DateTime.Now.ToString("yyyyMMdd-HHmmss");
        }
        private bool IsLogTooBig()
        {
            // FileInfo.Length throws if the file is missing, which is why callers test File.Exists
            // first.
            return new FileInfo(LogFilePath).Length > MaxLogFileSize;
        }
        private bool IsLogOld()
        {
            return GetFileCreation(LogFilePath) < DateTime.Now.AddDays(-DaysToKeepLogsUncompressed);
        }
        /// <summary>
        /// Once the counter passes RotationCheckMax it is no longer incremented, so every later
        /// call reports due until RotateLogs sets it back to zero. Tracing from zero: 1001 calls
        /// return false, and the 1002nd returns true.
        /// </summary>
        private bool IsLogCheckDue()
        {
            if (RotationCheckCount > RotationCheckMax)
                return true;
            else
                RotationCheckCount++;
            return false;
        }
        private void MarkNewLog()
        {
            File.WriteAllText(LogFilePath, "new log file started " + GetDateMark() + Environment.NewLine);
        }
        public void RotateLogs()
        {
            // Resetting here restarts the countdown whether or not a rotation follows.
            RotationCheckCount = 0;
            CheckCreateLoggingDirectory();

            //new log if newly created.
            if (Directory.EnumerateFiles(LogRoot).Count() == 0 && LogToFile)
            {
                MarkNewLog();
                return;
            }

            if (File.Exists(LogFilePath))
            {
                if (IsLogTooBig() || IsLogOld())
                {
                    // The timestamped name matches the prefix.*.log pattern that CompressOlderLogs
                    // searches for.
                    string newlog = LogFilePathPrefix + "." + GetDateMark() + ".log";
                    File.Move(LogFilePath, newlog);
                    File.Delete(LogFilePath);
                    if (LogToFile)
                    {
                        MarkNewLog();
                        // Setting the creation time makes IsLogOld count the new file's age from
                        // this moment.
                        File.SetCreationTime(LogFilePath, DateTime.Now);
                    }
                }
            }
        }
        /// <summary>
        /// These Log calls take the lock themselves; this method does not hold it while
        /// compressing.
        /// </summary>
        public void CompressOlderLogs()
        {
            IEnumerable<string> filesUncompressed = Directory.EnumerateFiles(LogRoot, Path.GetFileName(LogFilePathPrefix) + ".*.log");
            DateTime olderThan = DateTime.Now.AddDays(-DaysToKeepLogsUncompressed);
            foreach (string file in filesUncompressed)
            {
                if (File.GetLastWriteTime(file) < olderThan)
                {
                    Log("Compressing " + file, LogLevels.Info);
                    GZipFile(file);
                    Log("Compressed " + file, LogLevels.Info);
                }
            }
        }
        public void DeleteOlderLogs()
        {
            IEnumerable<string> filesCompressed = Directory.EnumerateFiles(LogRoot, Path.GetFileName(LogFilePathPrefix) + ".*.log.gz");
            DateTime olderThan = DateTime.Now.AddDays(-DaysToKeepLogsCompressed);
            foreach (string file in filesCompressed)
            {
                if (File.GetLastWriteTime(file) < olderThan)
                {
                    Log("Deleting " + file, LogLevels.Info);
                    File.Delete(file);
                    Log("Deleted " + file, LogLevels.Info);
                }
            }
        }
        /// <summary>
        /// The shared lock keeps a concurrent Log append from interleaving with the read. A missing
        /// file yields a fixed message instead of an exception.
        /// </summary>
        public string GetLogContents()
        {
            lock (log_lock)
            {
                try
                {
                    return File.ReadAllText(LogFilePath);
                }
                catch (FileNotFoundException)
                {
                    return "Log file is empty.";
                }
            }
        }

        public void CheckLogFileRotation()
        {
            // Runs only when the shared counter is due. If the file is neither too big nor too
            // old, RotateLogs is not called, the counter is not reset, and the check repeats on
            // every following log call.
            if (IsLogCheckDue())
            {
                if (File.Exists(LogFilePath))
                {
                    if (IsLogTooBig() || IsLogOld())
                    {
                        RotateLogs();
                    }
                }
            }
        }

        /// <summary>
        /// NoInlining keeps this method as its own stack frame, so frame 1 is the method that
        /// called it and its name appears in the entry line.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LogMethodCall(LogLevels logLevel = LogLevels.Trace)
        {
            var stackTrace = new System.Diagnostics.StackTrace();
            var methodBase = stackTrace.GetFrame(1).GetMethod();
            Log(methodBase.DeclaringType?.Name + "::" + methodBase.Name + " - Start", logLevel);
        }

        public void LogMethodCallEnd(LogLevels logLevel = LogLevels.Trace)
        {
            var stackTrace = new System.Diagnostics.StackTrace();
            var methodBase = stackTrace.GetFrame(1).GetMethod();
            Log(methodBase.DeclaringType?.Name + "::" + methodBase.Name + " - End", logLevel);
        }

        /// <summary>
        /// Writes two entries, the caller name with the exception message and then the exception's
        /// stack trace, both at the given level.
        /// </summary>
        public void LogException(Exception ex, LogLevels logLevel = LogLevels.Trace)
        {
            var stackTrace = new System.Diagnostics.StackTrace();
            var methodBase = stackTrace.GetFrame(1).GetMethod();
            Log($"{methodBase.DeclaringType?.Name}::{methodBase.Name} - Exception {ex.Message}", logLevel);
            Log(ex.StackTrace, logLevel);
        }

        /// <summary>
        /// Primitives, strings, decimals, dates, Guids and enums print on one line. A null argument
        /// fails every test and goes to GetMembersAsString, which reports it as null.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LogParameter(string name, object obj, LogLevels logLevel = LogLevels.Trace)
        {
            // simple values are single liners.
            if (obj?.GetType().IsPrimitive == true || obj is string || obj is decimal || obj is DateTime || obj is Guid || obj is Enum)
            {
                Log($"  Parameter {name} : {obj}", logLevel);
            }
            else
            {
                var sb = new StringBuilder();
                GetMembersAsString(obj, sb);
                Log($"  Parameter {name}{Environment.NewLine}{sb}  End of {name}", logLevel);
            }
        }

        /// <summary>
        /// Only one level is listed: each public and non-public instance property and field is
        /// printed with its value's ToString, and nested objects are not expanded. A getter that
        /// throws is reported inline so one bad member does not stop the listing.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GetMembersAsString(object obj, StringBuilder sb, LogLevels logLevel = LogLevels.Trace)
        {
            if (obj == null)
            {
                sb.AppendLine("  Object is null.");
                return;
            }

            Type type = obj.GetType();
            if (type.IsPrimitive || obj is string || obj is decimal || obj is DateTime || obj is Guid)
            {
                sb.AppendLine($"  Value: {obj}");
                return;
            }

            //  Check for properties.
            foreach (PropertyInfo prop in type.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic))
            {
                try
                {
                    object value = prop.GetValue(obj);
                    sb.AppendLine($"  Property: {prop.Name}, Value: {value}");
                }
                catch (Exception ex)
                {
                    sb.AppendLine($"  Property: {prop.Name}, Value: Could not retrieve value. Exception: {ex.Message}");
                }
            }

            //  Check for fields.
            foreach (FieldInfo field in type.GetFields(BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic))
            {
                try
                {
                    object value = field.GetValue(obj);
                    sb.AppendLine($"  Field: {field.Name}, Value: {value}");

                }
                catch (Exception ex)
                {
                    sb.AppendLine($"  Field: {field.Name}, Value: Could not retrieve value. Exception: {ex.Message}");
                }
            }
        }

        public void Log(string message, LogLevels logLevel = LogLevels.Unspecified)
        {
            // The watcher sees every message before level filtering, including the raw Unspecified
            // level, and its exceptions are swallowed.
            try
            { LogWatcher?.Invoke(message, logLevel); } catch { }

            if (CurrentLogLevel == LogLevels.Unspecified)
                CurrentLogLevel = LogLevels.Info;

            if (logLevel == LogLevels.Unspecified)
                logLevel = LogLevels.Info;

            // Levels compare by their numeric values: with the threshold at Info (4), Debug (3) is
            // dropped and Warning (5) is kept.
            if (logLevel < CurrentLogLevel)
                return;

            try
            {
                lock (log_lock)
                {
                    // IsLogCheckDue runs before InlineLogRotation is tested, so the counter still
                    // advances when inline rotation is turned off.
                    if (IsLogCheckDue() && InlineLogRotation)
                    {
                        CheckLogFileRotation();
                    }
                    if (LogToConsole)
                    {
                        // Error and Fatal go to standard error and the other levels to standard
                        // output; the file line below omits the level.
                        if (logLevel == LogLevels.Error || logLevel == LogLevels.Fatal)
                            Console.Error.WriteLine($"{DateTime.Now} {logLevel} : {message}");
                        else
                            Console.WriteLine($"{DateTime.Now} {logLevel} : {message}");
                    }
                    if (LogToFile)
                    {
                        try
                        {
                            File.AppendAllText(LogFilePath, $"{DateTime.Now} - {message}{Environment.NewLine}");
                        }
                        catch (DirectoryNotFoundException) // recreate the direcetory if the user deleted it, and add the line.
                        {
                            CheckCreateLoggingDirectory();
                            File.AppendAllText(LogFilePath, $"{DateTime.Now} - {message}{Environment.NewLine}");
                        }
                    }
                }
            }
            catch (Exception) { }
        }
        /// <summary>
        /// Declared inside BasicLogger, and ordered so that a higher value means more severe, which
        /// the threshold comparison in Log relies on.
        /// </summary>
        public enum LogLevels
        {
            Unspecified = 0,
            Verbose = 1,
            Trace = 2,
            Debug = 3,
            Info = 4,
            Warning = 5,
            Error = 6,
            Fatal = 7
        }
    }
}
