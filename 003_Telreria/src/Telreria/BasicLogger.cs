/*
 * Writes log lines to the console and to a file named after the log name under a log root, and
 * filters them by one process-wide level. Every BasicLogger shares the static level, rotation
 * counter and lock, so constructing one resets the level for all. The current file is rotated when
 * it is larger than MaxLogFileSize or was created more than DaysToKeepLogsUncompressed days ago:
 * it is renamed with a date mark and a fresh file is started. Rotation runs at construction and,
 * with InlineLogRotation, from Log after enough calls. CompressOlderLogs and DeleteOlderLogs gzip
 * and then remove rotated files, but only when called.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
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
        /// <summary>
        /// Fixed in the constructor; changing LogRootDefault later does not move an existing
        /// logger.
        /// </summary>
        private string LogRoot;
        /// <summary>
        /// Receives every message before level filtering. The constructor sets it to the empty
        /// LogWatcherDefault, and Log swallows any exception it throws.
        /// </summary>
        public Action<string, LogLevels> LogWatcher;
        public bool LogToConsole = false;
        public bool LogToFile = true;

        public static LogLevels DefaultLogLevel = LogLevels.Info;
        public static int DaysToKeepLogsCompressed = 180;
        public static int DaysToKeepLogsUncompressed = 7;
        public static int MaxLogFileSize = 100_000_000;
        public static bool InlineLogRotation = true;

        private static int RotationCheckMax = 1000;
        /// <summary>
        /// Counts Log calls between rotation checks and is shared by all instances; RotateLogs
        /// resets it to zero. IsLogCheckDue reports due only once it exceeds RotationCheckMax,
        /// which is after 1001 increments. Only RotateLogs resets it, so once it is due, every
        /// later check reads due until a rotation happens.
        /// </summary>
        private static int RotationCheckCount = RotationCheckMax;
        public static readonly string ProgramFilesRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Telreria Software");
        public static string LogRootDefault = Path.Combine(ProgramFilesRoot, "Logs");
        private readonly string LogModule;
        private readonly string LogFilePrefix;
        private readonly string LogFilePathPrefix;
        private readonly string LogFilePath;
        public static LogLevels CurrentLogLevel = LogLevels.Info;
        private static object log_lock = new object();

        /// <summary>
        /// Only loggers constructed afterwards use the new root. If the assembly location yields no
        /// directory, it falls back to the main module's folder.
        /// </summary>
        public static void SetLogRootEXEPath()
        {
            string path = Path.GetDirectoryName(
            Assembly.GetExecutingAssembly().Location);
            if (path == null) path = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule?.FileName) ?? "";
            LogRootDefault = Path.Combine(path, "Logs");
        }

        public string GetLogFilePath()
        {
            return LogFilePath;
        }
        /// <summary>
        /// Log drops a message whose level is numerically below CurrentLogLevel: with Info (4)
        /// current, Debug (3) is dropped and Warning (5) is kept.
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
            Fatal = 7,
        }

        /// <summary>
        /// Throws on null. Unknown names return Unspecified.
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

        public void LogWatcherDefault(string message, LogLevels logLevel)
        {
        }

        /// <summary>
        /// Overwrites the shared CurrentLogLevel for every logger. An empty or whitespace logRoot
        /// uses LogRootDefault; for example, logName "TechIDAgent" gives the file TechIDAgent.log
        /// under that root. Rotation runs right away.
        /// </summary>
        public BasicLogger(string logName = "TelreriaApplication", string logModule = "", LogLevels logLevel = LogLevels.Info, string logRoot = "", bool logToConsole = true, bool logToFile = true)
        {
            CurrentLogLevel = logLevel;
            LogModule = logModule;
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
            if (!LogToFile) return;
            if (File.Exists(LogFilePath))
            {
                File.Delete(LogFilePath);
            }
        }

        private void CheckCreateLoggingDirectory()
        {
            if (!LogToFile) return;
            if (!Directory.Exists(LogRoot))
            {
                Directory.CreateDirectory(LogRoot);
            }
        }

        /// <summary>
        /// Writes newPath + ".gz", or path + ".gz" when newPath is blank, and then deletes the
        /// source unless deleteOriginal is false.
        /// </summary>
        private void GZipFile(string path, string newPath = "", bool deleteOriginal = true)
        {
            if (string.IsNullOrWhiteSpace(newPath)) newPath = path;
            var fileToCompress = File.OpenRead(path);
            var compressedFileStream = File.OpenWrite(newPath + ".gz");
            var compressionStream = new GZipStream(compressedFileStream, CompressionMode.Compress);

            fileToCompress.CopyTo(compressionStream);

            compressionStream.Close();
            compressedFileStream.Close();
            fileToCompress.Close();

            if (deleteOriginal)
                File.Delete(path);
        }

        private DateTime GetFileCreation(string path)
        {
            return File.GetCreationTime(path);
        }

        private string GetDateMark()
        {
            return DateTime.Now.ToString("yyyyMMdd-HHmmss");
        }

        private bool IsLogTooBig()
        {
            return new FileInfo(LogFilePath).Length > MaxLogFileSize;
        }
        /// <summary>
        /// Measured from creation time, which RotateLogs resets for each new file. With the default
        /// 7 days, a file created 8 days ago counts as old.
        /// </summary>
        private bool IsLogOld()
        {
            return GetFileCreation(LogFilePath) < DateTime.Now.AddDays(-DaysToKeepLogsUncompressed);
        }

        private bool IsLogCheckDue()
        {
            if (!LogToFile) return false;
            if (RotationCheckCount > RotationCheckMax) {
                return true;
            }

            RotationCheckCount++;
            return false;
        }

        private void MarkNewLog()
        {
            // Replaces any existing content with a one-line header that carries the current date
            // mark.
            File.WriteAllText(LogFilePath, "new log file started " + GetDateMark() + Environment.NewLine);
        }

        /// <summary>
        /// When the log directory holds no files at all, a header file is written. Otherwise an
        /// existing current file that is too big or too old is renamed to
        /// prefix.yyyyMMdd-HHmmss.log and a new file is begun. If other files exist but the current
        /// log does not, nothing is created here, and the first Log append creates the file without
        /// a header.
        /// </summary>
        public void RotateLogs()
        {
            if (LogToFile)
            {
                RotationCheckCount = 0;
                CheckCreateLoggingDirectory();

                var files = Directory.EnumerateFiles(LogRoot);
                if (files.Count() == 0 && LogToFile)
                {
                    MarkNewLog();
                }
                else
                {
                    if (File.Exists(LogFilePath) && (IsLogTooBig() || IsLogOld()))
                    {
                        var newpath = LogFilePathPrefix + "." + GetDateMark() + ".log";
                        File.Move(LogFilePath, newpath);
                        File.Delete(LogFilePath);
                        if (LogToFile)
                        {
                            MarkNewLog();
                            // Setting the creation time makes IsLogOld count from this restart.
                            // Windows can otherwise give a file recreated under the same name soon
                            // after the old file's creation time.
                            File.SetCreationTime(LogFilePath, DateTime.Now);
                        }
                    }
                }
            }

        }

        public void CompressOlderLogs()
        {
            if (!LogToFile) return;
            // The pattern matches only rotated files, prefix.mark.log, and never the current
            // prefix.log.
            var files = Directory.EnumerateFiles(LogRoot, Path.GetFileName(LogFilePathPrefix) + ".*.log");
            DateTime compressTimePoint = DateTime.Now.AddDays(-DaysToKeepLogsUncompressed);
            foreach (var f in files)
            {
                // Age is taken from the last write time, so a rotated file is gzipped once its
                // final entry is more than DaysToKeepLogsUncompressed days old.
                if (File.GetLastWriteTime(f) < compressTimePoint)
                {
                    Log("Compressing " + f, LogLevels.Info);
                    GZipFile(f);
                    Log("Compressed " + f, LogLevels.Info);
                }
            }
        }

        public void DeleteOlderLogs()
        {
            if (!LogToFile) return;
            var files = Directory.EnumerateFiles(LogRoot, Path.GetFileName(LogFilePathPrefix) + ".*.log.gz");
            DateTime deleteTimePoint = DateTime.Now.AddDays(-DaysToKeepLogsCompressed);
            foreach (var f in files)
            {
                // GZipFile creates each .gz new, so its last write time is the time of
                // compression. With the defaults, a file is deleted about 180 days after it was
                // compressed, not 180 days after its last log entry.
                if (File.GetLastWriteTime(f) < deleteTimePoint)
                {
                    Log("Deleting " + f, LogLevels.Info);
                    File.Delete(f);
                    Log("Deleted " + f, LogLevels.Info);
                }
            }

        }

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
                    // A missing file gives this placeholder text instead of an exception; other IO
                    // errors propagate to the caller.
                    return "Log file is empty.";
                }
            }
        }
        public void CheckLogFileRotation()
        {
            if (!LogToFile) return;
            // Size and age are examined only when a check is due and the file exists.
            if (IsLogCheckDue() && File.Exists(LogFilePath) && (IsLogTooBig() || IsLogOld()))
            {
                RotateLogs();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LogMethodCall(LogLevels logLevel = LogLevels.Trace)
        {
            var st = new StackTrace();
            // Frame 0 is this method and frame 1 is its caller. NoInlining keeps this method from
            // being merged into the caller, which would shift the frames.
            var sf = st.GetFrame(1);
            var currentMethodName = sf.GetMethod();
            Log(currentMethodName.DeclaringType?.Name + "::" + currentMethodName.Name + " - Start", logLevel);
        }

        public void LogMethodCallEnd(LogLevels logLevel = LogLevels.Trace)
        {
            StackTrace st = new StackTrace();
            StackFrame sf = st.GetFrame(1);
            var currentMethodName = sf.GetMethod();
            Log(currentMethodName.DeclaringType?.Name + "::" + currentMethodName.Name + " - End", logLevel);
        }

        public void LogException(Exception ex, LogLevels logLevel = LogLevels.Trace)
        {
            var st = new StackTrace();
            // Frame 1 names the method that called LogException, which is not necessarily where
            // the exception was thrown; the exception's own stack trace follows as a second entry.
            var sf = st.GetFrame(1);
            var currentMethodName = sf.GetMethod();
            Log(currentMethodName.DeclaringType?.Name + "::" + currentMethodName.Name + " - Exception " + ex.Message, logLevel);
            Log(ex.StackTrace, logLevel);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LogParameter(string name, object obj, LogLevels logLevel = LogLevels.Trace)
        {
            var type = obj?.GetType() ?? typeof(object);
            // Simple values are written inline. Anything else, including null (typed as object),
            // is expanded member by member by GetMembersAsString, which prints "Object is null."
            // for null.
            if (type.IsPrimitive || obj is string || obj is decimal ||
                obj is DateTime || obj is Guid || obj is Enum)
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

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GetMembersAsString(object obj, StringBuilder sb, LogLevels logLevel = LogLevels.Trace)
        {
            if (obj == null)
            {
                sb.AppendLine("  Object is null.");
                return;
            }

            var type = obj.GetType();

            // Handle primitives and simple objects
            if (type.IsPrimitive || obj is string || obj is decimal ||
                obj is DateTime || obj is Guid)
            {
                sb.AppendLine($"  Value: {obj}");
                return;
            }

            // Reflect properties
            var properties = type.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
            foreach (var prop in properties)
            {
                try
                {
                    var value = prop.GetValue(obj);
                    sb.AppendLine($"  Property: {prop.Name}, Value: {value}");
                }
                catch (Exception ex)
                {
                    sb.AppendLine($"  Property: {prop.Name}, Value: Could not retrieve value. Exception: {ex.Message}");
                }
            }

            // Reflect fields
            var fields = type.GetFields(BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
            foreach (var field in fields)
            {
                try
                {
                    var value = field.GetValue(obj);
                    sb.AppendLine($"  Field: {field.Name}, Value: {value}");
                }
                catch (Exception ex)
                {
                    sb.AppendLine($"  Field: {field.Name}, Value: Could not retrieve value. Exception: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Unspecified is treated as Info, both for the message and for an unset current level.
        /// Console lines carry the level, and Error and Fatal go to standard error; file lines
        /// carry only module, time and message.
        /// </summary>
        public void Log(string message, LogLevels logLevel = LogLevels.Unspecified)
        {
            try
            {
                LogWatcher?.Invoke(message, logLevel);
            }
            catch
            {
            }

            if (CurrentLogLevel == LogLevels.Unspecified) CurrentLogLevel = LogLevels.Info;
            if (logLevel == LogLevels.Unspecified) logLevel = LogLevels.Info;
            if (logLevel < CurrentLogLevel) return;
            try
            {
                lock (log_lock)
                {
                    // While no check is due, this call itself increments the shared counter.
                    if (IsLogCheckDue() && InlineLogRotation)
                    {
                        CheckLogFileRotation();
                    }
                    if (LogToConsole)
                    {
                        if (logLevel == LogLevels.Error || logLevel == LogLevels.Fatal)
                        {
                            Console.Error.WriteLine($"{LogModule}\t{DateTime.Now}\t{logLevel}\t{message}");
                        }
                        else
                        {
                            Console.WriteLine($"{LogModule}\t{DateTime.Now}\t{logLevel}\t{message}");
                        }
                    }
                    if (LogToFile)
                    {
                        try
                        {
                            File.AppendAllText(LogFilePath, $"{LogModule}\t{DateTime.Now}\t{message}{Environment.NewLine}");
                        }
                        catch (DirectoryNotFoundException)
                        {
                            // A missing directory is created and the append retried once. A second
                            // failure, like any other error here, is dropped by the outer catch.
                            CheckCreateLoggingDirectory();
                            File.AppendAllText(LogFilePath, $"{LogModule}\t{DateTime.Now}\t{message}{Environment.NewLine}");
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Do nothing
            }
        }


    }
}
