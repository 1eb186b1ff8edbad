/*
 * Appends timestamped messages to a text file beside the running executable and echoes them to the
 * console. Initialize fixes the file name and path and can delete the previous log. ErrorLog adds
 * caller details and hands its text to Log. Log serialises writers, opens the file afresh for each
 * message and leaves formatting to WriteLogToFile. All state is static and shared by every caller
 * in the process.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;

namespace LauncherCommon.LauncherLogger
{
    internal static class LauncherLog
    {
        private static string _fileName = "log.txt";
        private static string _loggerPath = string.Empty;
        /// <summary>
        /// Held in write mode for each append, so messages from UI and worker threads never
        /// interleave; the default lock is not recursive, so nothing run under it may call Log.
        /// </summary>
        private static ReaderWriterLockSlim theLock = new ReaderWriterLockSlim();
        private static bool _outputLogToConsole = true;

        public static bool Initialize(string? fileName = null, bool removeOldLog = false)
        {
            if (fileName != null)
            {
                _fileName = fileName;
            }
            // With no name given, the previous or default name is kept; e.g. "UpdaterLog.txt"
            // lands next to the updater executable.
            _loggerPath = Path.Combine(Path.GetDirectoryName(Environment.ProcessPath!)!, _fileName);

            if (removeOldLog)
            {
                File.Delete(_loggerPath);
            }

            // Writes a full entry, so the log opens with a separator and timestamp.
            Log("Logger start:", false);
            return true;
        }

        public static bool OutputLogsToConsole
        {
            get { return _outputLogToConsole; }
            set { _outputLogToConsole = value; }
        }

        public static void ErrorLog(string logMessage,[CallerFilePath] string? path = null,[CallerLineNumber] int lineNumber = 0, [CallerMemberName] string? caller = null)
        {
            Console.ForegroundColor = ConsoleColor.Red;
            // Caller attributes fill in file, member and line, giving text like "ERROR: msg =>
            // (File.cs) Member at line:N"; the console colour is then set to White, not restored.
            Log("ERROR: " + logMessage + " => (" + Path.GetFileName(path) + ") " + caller + " at line:" + lineNumber, false);
            Console.ForegroundColor = ConsoleColor.White;
        }

        public static void Log(string logMessage, bool subMessage = false)
        {
            theLock.EnterWriteLock();
            try
            {
                using (var w = File.AppendText(_loggerPath))
                {
                    WriteLogToFile(logMessage, w, subMessage);
                }
            }
            catch (Exception ex)
            {
                // Write failures, such as an empty or unwritable path, are only reported on the
                // console and never reach the caller.
                Console.WriteLine("LauncherLOG: " + ex.Message);
            }
            finally
            {
                theLock.ExitWriteLock();
            }
        }

        /// <summary>
        ///     Write and format message to file
        /// </summary>
        /// <param name="logMessage">A string containing the text to be written to the logfile</param>
        /// <param name="txtWriter">Writer/file to write to</param>
        public static void WriteLogToFile(string logMessage, TextWriter txtWriter, bool subMessage = false)
        {
            try
            {
                // Full entries get a blank line, a separator and a long date and time header;
                // sub-messages are indented under the previous entry with no timestamp.
                if (!subMessage)
                {
                    txtWriter.WriteLine("");
                    txtWriter.WriteLine("-----------------------------------------------------------");
                    txtWriter.WriteLine("--== {0} {1} ==--", DateTime.Now.ToLongDateString(), DateTime.Now.ToLongTimeString());
                    txtWriter.WriteLine("  :{0}", logMessage);
                    if (_outputLogToConsole)
                    {
                        Console.WriteLine(logMessage);
                    }
                }
                else
                {
                    txtWriter.WriteLine("    :{0}", logMessage);

                    if (_outputLogToConsole)
                    {
                        Console.WriteLine("  : " + logMessage);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("LauncherLOG: "+ ex.Message);
            }
        }

    }
}
