using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace ByMeConfigurator.Common
{
    /// <summary>
    /// Writes log lines to the debug output and to one file per run, named after the run's start
    /// (LogFilenameFormat + ".log"), in FileRepository.DefaultLogFilesFolderName. File writes run
    /// in order in the background, so callers never wait for them.
    /// </summary>
    public static class PCLLogger
    {
        public enum LogLevel
        {
            Debug,
            Info,
            Warn,
            Error
        }

        public const string LogFilenameFormat = "yyyy-MM-dd_HH-mm-ss";
        private const string LogFileExtension = ".log";

        public static LogLevel MinLogLevel { get; set; } = LogLevel.Debug;

        /// <summary>
        /// When on, request parameters and other private data are left out of the logs.
        /// </summary>
        public static bool PrivateLoggingEnabled { get; set; } = true;

        private static readonly string logFileName = DateTime.Now.ToString(LogFilenameFormat, CultureInfo.InvariantCulture) + LogFileExtension;
        private static readonly object writeGate = new object();
        private static Task pendingWrites = Task.CompletedTask;
        // Set while a line is being written, so that FileRepository's own error log does not loop back into the file.
        private static readonly AsyncLocal<bool> writing = new AsyncLocal<bool>();

        public static void Debug(string msg, bool doLogInFileOnly = false) => Log(LogLevel.Debug, msg, doLogInFileOnly);

        public static void Info(string msg, bool doLogInFileOnly = false) => Log(LogLevel.Info, msg, doLogInFileOnly);

        public static void Warn(string msg) => Log(LogLevel.Warn, msg, false);

        public static void Error(string msg, bool doLogInFileOnly = false) => Log(LogLevel.Error, msg, doLogInFileOnly);

        public static void Error(Exception e, bool doLogInFileOnly = false) => Log(LogLevel.Error, e?.ToString(), doLogInFileOnly);

        public static void Error(string msg, Exception e, bool doLogInFileOnly = false) => Log(LogLevel.Error, msg + " " + e, doLogInFileOnly);

        private static void Log(LogLevel level, string msg, bool doLogInFileOnly)
        {
            if (level < MinLogLevel)
            {
                return;
            }
            string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {msg}";
            if (!doLogInFileOnly)
            {
                System.Diagnostics.Debug.WriteLine(line);
            }
            if (writing.Value)
            {
                return;
            }
            lock (writeGate)
            {
                pendingWrites = pendingWrites.ContinueWith(async _ =>
                {
                    writing.Value = true;
                    try
                    {
                        await FileRepository.Instance.AppendTextToFile(logFileName, line + Environment.NewLine, FileRepository.DefaultLogFilesFolderName);
                    }
                    catch (Exception)
                    {
                    }
                }, TaskScheduler.Default).Unwrap();
            }
        }

        /// <summary>
        /// Deletes the log files older than the given number of hours.
        /// </summary>
        public static async Task CleanLogsFolder(int hours)
        {
            foreach (string fileName in await GetLogFileNames())
            {
                if (fileName != logFileName && GetLogFileCreationDate(fileName) < DateTime.Now.AddHours(-hours))
                {
                    await RemoveLogFile(fileName);
                }
            }
        }

        public static async Task<List<string>> GetLogFileNames()
        {
            List<string> fileNames = await FileRepository.Instance.GetFolderFileNames(FileRepository.DefaultLogFilesFolderName);
            fileNames.Sort(StringComparer.Ordinal);
            return fileNames;
        }

        public static Task RemoveLogFile(string fileName) => FileRepository.Instance.DeleteFile(fileName, FileRepository.DefaultLogFilesFolderName);

        public static Task<string> GetLogFilePath(string fileName) => FileRepository.GetFilePath(fileName, FileRepository.DefaultLogFilesFolderName);

        public static Task<string> GetLogFileContent(string fileName) => FileRepository.Instance.ReadTextFile(fileName, FileRepository.DefaultLogFilesFolderName);

        /// <summary>
        /// Read from the file name; DateTime.MinValue for a name that is not a log file's.
        /// </summary>
        public static DateTime GetLogFileCreationDate(string fileName)
        {
            DateTime.TryParseExact(Path.GetFileNameWithoutExtension(fileName), LogFilenameFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime creation);
            return creation;
        }
    }
}
