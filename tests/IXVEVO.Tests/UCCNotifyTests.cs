/*
 * Tests the parts of the call-notification program that run without WPF: key mapping, the accept
 * key reaching the hub over a named pipe, HID device filtering, the call queue, accessory info
 * from HKLM, and the audio handler with its effect on accessory lights. Two pieces of process-wide
 * setup come first. MachineStore moves Mono's machine registry when the assembly loads, and
 * ClientManager plants an uninitialised UCCClientManager so that singletons reaching it can be
 * built. The audio tests share one CoreAudioHandler through CoreAudioFixture, which owns the
 * endpoints file and the event lists; each test's constructor rewrites the file and clears the
 * lists. Environment variables name the files that supply endpoints and HID devices, and HID
 * writes are read back from a file beside the device list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Lync.Model;
using Microsoft.Lync.Model.Conversation;
using Microsoft.Win32;
using QualaLio.UCCoreAudio;
using HidLibrary;
using UCCNotify.UCCCore;
using UCCNotify.UCCIO;
using UCCNotify.UCCUtilities;
using Xunit;
using ButtonType = UCCNotify.UCCIO.KeyListener.ButtonType;

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Declaring the attribute in this namespace lets ModuleInitializer be used on frameworks that
    /// do not ship it; C# recognises it by its full name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    sealed class ModuleInitializerAttribute : Attribute { }
}

namespace IXVEVO.Tests
{
    // Mono keeps HKLM in /etc/mono/registry, writable by root only. MONO_REGISTRY_PATH moves it, but
    // is read at the first registry use of the process, so it is set when this assembly loads.
    static class MachineStore
    {
        /// <summary>
        /// The folder name is unique to each run, and the accessory test deletes it at the end.
        /// </summary>
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "IXVEVO.Tests-" + Guid.NewGuid().ToString("N"));

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Move()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Folder);
        }
    }

    // UCCClientManager's initialiser needs WPF, which does not load under Mono: the tests that reach
    // it hand the program an instance made without its initialisers, all its flags false.
    static class ClientManager
    {
        public static UCCClientManager Instance
        {
            get
            {
                // Reads the private static Lazy behind UCCClientManager.Instance.
                FieldInfo lazy = typeof(UCCClientManager).GetField("instance", BindingFlags.NonPublic | BindingFlags.Static);
                // The field is replaced only while no value exists, so an instance already made or
                // planted is kept.
                if (!((Lazy<UCCClientManager>)lazy.GetValue(null)).IsValueCreated)
                {
                    // GetUninitializedObject runs no constructor or field initialiser, so every
                    // bool field is false and every reference is null.
                    var manager = (UCCClientManager)FormatterServices.GetUninitializedObject(typeof(UCCClientManager));
                    // Wrapping the same object in a new Lazy makes every later Instance call
                    // return it.
                    lazy.SetValue(null, new Lazy<UCCClientManager>(() => manager));
                }
                return UCCClientManager.Instance;
            }
        }
    }

    // UCCNotify's pieces that never reach a WPF type. The singletons, the HID list file and HKLM are
    // process-wide, so every test runs one at a time (xunit.runner.json).
    public class UCCNotifyTests
    {
        /// <summary>
        /// HKLM path of the accessory table, which lands in MachineStore's folder.
        /// </summary>
        const string Accessories = @"SOFTWARE\HP\HP Collaboration Keyboard\Accessories";

        [Fact]
        public void CtrlAltF13ToF24GiveTheirActionsAndKeysThatNeedAHeldKeyGiveNone()
        {
            // Initialize must run before DetermineButtonType.
            KeyListener.Instance.Initialize();
            // Entry i belongs to F13 + i with Ctrl and Alt; the twelve entries cover F13 to F24,
            // so for example i = 7 is F20, the accept key.
            ButtonType[] actions = { ButtonType.CALENDAR, ButtonType.DECLINEKEY, ButtonType.CONTROLPANEL, ButtonType.BRIGHTNESSDIM,
                ButtonType.BRIGHTNESSHIGH, ButtonType.CONTACTS, ButtonType.CALENDAR, ButtonType.ACCEPTKEY, ButtonType.DECLINEKEY,
                ButtonType.SHARESCREEN, ButtonType.VIDEOMUTE, ButtonType.MICROPHONEMUTE };
            for (int i = 0; i < actions.Length; i++)
                Assert.Equal(actions[i], KeyListener.Instance.DetermineButtonType(new KeyEventArgs(Keys.F13 + i | Keys.Control | Keys.Alt)));
            // Each of these lacks Ctrl and Alt together, so none maps to an action.
            foreach (Keys keys in new[] { Keys.F24, Keys.F22 | Keys.Alt, Keys.LWin | Keys.Alt, Keys.F14 | Keys.Alt, Keys.F21 | Keys.Shift, Keys.F21 | Keys.Control })
                Assert.Equal(ButtonType.NONE, KeyListener.Instance.DetermineButtonType(new KeyEventArgs(keys)));
        }

        // With only the hub present, each press of the accept key (Ctrl+Alt+F20) sends "Start" to the
        // hub's pipe once; the hook's key events are raised by calling the listener's handlers.
        [Fact]
        public async Task EveryAcceptPressReachesTheHub()
        {
            var received = new List<string>();
            Task hub = Task.Run(() =>
            {
                // A pipe limited to one instance, served twice in turn, once for each press.
                using (var pipe = new NamedPipeServerStream("CollaborationKeyboardPipe", PipeDirection.InOut, 1))
                    for (int i = 0; i < 2; i++)
                    {
                        pipe.WaitForConnection();
                        // Each message begins with a two-byte big-endian length in bytes, followed
                        // by UTF-16 text, so "Start" arrives as a length of 10.
                        var text = new byte[pipe.ReadByte() * 256 + pipe.ReadByte()];
                        pipe.Read(text, 0, text.Length);
                        lock (received) received.Add(Encoding.Unicode.GetString(text));
                        // Disconnect frees the single instance for the next press's client.
                        pipe.Disconnect();
                    }
            });
            UCCClientManager manager = ClientManager.Instance;
            // Marks the hub as present on the shared manager; it is reset in finally because the
            // manager is process-wide.
            manager.IsUniteHub = true;
            try
            {
                KeyListener keys = KeyListener.Instance;
                keys.Initialize();
                keys.SetClientManager(manager);
                // The private handlers are called by reflection with a null sender: down, up,
                // down, up makes two presses.
                foreach (string handler in new[] { "KeyDown", "KeyUp", "KeyDown", "KeyUp" })
                    typeof(KeyListener).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance)
                        .Invoke(keys, new object[] { null, new KeyEventArgs(Keys.F20 | Keys.Control | Keys.Alt) });
                // Waits up to 5 s for the server task to take both messages, and the failure text
                // reports how many arrived.
                Assert.True(await Task.WhenAny(hub, Task.Delay(5000)) == hub, "the hub got " + received.Count + " of 2 presses");
                Assert.Equal(new[] { "Start", "Start" }, received);
            }
            finally
            {
                manager.IsUniteHub = false;
            }
        }

        [Fact]
        public void ConnectedHidsKeepsListedVendorAndProductWithTheCollectionInThePath()
        {
            string file = Path.GetTempFileName();
            // Each line holds a vendor, a product in hex and a device path.
            File.WriteAllLines(file, new[] {
                "1008 0x1441 \\\\?\\hid#vid_03f0&pid_1441&mi_01&col02#a", "1008 0x204A \\\\?\\HID#VID_03F0&PID_204A&MI_01&COL02#b",
                "1008 0x1441 \\\\?\\hid#vid_03f0&pid_1441&mi_01&col01#c", "1008 0x1442 \\\\?\\hid#vid_03f0&pid_1442&mi_01&col02#d",
                "1009 0x1441 \\\\?\\hid#vid_03f1&pid_1441&mi_01&col02#e" });
            Environment.SetEnvironmentVariable("HIDLIBRARY_DEVICES", file);
            try
            {
                // Only a and b pass: c has collection col01, d has a product ID outside the table,
                // and e a different vendor. b shows that the path is matched without regard to
                // case.
                Assert.Equal(new[] { "a", "b" }, CompatibleHardwareDevices.ConnectedHids().Select(d => d.DevicePath.Split('#').Last()));
            }
            finally
            {
                File.Delete(file);
            }
        }

        /// <summary>
        /// Builds a conversation from the user's own contact plus one remote participant, with the
        /// remote address property set and the remote contact property set or left null.
        /// </summary>
        static Conversation Call(string remote, string address, bool contact)
        {
            var conversation = new Conversation(new Contact("sip:me@example.org", "Me"));
            var other = new Contact("sip:" + remote + "@example.org", remote);
            conversation.AddParticipant(other);
            conversation.Properties[ConversationProperty.RemotePartyAddress] = address;
            conversation.Properties[ConversationProperty.RemotePartyContact] = contact ? other : null;
            return conversation;
        }

        [Fact]
        public void QueueTakesTheCallsDetailsAndAddsAtTheEndOrAtTheFront()
        {
            // The queue is a process-wide singleton that keeps earlier calls, so assertions look
            // at the last or first entry, never at counts.
            var queue = CallQueueManager.Instance;
            Conversation twoParty = Call("bob", "tel:+100", true), noContact = Call("carl", "tel:+200", false), conference = Call("dana", null, true),
                conferenceNoContact = Call("gil", null, false);
            queue.AddConverstionToQueueManager(twoParty, UCCTypes.LYNC, "id-bob", "INCOMING");
            ConversationDetails last = queue.ConversationManagerList.Last();
            Assert.Same(twoParty, last.ConversationObject);
            // With a remote contact, ParticipantName is that contact's URI and ParticipantAddress
            // comes from the address property.
            Assert.Equal(new[] { "id-bob", "INCOMING", "sip:bob@example.org", "tel:+100" }, new[] { last.ConversationID, last.CallStatus, last.ParticipantName, last.ParticipantAddress });
            queue.AddConverstionToQueueManager(noContact, UCCTypes.LYNC, "id-carl", "INCOMING");
            // Without a remote contact, the name falls back to the conversation's own contact.
            Assert.Equal("Me", queue.ConversationManagerList.Last().ParticipantName);
            // The trailing true puts the call at the front of the list; with a null address, the
            // name is the display name and the address is the URI.
            queue.AddConverstionToQueueManager(conference, UCCTypes.LYNC, "id-dana", "ACTIVE", true);
            ConversationDetails first = queue.ConversationManagerList[0];
            Assert.Same(conference, first.ConversationObject);
            Assert.Equal(new[] { "dana", "sip:dana@example.org" }, new[] { first.ParticipantName, first.ParticipantAddress });
            queue.AddConverstionToQueueManager(conferenceNoContact, UCCTypes.LYNC, "id-gil", "INCOMING");
            last = queue.ConversationManagerList.Last();
            Assert.Same(conferenceNoContact, last.ConversationObject);
            // Without the flag it goes to the end, and with neither address nor contact the
            // address stays null.
            Assert.Equal(new[] { "gil", null }, new[] { last.ParticipantName, last.ParticipantAddress });
        }

        [Fact]
        public void QueueFindsACallByIdAndPutsOnlyThatCallOnHold()
        {
            var queue = CallQueueManager.Instance;
            // A fresh ID keeps earlier tests' calls in the shared queue from matching.
            string id = Guid.NewGuid().ToString();
            Conversation held = Call("erin", "tel:+300", true), other = Call("fay", "tel:+400", true);
            queue.AddConverstionToQueueManager(other, UCCTypes.LYNC, id + "2", "ACTIVE");
            // An entry whose ID merely starts with id must not count, so the match is exact.
            Assert.False(queue.CheckCallExistsByConversationID(id));
            queue.AddConverstionToQueueManager(held, UCCTypes.LYNC, id, "ACTIVE");
            Assert.True(queue.CheckCallExistsByConversationID(id));
            queue.UpdateHoldCallStatus(held);
            Assert.False(queue.CheckCallIsActive(held));
            // Only the conversation passed in is put on hold, and the other stays active.
            Assert.True(queue.CheckCallIsActive(other));
        }

        static void WriteAccessories(params string[][] accessories)
        {
            // Clears the key first, so each call leaves exactly the accessories given.
            Registry.LocalMachine.DeleteSubKeyTree(Accessories, false);
            foreach (string[] a in accessories)
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Accessories + "\\" + a[0]))
                {
                    // PID is a hex string and IsUCC is "True" or "False", both stored as strings.
                    key.SetValue("PID", a[1]);
                    key.SetValue("IsUCC", a[2]);
                }
        }

        [Fact]
        public void AccessoriesComeFromTheRegistryOrElseFromTheBuiltInTable()
        {
            try
            {
                Registry.LocalMachine.DeleteSubKeyTree(Accessories, false);
                // With no key, the built-in table of two PIDs, both flagged true, is returned.
                Assert.Equal(new Dictionary<int, bool> { { 0x1441, true }, { 0x204A, true } }, Utilities.GetRegistryAccessoryInfo());
                WriteAccessories(new[] { "Dock", "0D66", "False" }, new[] { "Keyboard", "1441", "True" });
                // PIDs are parsed as hex, so "0D66" becomes 0xD66 and "1441" becomes 0x1441.
                Assert.Equal(new Dictionary<int, bool> { { 0xD66, false }, { 0x1441, true } }, Utilities.GetRegistryAccessoryInfo());
                WriteAccessories(new[] { "Dock", "0D66", "False" }, new[] { "Dock 2", "0d66", "True" });
                // "0D66" and "0d66" parse to the same number, and such a duplicate makes the whole
                // result null.
                Assert.Null(Utilities.GetRegistryAccessoryInfo());
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(Accessories, false);
                // Removes the folder MachineStore moved HKLM into, which the writes above created.
                if (Directory.Exists(MachineStore.Folder)) Directory.Delete(MachineStore.Folder, true);
            }
        }
    }

    // CoreAudioHandler is one per process and polls the endpoints file for good: it gets endpoint
    // ids of its own and, as in the program, listeners for its whole life, two on each mute event;
    // after this class it is disposed.
    public class CoreAudioFixture : IDisposable
    {
        public readonly string File = Path.GetTempFileName(), Tag = Guid.NewGuid().ToString("N");
        /// <summary>
        /// Each mute event has two lists, one per subscriber, so a test can see that every listener
        /// got exactly one call.
        /// </summary>
        public readonly List<bool> Mic = new List<bool>(), Speaker = new List<bool>(), OtherMic = new List<bool>(), OtherSpeaker = new List<bool>();
        public readonly List<float> Volume = new List<float>();

        public CoreAudioFixture()
        {
            // The variable is set, and the file written, before Instance is first touched below,
            // so the handler's first read sees this file.
            Environment.SetEnvironmentVariable("COREAUDIO_ENDPOINTS", File);
            Write();
            // Touching Instance here creates the handler, and it then polls for the fixture's
            // life.
            CoreAudioHandler.Instance.GlobalMuteMicChangeEvent += (s, e) => { lock (Mic) Mic.Add(e.Mute); };
            CoreAudioHandler.Instance.GlobalMuteSpeakerChangeEvent += (s, e) => { lock (Speaker) Speaker.Add(e); };
            CoreAudioHandler.Instance.GlobalMuteMicChangeEvent += (s, e) => { lock (OtherMic) OtherMic.Add(e.Mute); };
            CoreAudioHandler.Instance.GlobalMuteSpeakerChangeEvent += (s, e) => { lock (OtherSpeaker) OtherSpeaker.Add(e); };
            CoreAudioHandler.Instance.GlobalSpeakerVolumeChangeEvent += (s, e) => { lock (Volume) Volume.Add(e); };
        }

        // Two microphones and two speakers, all unmuted at volume 0.5, spk1 the default; each change
        // ("name|flow|muted", then optionally "|volume" and "|state") replaces or adds a line.
        public void Write(params string[] changes)
        {
            // Base endpoints in short form, "name|flow|muted".
            var lines = new[] { "mic1|capture|false", "mic2|capture|false", "spk1|render|false", "spk2|render|false" }.ToList();
            foreach (string change in changes)
            {
                // Any base line of the same name is dropped, so a change replaces it; an unknown
                // name is added.
                lines.RemoveAll(l => l.Split('|')[0] == change.Split('|')[0]);
                lines.Add(change);
            }
            // Expands each short line. "spk2|render|false|0.25" becomes
            // "<tag>spk2|spk2|render|active|false|0.25|False": the state defaults to active, the
            // volume to 0.5, and the last field is true only for spk1.
            System.IO.File.WriteAllLines(File + ".tmp", lines.Select(l => l.Split('|')).Select(f => Tag + f[0] + "|" + f[0] + "|" + f[1]
                + "|" + (f.Length > 4 ? f[4] : "active") + "|" + f[2] + "|" + (f.Length > 3 ? f[3] : "0.5") + "|" + (f[0] == "spk1")));
            // The new file replaces the old one in a single step, so the handler's poll never
            // reads it half written.
            System.IO.File.Replace(File + ".tmp", File, null);
        }

        public void Dispose()
        {
            // Runs once, after every test of the class, and ends the handler's polling.
            CoreAudioHandler.Instance.Dispose();
            System.IO.File.Delete(File);
        }
    }

    /// <summary>
    /// Shares a collection with MicMuteTests, which points the same variable elsewhere, so the two
    /// never run together.
    /// </summary>
    [Collection("CoreAudio endpoints file")]
    public class CoreAudioHandlerTests : IClassFixture<CoreAudioFixture>
    {
        readonly CoreAudioFixture fixture;
        CoreAudioHandler Handler => CoreAudioHandler.Instance;

        // Each test starts from the fixture's endpoints, the handler settled on them, no events.
        public CoreAudioHandlerTests(CoreAudioFixture fixture)
        {
            this.fixture = fixture;
            // A MicMuteTests test may have moved the variable to its own file in the meantime.
            Environment.SetEnvironmentVariable("COREAUDIO_ENDPOINTS", fixture.File);
            Write();
            Thread.Sleep(200);
            Handler.GetMicMuteGlobalStatus();
            Handler.GetSpeakerMuteGlobalStatus();
            // The lists are cleared only after the pause and the status reads, so events caused by
            // returning to the base file never reach the test.
            lock (fixture.Mic) fixture.Mic.Clear();
            lock (fixture.Speaker) fixture.Speaker.Clear();
            lock (fixture.OtherMic) fixture.OtherMic.Clear();
            lock (fixture.OtherSpeaker) fixture.OtherSpeaker.Clear();
            lock (fixture.Volume) fixture.Volume.Clear();
        }

        void Write(params string[] changes) => fixture.Write(changes);

        bool Muted(string name)
        {
            return bool.Parse(File.ReadAllLines(fixture.File).Single(l => l.StartsWith(fixture.Tag + name + "|")).Split('|')[4]);
        }

        /// <summary>
        /// Polls up to 5 s and asserts the condition once more at the end.
        /// </summary>
        static void Until(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++)
                Thread.Sleep(50);
            Assert.True(condition(), "not within 5 s");
        }

        static T[] Settled<T>(List<T> events)
        {
            // The extra 300 ms lets any late duplicate event arrive before the snapshot, so an
            // equality check also catches extra events.
            Thread.Sleep(300);
            lock (events) return events.ToArray();
        }

        [Fact]
        public void ToggleMutesEveryMicrophoneThenUnmutesThemWithOneEventEach()
        {
            Handler.GlobalToggleMicMuteState();
            // The file is written before Toggle returns, so it is checked with no wait.
            Assert.True(Muted("mic1") && Muted("mic2"));
            Until(() => fixture.Mic.Count > 0);
            // One event in total, although two microphones changed.
            Assert.Equal(new[] { true }, Settled(fixture.Mic));
            Handler.GlobalToggleMicMuteState();
            Assert.False(Muted("mic1") || Muted("mic2"));
            Until(() => fixture.Mic.Count > 1);
            Assert.Equal(new[] { true, false }, Settled(fixture.Mic));
            Assert.Equal(new[] { true, false }, Settled(fixture.OtherMic));
        }

        [Fact]
        public void MicrophoneStatusIsMutedOnlyWhenAllAre()
        {
            Write("mic1|capture|true");
            // One muted microphone of two reads as not muted.
            Assert.False(Handler.GetMicMuteGlobalStatus());
            Write("mic1|capture|true", "mic2|capture|true");
            Assert.True(Handler.GetMicMuteGlobalStatus());
        }

        [Fact]
        public void MutingTheDefaultSpeakerMutesTheOthersAndRaisesTheEvent()
        {
            Write("spk1|render|true");
            // Only spk1 was written muted, so spk2 changing shows the handler applying the default
            // speaker's mute to the others.
            Until(() => Muted("spk2"));
            Assert.Equal(new[] { true }, Settled(fixture.Speaker));
            Assert.Equal(new[] { true }, Settled(fixture.OtherSpeaker));
        }

        [Fact]
        public void OnlyTheDefaultSpeakersVolumeIsReported()
        {
            // A change on the non-default speaker alone raises no volume event, and the second
            // Write keeps it while changing spk1.
            Write("spk2|render|false|0.25");
            Write("spk2|render|false|0.25", "spk1|render|false|0.75");
            Until(() => fixture.Volume.Count > 0);
            // Only spk1's new volume, 0.75, is reported.
            Assert.Equal(new[] { 0.75f }, Settled(fixture.Volume));
        }

        // The default speaker's volume reaches the lights through the program's own chain
        // (CoreAudioHandler, FunctionKeyHandler, LEDHandler). In a call or on hold it shows for a
        // second, then the call's pattern comes back; idle, LED_Default and the meeting light take
        // over from it. Byte 2 of each report to the (non-keyboard) accessory is the pattern.
        [Fact]
        public void VolumeShowsOnTheLightsAndThenGivesWay()
        {
            string devices = Path.GetTempFileName();
            // One device with product 0x0D66; writes to it are logged to devices + ".writes".
            File.WriteAllText(devices, "1008 0x0D66 dock");
            Environment.SetEnvironmentVariable("HIDLIBRARY_DEVICES", devices);
            // Takes the third hyphen-separated hex byte of each write line's second field.
            Func<byte[]> patterns = () => File.ReadAllLines(devices + ".writes").Select(l => Convert.ToByte(l.Split(' ')[1].Split('-')[2], 16)).ToArray();
            // Plants the uninitialised manager before LEDHandler can reach it.
            _ = ClientManager.Instance;
            HidDevice dock = HidDevices.Enumerate(0x3F0, 0xD66).Single();
            dock.OpenDevice();
            // The false marks the dock as a non-keyboard accessory, whose reports carry the
            // pattern byte.
            AccessoryHandler.ActiveAccessories.Add(new Accessory(dock, 0x3F0, 0xD66, false));
            try
            {
                LEDHandler leds = LEDHandler.Instance;
                leds.LED_Default();
                leds.OnCall();
                // n counts the writes so far, so only the writes caused by what follows are
                // compared.
                int n = patterns().Length;
                Write("spk1|render|false|0.3");
                Until(() => patterns().Length == n + 2);
                // In a call, the volume change writes 7, then 1 again after the pause.
                Assert.Equal(new byte[] { 7, 1 }, patterns().Skip(n));
                leds.SystemVolumeControl = true;
                leds.AcceptHold();
                // With SystemVolumeControl set, AcceptHold writes 7 first, then the hold pattern,
                // 2.
                Assert.Equal(new byte[] { 7, 2 }, patterns().Skip(n + 2));
                leds.EndCall();
                n = patterns().Length;
                Write("spk1|render|false|0.6");
                // Idle after EndCall, the volume writes only 7; nothing is restored until
                // LED_Default writes 0 and MeetingAvailable writes 6.
                Until(() => patterns().Length == n + 1);
                leds.LED_Default();
                leds.MeetingAvailable();
                Assert.Equal(new byte[] { 7, 0, 6 }, patterns().Skip(n));
            }
            finally
            {
                // The accessory list is static, so it is emptied here for the tests that follow.
                AccessoryHandler.ActiveAccessories.Clear();
                Environment.SetEnvironmentVariable("HIDLIBRARY_DEVICES", null);
                File.Delete(devices);
                File.Delete(devices + ".writes");
            }
        }

        [Fact]
        public void RestorePutsBackEachMicrophonesStoredState()
        {
            Write("mic2|capture|true");
            Handler.StoreMicStatus();
            Write("mic1|capture|true", "mic2|capture|false");
            // Each microphone gets back its own stored state, not one shared value.
            Handler.RestoreMicStatus();
            Assert.False(Muted("mic1"));
            Assert.True(Muted("mic2"));
        }

        [Fact]
        public void MicrophonesJoinAndLeaveWithTheFile()
        {
            Write("mic1|capture|true", "mic2|capture|true");
            Assert.True(Handler.GetMicMuteGlobalStatus());
            Write("mic1|capture|true", "mic2|capture|true", "mic3|capture|false");
            // A new unmuted mic3 makes the status false once the poll picks it up.
            Until(() => !Handler.GetMicMuteGlobalStatus());
            Write("mic1|capture|true", "mic2|capture|true", "mic3|capture|false|0.5|unplugged");
            // An unplugged mic3 no longer counts, so the two muted microphones make it true again.
            Until(() => Handler.GetMicMuteGlobalStatus());
        }
    }
}
