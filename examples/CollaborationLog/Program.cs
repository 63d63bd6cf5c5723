using System;
using System.Diagnostics;
using System.IO;
using IXVEVO.Collaboration;
using IXVEVO.Mobile.Shared;

namespace CollaborationLog
{
    // Logs a line at each level to the trace (shown on the console) and to a file, as the
    // collaboration library sets its own log up, then asks the keyboard how many plug-ins are registered.
    class Program
    {
        const string Product = "IXVEVO Collaboration Keyboard";
        const string FileName = "collaboration-example.log";

        static void Main()
        {
            Trace.Listeners.Add(new ConsoleTraceListener());
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Product, FileName);
            File.Delete(path);

            var log = new hpLog();
            log.Listeners.Add(new LogListenerTrace(Level.Debug));
            log.Listeners.Add(new LogListenerFile(Level.Information, Product, "MinLogLevel", FileName, "MaxLogSize"));
            log.TraceIn();
            log.Verbose("verbose: trace only, unless MinLogLevel lowers the file's level");
            log.Information("information: {0} and {1}", "trace", "file");
            log.Error("error: a text with {braces} is written as it is");
            log.TraceOut();

            Console.WriteLine();
            Console.WriteLine("file {0}:", path);
            foreach (string line in File.ReadAllLines(path))
                Console.WriteLine("  " + line);

            Console.WriteLine();
            Console.WriteLine("registered plug-ins: {0}", new Keyboard().GetRegisteredPlugins());
        }
    }
}
