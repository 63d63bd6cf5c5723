/*
 * Appends timestamped error lines to a log file in a folder under the user's Documents folder,
 * creating the folder when needed. The static constructor fixes the folder and file name once per
 * process, so the date in the name is the date of first use, not the date of each write. Before
 * each write, the file is deleted once it has reached 100 KB, which limits its size by starting it
 * again.
 */
namespace WindowsMicrophoneMuteLibrary
{
    using System;
    using System.IO;

    public static class ErrorHandler
    {
        private static string rootPath = string.Empty;
        private static string logFolder = string.Empty;
        private static string logFileName = string.Empty;
        private static bool enableLogging = false;

        /// <summary>
        /// An exception thrown here, for example by CreateDirectory, surfaces as
        /// TypeInitializationException on every later use of the class.
        /// </summary>
        static ErrorHandler()
        {
            rootPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            logFolder = rootPath + "\\" + "Encore Application Utility";
            if (!Directory.Exists(logFolder))
            {
                Directory.CreateDirectory(logFolder);
            }
            // The ddMMyy format adds a six-digit day-month-year suffix to the file name.
            logFileName = logFolder + "\\" + "EncoreLog" + "_" + DateTime.Now.ToString("ddMMyy") + ".log";
            enableLogging = true;
        }
        /// <summary>
        /// Function to log exceptions and handle them in one place
        /// </summary>
        /// <param name="error">Custom error message</param>
        public static void LogError(string error)
        {
            try
            {
                DeleteLogFile(1, logFileName);
                if (!enableLogging)
                { return; }

                // The surrounding catch swallows any failure to open or write the file, so logging
                // never throws to the caller.
                using (StreamWriter swLog = new StreamWriter(logFileName, true))
                {
                    // hh is the 12-hour clock, so morning and afternoon entries show the same hour
                    // values; seconds carry six fractional digits.
                    string logEntry = string.Format("[{0}]-[{1}]", DateTime.Now.ToString("hh.mm.ss.ffffff"), error);
                    swLog.WriteLine(logEntry);
                }
            }
            catch (Exception)
            {
            }


        }

        /// <summary>
        /// Function to remove the log file once it has grown to 100 KB or more
        /// </summary>
        /// <param name="days">Number of days</param>
        public static void DeleteLogFile(int days, string FileName)
        {
            try
            {
                if (File.Exists(FileName))
                {
                    FileInfo fileInfo = new FileInfo(FileName);
                    if (fileInfo.Exists && !fileInfo.IsReadOnly)
                    {
                        // 102400 bytes is 100 × 1024, or 100 KB; read-only or smaller files are
                        // left in place.
                        if (fileInfo.Length >= 102400)
                        {
                            fileInfo.Delete();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ex.ToString();
            }

        }
    }
}
