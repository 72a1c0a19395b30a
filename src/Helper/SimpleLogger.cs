/*
 * A process-wide text logger reached through the lazily created Instance. The first WriteLine
 * opens the session log under the user's AppData folder. It replaces the previous file or, when
 * that file can't be deleted, starts a new one stamped with the current time. It then records the
 * command line and the file versions of the program and two companion DLLs. Each line is prefixed
 * with the local time and, by default, flushed at once. WriteException and GetExceptionInfo format
 * a whole exception chain.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace Disc2Device.Helper
{
    public class SimpleLogger
    {
        private static SimpleLogger _logger;
        /// <summary>
        /// Stays null until a log file has been opened. WriteLine treats null as the cue to call
        /// StartLogging, so if opening throws, every later WriteLine tries again.
        /// </summary>
        private StreamWriter _textStream;

        public static SimpleLogger Instance
        {
            get
            {
                // Created on first access and then reused for the rest of the process.
                return _logger ?? (_logger = new SimpleLogger());
            }
        }

        private Object lockObj = new Object();

        private SimpleLogger()
        {
        }

        private bool StartLogging(string cmdLine)
        {
            try
            {
                // CreateDirectory also creates any missing parent folders. If AppData is unset,
                // Path.Combine receives null and throws, and the outer catch turns that into
                // false.
                string logFileDir = Path.Combine(System.Environment.GetEnvironmentVariable("AppData"), @"Ellemex\Ellemex 2016\Ellemex Disc2Device");
                if (!Directory.Exists(logFileDir))
                {
                    Directory.CreateDirectory(logFileDir);
                }

                string logFilePath = Path.Combine(logFileDir, "D2DLastSession.log");
                if (System.IO.File.Exists(logFilePath))
                {
                    try
                    {
                        System.IO.File.Delete(logFilePath);
                    }
                    catch (Exception exc)
                    {
                        // Only UnauthorizedAccessException or IOException leads to a new file name
                        // stamped to the second, leaving the undeletable file in place. Any other
                        // error is rethrown to the outer catch, which clears the stream and
                        // returns false.
                        if (exc is UnauthorizedAccessException || exc is IOException)
                        {
                            logFilePath = Path.Combine(logFileDir, String.Format("D2DLastSession-{0:dd.MM.yyyy-HH.mm.ss}.log", DateTime.Now));
                        }
                        else
                        {
                            throw;
                        }
                    }
                }

                _textStream = System.IO.File.CreateText(logFilePath);
                bool res = _textStream != null && System.IO.File.Exists(logFilePath);

                if (res)
                {
                    // This call re-enters WriteLine while the outer WriteLine still holds lockObj.
                    // C# lock is re-entrant on the same thread, and _textStream is already set, so
                    // StartLogging is not called again.
                    WriteLine(String.Format("Current Recode session has started with command line arguments: '{0}'", cmdLine), true);
                    string appPath = Assembly.GetExecutingAssembly().Location;

                    // Output file revisions
                    string appDir = Path.GetDirectoryName(appPath);
                    AddFileVersion(@"Disc2Device", appPath);
                    AddFileVersion(@"PTT", Path.Combine(appDir, @"PTT\NMTTranscoder.dll"));
                    AddFileVersion(@"SMC", Path.Combine(appDir, @"SMC\EllemexDigital.dll"));
                }

                return res;
            }
            catch (Exception)
            {
                _textStream = null;
                return false;
            }
        }

        /// <summary>
        /// Files that don't exist are skipped, and any error while reading version info is
        /// swallowed, so a version lookup never stops logging from starting.
        /// </summary>
        private void AddFileVersion(string title, string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    WriteLine(String.Format(@"{0} version: '{1}'", title, FileVersionInfo.GetVersionInfo(path).FileVersion), true);
                }
            }
            catch (Exception)
            {
                // swallow it
            }
        }

        public void WriteLine(string message, bool flushImmediately = true)
        {
            // Serializes the first open and the writes from several threads onto the one
            // StreamWriter.
            lock (lockObj)
            {
                if (_textStream == null)
                {
                    if (!StartLogging(Environment.CommandLine))
                    {
                        return;
                    }
                }

                // DateTime.Now is written in the current culture's default format.
                _textStream.WriteLine(String.Format("{0} {1}", DateTime.Now, message));
                if (flushImmediately)
                {
                    _textStream.Flush();
                }
            }
        }


        /// <summary>
        /// Uses the default flushImmediately of true, so the report reaches the file at once. The
        /// rows of exclamation marks set it apart from ordinary lines.
        /// </summary>
        public void WriteException(Exception ex)
        {
            WriteLine("!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!\n" + GetExceptionInfo(ex) + "\n!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!\n");
        }

        public void Flush()
        {
            // Does nothing before the log has been opened.
            if (_textStream != null)
            {
                _textStream.Flush();
            }
        }


        /// <summary>
        /// returns a formatted string to retrieve the details of a (nested) exception
        /// </summary>
        /// <param name="ex">An Exception to get the details of</param>
        /// <returns>a formatted string with all the details of ex</returns>
        public static string GetExceptionInfo(Exception ex)
        {
            return String.Format("An unhandled exception: {0}", GetNestedExceptionInfo(ex));
        }

        /// <summary>
        /// Returns an empty string when the exception is null or has no Data entries. Otherwise it
        /// returns one "key: value" line per entry.
        /// </summary>
        private static string GetExceptionDataInfo(Exception ex)
        {
            if (ex != null && ex.Data != null && ex.Data.Count > 0)
            {
                string s = "\nData:\n";
                foreach (DictionaryEntry entry in ex.Data)
                {
                    s += string.Format("{0}: {1}\n", entry.Key, entry.Value);
                }
                return s;
            }

            return string.Empty;
        }

        /// <summary> Retrieves nested exception information </summary>
        /// <param name="ex">exception to retrieve nested exceptions' information from</param>
        /// <returns>Nested exception information in the format Exception.Message + Exception.StackTrace + 
        /// if Exception.InnerException != null then "Inner Exception: " + Exception.InnerException</returns>
        private static string GetNestedExceptionInfo(Exception ex)
        {
            if (ex == null)
            {
                return "Not available";
            }

            string strModName = (ex.TargetSite != null && ex.TargetSite.Module != null) ? ex.TargetSite.Module.FullyQualifiedName : "Not available";

            // The type name ({2}) heads the block. The inner exception is formatted through
            // GetExceptionInfo, so this method and GetExceptionInfo call each other once per
            // nesting level. The chain ends at a null InnerException, which prints "Not
            // available".
            return String.Format("{2}\nMessage: {0}\nSource: {1}\nModule: {4}\nStack:\n{3}{5}\n\nInner exception: {6}",
                 ex.Message,
                 ex.Source,
                 ex.GetType().ToString(),
                 ex.StackTrace,
                 strModName,
                 GetExceptionDataInfo(ex),
                 GetExceptionInfo(ex.InnerException));
        }

    }
}
