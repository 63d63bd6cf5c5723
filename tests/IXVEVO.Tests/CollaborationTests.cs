/*
 * Checks a logger that fans each entry out to a trace listener and a file listener, each with its
 * own minimum level, and also checks a plugin count read from the registry. Each test builds a
 * fresh hpLog through NewLog and writes entries carrying its marker. It then reads them back
 * twice: from the Capture listener hooked into the process-wide Trace, and from the log file in
 * the test's own folder. Registry values under the test's product key, written by SetValue before
 * the log is built, change the file listener's level and size cap. Dispose unhooks the listener
 * and removes the key and the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using IXVEVO.Collaboration;
using IXVEVO.Mobile.Shared;
using Microsoft.Win32;
using Xunit;

namespace IXVEVO.Tests
{
    // Each test logs under a product name of its own (its registry key and log folder), removed afterwards.
    // The trace is process-wide: entries are picked out by the test's own marker.
    public class CollaborationTests : IDisposable
    {
        /// <summary>
        /// Keeps only whole lines: Write without a newline is dropped, so each traced entry is one
        /// string. Lines is locked because Trace is process-wide and other tests may write to it at
        /// the same time.
        /// </summary>
        class Capture : TraceListener
        {
            public readonly List<string> Lines = new List<string>();
            public override void Write(string s) { }
            public override void WriteLine(string s) { lock (Lines) Lines.Add(s); }
        }

        readonly string product = "IXVEVO Tests " + Guid.NewGuid().ToString("N");
        /// <summary>
        /// Every entry a test writes carries this marker, and Traced filters on it.
        /// </summary>
        readonly string marker = Guid.NewGuid().ToString("N");
        readonly Capture trace = new Capture();
        string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), product);
        string LogFile => Path.Combine(Folder, "test.log");

        public CollaborationTests() { Trace.Listeners.Add(trace); }

        public void Dispose()
        {
            Trace.Listeners.Remove(trace);
            // Passing false makes the delete quiet when the test never created the key.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\" + product, false);
            // The folder exists only if the file listener wrote something.
            if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
        }

        hpLog NewLog(Level traceLevel, Level fileLevel)
        {
            var log = new hpLog();
            log.Listeners.Add(new LogListenerTrace(traceLevel));
            // The listener gets the product name, the registry value names for its level and its
            // size cap, and the file name; LogFile assumes it writes to Folder\test.log.
            log.Listeners.Add(new LogListenerFile(fileLevel, product, "MinLogLevel", "test.log", "MaxLogSize"));
            return log;
        }

        void SetValue(string name, object value, RegistryValueKind kind)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\" + product)) key.SetValue(name, value, kind);
        }

        /// <summary>
        /// Copies the matching lines under the lock, in the order they were traced.
        /// </summary>
        string[] Traced() { lock (trace.Lines) return trace.Lines.Where(l => l.Contains(marker)).ToArray(); }
        string[] Filed() => File.ReadAllLines(LogFile);

        void LogEachLevel(hpLog log)
        {
            log.Verbose("verbose {0}", marker);
            log.Information("information {0}", marker);
            log.Error("error {0}", marker);
        }

        [Fact]
        public void EntriesReachEachListenerWhoseLevelTheyReach()
        {
            // The Debug trace listener passes all three entries, while the Information file
            // listener drops the verbose one: 3 traced and 2 filed.
            LogEachLevel(NewLog(Level.Debug, Level.Information));
            Assert.Equal(3, Traced().Length);
            // Level names are padded to twelve columns, so "Verbose" is followed by five spaces
            // and "Error" by seven.
            Assert.Contains("Verbose     verbose " + marker, Traced()[0]);
            Assert.Equal(2, Filed().Length);
            Assert.Contains("Information information " + marker, Filed()[0]);
            Assert.Contains("Error       error " + marker, Filed()[1]);

            // A second log at Error on both listeners adds one line to each: the trace count goes
            // from 3 to 4 and the file from 2 to 3, so the file is appended to and not
            // overwritten.
            LogEachLevel(NewLog(Level.Error, Level.Error));
            Assert.Equal(4, Traced().Length);
            Assert.Equal(3, Filed().Length);
        }

        [Fact]
        public void RegistryValueOverridesTheFileLevel()
        {
            // A stored value of 1 lets the verbose entry into the file even though the listener
            // was built at Information, so the file has 3 lines with verbose first.
            SetValue("MinLogLevel", 1, RegistryValueKind.DWord);
            LogEachLevel(NewLog(Level.Error, Level.Information));
            Assert.Equal(3, Filed().Length);
            Assert.Contains("verbose " + marker, Filed()[0]);
        }

        [Fact]
        public void FileThatWouldPassItsCapStartsAnew()
        {
            // The cap is 300 bytes, far less than ten entries need.
            SetValue("MaxLogSize", 300, RegistryValueKind.DWord);
            var log = NewLog(Level.Error, Level.Information);
            for (int i = 0; i < 10; i++)
                log.Information("entry {0} {1}", i, marker);
            // The file ends within the cap and holds entry 9 but not entry 0, so it was begun
            // again instead of growing past 300 bytes.
            Assert.InRange(new FileInfo(LogFile).Length, 1, 300);
            Assert.Contains("entry 9 ", Filed().Last());
            Assert.DoesNotContain(Filed(), l => l.Contains("entry 0 "));
        }

        [Fact]
        public void TraceInAndOutNameTheCallingMethod()
        {
            var log = NewLog(Level.Debug, Level.Information);
            log.TraceIn();
            log.TraceIn("{0} {1}", marker, 1);
            log.TraceOut(marker);
            string here = "CollaborationTests.TraceInAndOutNameTheCallingMethod";
            // The bare TraceIn carries no marker, so it is sought among all traced lines, not
            // through Traced.
            lock (trace.Lines) Assert.Contains(trace.Lines, l => l.EndsWith("Debug       Enter " + here));
            // With arguments, the formatted text follows the method name after ": ".
            Assert.EndsWith("Enter " + here + ": " + marker + " 1", Traced()[0]);
            Assert.EndsWith("Leave " + here + ": " + marker, Traced()[1]);
            // Debug entries are below the file's Information level, so the file is never created.
            Assert.False(File.Exists(LogFile));
        }

        [Fact]
        public void OneArgumentTextIsWrittenAsItIs()
        {
            var log = NewLog(Level.Debug, Level.Verbose);
            // The braces and the {0} would break format-string expansion, so this checks that a
            // call with only the text writes it unchanged.
            string text = "device {Mic (USB)} {0} " + marker;
            log.Verbose(text);
            log.Information(text);
            log.TraceOut(text);
            Assert.All(Traced(), l => Assert.EndsWith(text, l));
            // TraceOut is traced at Debug and never reaches the Verbose file, so the file holds
            // two lines and the trace holds three.
            Assert.Equal(3, Traced().Length);
            Assert.All(Filed(), l => Assert.EndsWith(text, l));
        }

        [Fact]
        public void KeyboardCountsTheRegisteredPlugins()
        {
            // This key has no per-test suffix, so the test clears it before and after.
            const string plugins = @"Software\IXVEVO Collaboration Keyboard\Plugins";
            Registry.CurrentUser.DeleteSubKeyTree(plugins, false);
            try
            {
                Assert.Equal(0, new Keyboard().GetRegisteredPlugins());
                // Three subkeys are created, and the count rises from 0 to 3.
                foreach (string name in new[] { "Chat", "Calendar", "Hub" })
                    Registry.CurrentUser.CreateSubKey(plugins + "\\" + name).Dispose();
                Assert.Equal(3, new Keyboard().GetRegisteredPlugins());
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(plugins, false);
            }
        }
    }
}
