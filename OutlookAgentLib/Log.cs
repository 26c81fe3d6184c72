using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security;
using System.Windows.Forms;

namespace OutlookAgentLib
{
    /// <summary>
    ///     Logging
    /// </summary>
    public static class Log
    {
        /// <summary>
        ///     Full path to the log file, kept as a secure string
        /// </summary>
        private static SecureString _path = new SecureString();

        /// <summary>
        /// Messages whose level is above this value are dropped; the default Info keeps Error,
        /// Warning and Info lines and drops Verbose.
        /// </summary>
        public static TraceLevel LoggingLevel = TraceLevel.Info;

        /// <summary>
        ///     Full path to a log file.
        /// </summary>
        public static string LogFilePath
        {
            // The path is stored as a SecureString and turned back into a plain string on every
            // read, so each write does this conversion.
            get { return Security.ConvertToInsecureString(_path); }
            set { _path = Security.ConvertToSecureString(value); }
        }

        /// <summary>
        /// Always returns true whether or not the line was written, unlike the other overloads,
        /// which report the result of Write.
        /// </summary>
        public static bool Error(Exception ex, string message = "", params object[] args)
        {
            // An empty message with no args formats to an empty string, so the line then holds
            // only the exception text.
            Error(string.Format("{0}\n{1}", string.Format(message, args), ex));
            return true;
        }

        /// <summary>
        ///     Writes formatted line into the error log
        /// </summary>
        public static bool Error(string format, params object[] args)
        {
            return Write(TraceLevel.Error, string.Format(format, args));
        }

        /// <summary>
        ///     Writes formatted line into the error log
        /// </summary>
        public static bool Error(string message)
        {
            return Write(TraceLevel.Error, message);
        }

        /// <summary>
        ///     Writes warning line into the log
        /// </summary>
        public static bool Warning(string format, params object[] args)
        {
            return Write(TraceLevel.Warning, string.Format(format, args));
        }

        /// <summary>
        ///     Writes warning line into the log
        /// </summary>
        public static bool Warning(string message)
        {
            return Write(TraceLevel.Warning, message);
        }

        /// <summary>
        ///     Writes formatted line into the information log
        /// </summary>
        public static bool Information(string format, params object[] args)
        {
            // This overload passes false explicitly, so it keeps the timestamp the same way as the
            // single-message overload.
            return Write(TraceLevel.Info, string.Format(format, args), false);
        }

        /// <summary>
        ///     Writes formatted line into the information log
        /// </summary>
        public static bool Information(string message)
        {
            return Write(TraceLevel.Info, message);
        }

        /// <summary>
        ///     Writes formatted line into the information log
        /// </summary>
        public static bool Information(bool skipTimestamp, string format, params object[] args)
        {
            return Write(TraceLevel.Info, string.Format(format, args), skipTimestamp);
        }

        /// <summary>
        ///     Writes formatted line into the information log
        /// </summary>
        public static bool Information(bool skipTimestamp, string message)
        {
            return Write(TraceLevel.Info, message, skipTimestamp);
        }

        /// <summary>
        ///     Writes formatted line into the debug log
        /// </summary>
        public static bool Verbose(string format, params object[] args)
        {
            return Write(TraceLevel.Verbose, string.Format(format, args));
        }

        /// <summary>
        ///     Writes formatted line into the debug log
        /// </summary>
        public static bool Verbose(string message)
        {
            return Write(TraceLevel.Verbose, message);
        }

        /// <summary>
        /// Returns false when the level is filtered out, when no path is set, or when appending
        /// fails; logging never throws to the caller.
        /// </summary>
        private static bool Write(TraceLevel level, string message, bool skipTimestamp = false)
        {
            try
            {
                // TraceLevel values rise with verbosity (Off=0 up to Verbose=4), so a higher value
                // than the configured level is filtered.
                if (level > LoggingLevel)
                {
                    return false;
                }

                if (!string.IsNullOrEmpty(LogFilePath))
                {
                    string logMessage = string.Empty;

                    if (skipTimestamp)
                    {
                        logMessage = $@"{message}{Environment.NewLine}";
                    }
                    else
                    {
                        // Only the time of day is written; the date comes from the file name that
                        // Init builds.
                        logMessage = $@"{DateTime.Now.ToString("HH:mm:ss")} [{level.ToString()}] {message}{Environment.NewLine}";
                    }

                    // The file is opened and closed on every call, so no handle is held between
                    // writes.
                    File.AppendAllText(LogFilePath, logMessage);
                }
                else
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Calling Init again keeps the directory of the current log file and only replaces the
        /// file name.
        /// </summary>
        public static void Init(string filename = null)
        {
            string logFolder = Application.UserAppDataPath;

            if (!string.IsNullOrEmpty(Log.LogFilePath))
            {
                logFolder = Path.GetDirectoryName(Log.LogFilePath);
            }

            if (string.IsNullOrEmpty(filename))
            {
                string hostName = Dns.GetHostName();
                string dateAndTime = DateTime.Now.ToString("yyyyMMddHHmmss");
                // Example: host PC01 at 2024-03-05 14:07:09 gives DUA_PC01-20240305140709.txt.
                filename = $"DUA_{hostName}-{dateAndTime}.txt";
            }
            Log.LogFilePath = Path.Combine(logFolder, filename);
        }
    }
}
