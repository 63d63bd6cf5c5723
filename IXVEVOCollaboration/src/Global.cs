/*
 * Sets up one shared logger before Global is first used and records startup details about the
 * running assembly. The static constructor builds the logger with a trace listener and a file
 * listener, then writes the assembly's location, versions and write time. LogException writes an
 * exception's message and details from its top stack frame.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

using IXVEVO.Mobile.Shared;


namespace IXVEVO.Collaboration {
    internal class Global
    {
        #region Properties
        public static hpLog Log { get; private set; }
        #endregion Properties


        #region Methods
        /// <summary>
        /// The message goes out at Error and everything else at Verbose, so listeners that filter
        /// above Verbose keep only the message.
        /// </summary>
        public static void LogException(Exception ex) {
            Log.Error("Exception: {0}", ex.Message.Trim());
            Log.Verbose("Source: {0}", ex.Source.Trim());
            Log.Verbose("Stack Trace: {0}", ex.StackTrace.Trim());

            // Passing true asks for file information, so line and column come out as 0 when no
            // symbol file is found.
            StackTrace     aTrace = new System.Diagnostics.StackTrace(ex, true);
            Log.Verbose("Method: {0}", aTrace.GetFrame(0).GetMethod().ReflectedType.FullName);
            Log.Verbose("Line: {0}",   aTrace.GetFrame(0).GetFileLineNumber());
            Log.Verbose("Col: {0}",    aTrace.GetFrame(0).GetFileColumnNumber());
        }
        #endregion Methods


        #region Private methods
        // initialize the Log object with 2 listeners: trace and file
        private static void InitializeLogging()
        {
            Log = new hpLog();

            Log.Listeners.Add(new LogListenerTrace(Level.Debug));
            Log.Listeners.Add(new LogListenerFile(Level.Information,
                "IXVEVO Collaboration Keyboard", "MinLogLevel",
                "hp.collaboration.log", "MaxLogSize"));
        }

        // write basic startup info to the Log
        private static void LogStartupInfo()
        {
            Assembly aExAssembly = Assembly.GetExecutingAssembly();

            Log.Information("---------------------------------------------------------------------------------------------------");
            Log.Information("Assembly Location  : {0}", aExAssembly.Location);
            Log.Information("Assembly Version   : {0}", aExAssembly.GetName().Version);
            Log.Information("File Version       : {0}", FileVersionInfo.GetVersionInfo(aExAssembly.Location).FileVersion);
            Log.Information("Assembly Timestamp : {0}", new FileInfo(aExAssembly.Location).LastWriteTime);
            Log.Information("---------------------------------------------------------------------------------------------------");
        }
        #endregion Private methods


        #region Construct and destruct
        static Global()
        {
            // Order matters: LogStartupInfo writes through Log, which InitializeLogging must
            // create first.
            InitializeLogging();
            LogStartupInfo();
        }
        #endregion Construct and destruct
    }
}
