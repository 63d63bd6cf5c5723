/*
 * Tests the microphone mute library against an endpoints file that holds one device per line. Each
 * line has pipe-separated fields: ID, name, flow, state, muted flag, volume and default flag. Each
 * test writes that file with Write and builds a WindowsMicMute. It then reads back the muted field
 * with Muted, or waits with First for an event raised by the library's polling. Device IDs begin
 * with the test's tag so no line from one test matches another's. MicDeviceHolder is static, so
 * its snapshot is shared by the constructor, the store and restore calls, and the USB listener.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using WindowsMicrophoneMuteLibrary;
using Xunit;

namespace IXVEVO.Tests
{
    // The CoreAudioApi stand-in reads the endpoints file named by a process-wide variable and the
    // library keeps static state, so these tests run one at a time. Device IDs are new in every
    // test, and every WindowsMicMute here has a microphone: the timers of earlier tests (they never
    // stop) then fail on their gone microphones and touch no shared state.
    [Collection("CoreAudio endpoints file")]
    public class MicMuteTests : IDisposable
    {
        /// <summary>
        /// GetTempFileName creates an empty file, so the path exists before the first Write.
        /// </summary>
        readonly string file = Path.GetTempFileName();
        readonly string tag = Guid.NewGuid().ToString("N");

        public MicMuteTests()
        {
            // The variable is process-wide, so each test points the library at its own file in its
            // constructor.
            Environment.SetEnvironmentVariable("COREAUDIO_ENDPOINTS", file);
        }

        public void Dispose()
        {
            File.Delete(file);
        }

        /// <summary>
        /// For example, Mic("a", true) gives "&lt;tag&gt;a|a|capture|active|True|0.5|false"; a bool
        /// concatenated into a string becomes True or False, which bool.Parse in Muted reads back.
        /// </summary>
        string Mic(string name, bool muted, string state = "active")
        {
            return tag + name + "|" + name + "|capture|" + state + "|" + muted + "|0.5|false";
        }

        string Speaker(bool muted)
        {
            // The speaker's ID is the tag plus "spk", and its last field is true where a
            // microphone's is false.
            return tag + "spk|Speakers|render|active|" + muted + "|0.5|true";
        }

        // As another program would: the whole file replaced at once.
        void Write(params string[] lines)
        {
            File.WriteAllLines(file + ".tmp", lines);
            // A null backup name keeps no copy of the replaced file.
            File.Replace(file + ".tmp", file, null);
        }

        bool Muted(string name)
        {
            // Single throws if the device is missing or appears twice; field 4 is the muted flag.
            return bool.Parse(File.ReadAllLines(file).Single(l => l.StartsWith(tag + name + "|")).Split('|')[4]);
        }

        /// <summary>
        /// Polls up to 100 times at 50 ms, 5 s in all, and returns the first event raised on the
        /// library's thread.
        /// </summary>
        static T First<T>(List<T> events)
        {
            for (int i = 0; i < 100 && events.Count == 0; i++)
            {
                Thread.Sleep(50);
            }
            Assert.True(events.Count > 0, "no event within 5 s");
            // The list is filled from the library's thread, so the read takes the same lock as the
            // handlers.
            lock (events)
            {
                return events[0];
            }
        }

        [Fact]
        public void ConstructorLeavesEveryDeviceAsItWasAndKeepsTheSnapshot()
        {
            Write(Mic("a", false), Mic("b", true), Speaker(true));
            using var mic = new WindowsMicMute();
            Assert.False(Muted("a"));
            Assert.True(Muted("b"));
            Assert.True(Muted("spk"));
            // The snapshot holds only the capture devices, keyed by ID with their mute state, and
            // leaves the speaker out.
            Assert.Equal(new Dictionary<string, bool> { { tag + "a", false }, { tag + "b", true } }, MicDeviceHolder.MicDeviceInfo);
        }

        [Fact]
        public void MuteMicAndUnMuteMicSetEveryActiveMicrophoneAndRaiseTheEvent()
        {
            // The disabled microphone must stay unmuted, because only active microphones are set.
            Write(Mic("a", false), Mic("b", false), Mic("off", false, "disabled"), Speaker(false));
            using var mic = new WindowsMicMute();
            var events = new List<bool>();
            mic.GlobalMuteChangeEvent += (s, e) => { lock (events) events.Add(e.MuteStatus); };
            mic.MuteMic();
            Assert.True(Muted("a") && Muted("b") && !Muted("off"));
            // This is checked right after the call with no wait, so the event must be raised
            // before MuteMic returns.
            Assert.True(events.Last());
            mic.UnMuteMic();
            Assert.False(Muted("a") || Muted("b"));
            Assert.False(events.Last());
        }

        [Fact]
        public void MicrophoneMutedFromOutsideIsReportedByThePoll()
        {
            Write(Mic("a", false), Mic("b", false), Speaker(false));
            var events = new List<bool>();
            using var mic = new WindowsMicMute();
            mic.GlobalMuteChangeEvent += (s, e) => { lock (events) events.Add(e.MuteStatus); };
            // The handler is attached after construction, and the change is noticed only by the
            // library's poll.
            Write(Mic("a", true), Mic("b", true), Speaker(false));
            Assert.True(First(events));
        }

        [Fact]
        public void SpeakerMutedFromOutsideIsReportedByThePoll()
        {
            Write(Mic("a", false), Speaker(false));
            var events = new List<bool>();
            using var mic = new WindowsMicMute();
            mic.GlobalAudioMuteChangeEvent += (s, e) => { lock (events) events.Add(e.AudioMuteStatus); };
            Write(Mic("a", false), Speaker(true));
            Assert.True(First(events));
        }

        [Fact]
        public void InitialMuteIsTrueOnlyWhenEveryMicrophoneIsMuted()
        {
            Write(Mic("a", true), Mic("b", true), Speaker(true));
            using var mic = new WindowsMicMute();
            // Both calls read the file at the time of the call: the second Write changes their
            // results without a new WindowsMicMute.
            Assert.True(mic.CheckInitialMicMute());
            Assert.True(mic.GetSytemAudioVolumeMuteStatus());
            Write(Mic("a", true), Mic("b", false), Speaker(false));
            // One unmuted microphone of two is enough to make this false.
            Assert.False(mic.CheckInitialMicMute());
            Assert.False(mic.GetSytemAudioVolumeMuteStatus());
        }

        [Fact]
        public void WhenTheEndpointsCannotBeReadNothingReadsMuted()
        {
            // A line without the expected fields: both reads give false instead of throwing.
            Write("a broken endpoint line");
            using var mic = new WindowsMicMute();
            Assert.False(mic.GetSytemAudioVolumeMuteStatus());
            Assert.False(mic.CheckInitialMicMute());
        }

        [Fact]
        public void RestorePutsBackTheStoredStatesAndLeavesNewMicrophonesAlone()
        {
            Write(Mic("a", false), Mic("b", true), Speaker(false));
            using var mic = new WindowsMicMute();
            mic.StoreMicDeviceInfo();
            mic.StoreAudioDeviceInfo();
            Write(Mic("a", true), Mic("b", false), Mic("new", true), Speaker(true));
            // The stored a and b are set back and the speaker is unmuted again; "new" was not
            // stored, so it keeps its mute.
            mic.RestoreMicDeviceInfo();
            mic.RestoreAudioDeviceInfo();
            Assert.False(Muted("a"));
            Assert.True(Muted("b"));
            Assert.True(Muted("new"));
            Assert.False(Muted("spk"));
        }

        [Fact]
        public void MicrophoneBecomingActiveRaisesDeviceAddedAndJoinsTheSnapshot()
        {
            // The flag is static and an earlier test may have left it set.
            MicDeviceHolder.IsDeviceAdded = false;
            // The unplugged microphone is not active, so it is left out of the constructor's
            // snapshot.
            Write(Mic("a", false), Mic("usb", true, "unplugged"), Speaker(false));
            using var mic = new WindowsMicMute();
            var events = new List<EventArgs>();
            mic.DeviceAddedEvent += (s, e) => { lock (events) events.Add(e); };
            // The listener is created and not kept.
            new MicDeviceUSBListener();
            Thread.Sleep(200); // the stand-in's poll sees the unplugged microphone first
            Write(Mic("a", false), Mic("usb", true), Speaker(false));
            // The DeviceAdded event is raised with null arguments, which First returns as the
            // first entry.
            Assert.Null(First(events));
            // The newly active microphone joins the snapshot with its muted state, true.
            Assert.True(MicDeviceHolder.MicDeviceInfo[tag + "usb"]);
        }

        [Fact]
        public void WithoutASpeakerTheMicrophonePollStillReports()
        {
            // With no render line, the speaker status reads false, and the microphone change is
            // still reported.
            Write(Mic("a", false));
            using var mic = new WindowsMicMute();
            var events = new List<bool>();
            mic.GlobalMuteChangeEvent += (s, e) => { lock (events) events.Add(e.MuteStatus); };
            Assert.False(mic.GetSytemAudioVolumeMuteStatus());
            Write(Mic("a", true));
            Assert.True(First(events));
        }

        [Fact]
        public void WithNoEndpointsThereIsNothingToMuteAndNothingReadsMuted()
        {
            // With no file there are no endpoints; Dispose's File.Delete does not throw for a path
            // that is gone.
            File.Delete(file);
            var audio = new CoreAudioMicMute();
            // Muting with no microphones must neither throw nor write anything.
            audio.SetMute(true);
            Assert.False(audio.CheckMicMuteUnmuteStatus(false));
            Assert.False(audio.CheckInitialAudioMuteStatus());
            // False here means no change was seen, with muted left at whatever the call sets.
            Assert.False(audio.CheckGlobalSytemAudioMuteChanged(out bool muted));
        }

        [Fact]
        public void LogErrorAppendsATimeStampedLineToTheDatedLog()
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Encore Application Utility");
            // The file name carries the current day, month and two-digit year, so it is the same
            // log that LogError appends to today.
            string log = Path.Combine(folder, "EncoreLog_" + DateTime.Now.ToString("ddMMyy") + ".log");
            // Records whether the log already existed, so the cleanup removes only what this test
            // created.
            bool existed = File.Exists(log);
            ErrorHandler.LogError("test " + tag);
            try
            {
                // The line is a bracketed time with six fractional digits, then a dash, then the
                // bracketed message.
                Assert.Matches(@"^\[\d\d\.\d\d\.\d\d\.\d{6}\]-\[test " + tag + @"\]$", File.ReadAllLines(log).Last());
            }
            finally
            {
                if (!existed)
                {
                    File.Delete(log);
                    // The folder is removed only when this test's log was the last thing in it.
                    if (!Directory.EnumerateFileSystemEntries(folder).Any())
                    {
                        Directory.Delete(folder);
                    }
                }
            }
        }

        [Fact]
        public void DeleteLogFileRemovesTheLogOnlyFrom100KB()
        {
            string log = file + ".log";
            // 102399 bytes is one byte under 100 KB (102400), so the file is kept; at exactly
            // 102400 it is deleted.
            File.WriteAllBytes(log, new byte[102399]);
            ErrorHandler.DeleteLogFile(1, log);
            Assert.True(File.Exists(log));
            File.WriteAllBytes(log, new byte[102400]);
            ErrorHandler.DeleteLogFile(1, log);
            Assert.False(File.Exists(log));
        }
    }
}
