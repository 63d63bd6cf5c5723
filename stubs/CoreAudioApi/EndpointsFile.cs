// Stand-in for Windows' audio endpoint store, which the CoreAudioApi wrapper reaches through COM.
// The endpoints are the lines of the text file named by the environment variable
// COREAUDIO_ENDPOINTS (no variable or no file: no endpoints). One endpoint a line, fields split by '|':
//     id|friendly name|render or capture|active, disabled, notpresent or unplugged|muted|volume|default
// e.g. mic-1|Headset Microphone|capture|active|false|0.8|true
// muted and default are true/false, volume is 0..1; default marks the default endpoint of its flow
// (for every role). Blank lines and lines starting with '#' are skipped.
// A set through the stand-in rewrites that endpoint's line; a change made to the file by anyone is
// seen on the next read. While a notification client or a volume handler is registered, the file
// is polled every 50 ms and what changed is raised: a new line as OnDeviceAdded, a line gone as
// OnDeviceRemoved, a new state as OnDeviceStateChanged, a new default as OnDefaultDeviceChanged
// (each role), a new mute or volume as OnVolumeNotification.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using CoreAudioApi.Interfaces;

namespace CoreAudioApi
{
    internal class Endpoint
    {
        public string Id, Name;
        public EDataFlow Flow;
        public EDeviceState State;
        public bool Muted, Default;
        public float Volume;

        public static Endpoint Parse(string line)
        {
            string[] f = line.Split('|').Select(s => s.Trim()).ToArray();
            return new Endpoint
            {
                Id = f[0],
                Name = f[1],
                Flow = (EDataFlow)Enum.Parse(typeof(EDataFlow), "e" + f[2], true),
                State = (EDeviceState)Enum.Parse(typeof(EDeviceState), "DEVICE_STATE_" + f[3], true),
                Muted = bool.Parse(f[4]),
                Volume = float.Parse(f[5], CultureInfo.InvariantCulture),
                Default = bool.Parse(f[6])
            };
        }

        public override string ToString()
        {
            return string.Join("|", Id, Name, Flow.ToString().Substring(1).ToLowerInvariant(),
                State.ToString().Substring("DEVICE_STATE_".Length).ToLowerInvariant(),
                Muted ? "true" : "false", Volume.ToString(CultureInfo.InvariantCulture), Default ? "true" : "false");
        }
    }

    internal static class EndpointsFile
    {
        public const string Variable = "COREAUDIO_ENDPOINTS";

        private static readonly object gate = new object();
        private static readonly List<object> watchers = new List<object>();
        private static List<Endpoint> last;
        private static Timer poll;

        private static string FilePath => Environment.GetEnvironmentVariable(Variable);

        private static string[] Lines()
        {
            string path = FilePath;
            return string.IsNullOrEmpty(path) || !File.Exists(path) ? new string[0] : File.ReadAllLines(path);
        }

        private static bool IsEndpoint(string line)
        {
            return line.Trim().Length > 0 && !line.TrimStart().StartsWith("#");
        }

        public static List<Endpoint> Read()
        {
            lock (gate)
            {
                return Lines().Where(IsEndpoint).Select(Endpoint.Parse).ToList();
            }
        }

        public static bool Flows(Endpoint e, EDataFlow flow)
        {
            return flow == EDataFlow.eAll || e.Flow == flow;
        }

        public static Endpoint Default(List<Endpoint> endpoints, EDataFlow flow)
        {
            return endpoints.FirstOrDefault(e => e.Default && e.State == EDeviceState.DEVICE_STATE_ACTIVE && Flows(e, flow));
        }

        /// <summary>Fails, as COM does for an endpoint that is gone, when the id is not in the file.</summary>
        public static Endpoint Find(string id)
        {
            return Read().FirstOrDefault(e => e.Id == id) ?? throw NotFound(id);
        }

        private static Exception NotFound(string id)
        {
            return new COMException("Audio endpoint not found: " + id, unchecked((int)0x80070490));
        }

        /// <summary>Rewrites the endpoint's line; the other lines stay as they are.</summary>
        public static void Change(string id, Action<Endpoint> change)
        {
            lock (gate)
            {
                string[] lines = Lines();
                int i = Array.FindIndex(lines, l => IsEndpoint(l) && Endpoint.Parse(l).Id == id);
                if (i < 0)
                {
                    throw NotFound(id);
                }
                Endpoint e = Endpoint.Parse(lines[i]);
                change(e);
                lines[i] = e.ToString();
                File.WriteAllLines(FilePath + ".new", lines);
                File.Replace(FilePath + ".new", FilePath, null);
            }
        }

        /// <summary>Adds or removes a notification client or volume object; the poll runs while there is one.</summary>
        public static void Watch(object watcher, bool on)
        {
            lock (gate)
            {
                watchers.Remove(watcher);
                if (on)
                {
                    watchers.Add(watcher);
                }
                if (watchers.Count > 0 && poll == null)
                {
                    last = Read();
                    poll = new Timer(Tick, null, 50, Timeout.Infinite);
                }
                else if (watchers.Count == 0 && poll != null)
                {
                    poll.Dispose();
                    poll = null;
                }
            }
        }

        private static void Tick(object state)
        {
            var calls = new List<Action>();
            lock (gate)
            {
                if (poll == null)
                {
                    return;
                }
                try
                {
                    List<Endpoint> now = Read();
                    Compare(now, calls);
                    last = now;
                }
                catch (Exception)
                {
                    // A line being edited by hand: read again on the next tick.
                }
            }
            foreach (Action call in calls)
            {
                try { call(); } catch (Exception) { }
            }
            lock (gate)
            {
                poll?.Change(50, Timeout.Infinite);
            }
        }

        private static void Compare(List<Endpoint> now, List<Action> calls)
        {
            List<IMMNotificationClient> clients = watchers.OfType<IMMNotificationClient>().ToList();
            List<AudioEndpointVolume> volumes = watchers.OfType<AudioEndpointVolume>().ToList();
            foreach (Endpoint e in now)
            {
                Endpoint was = last.FirstOrDefault(o => o.Id == e.Id);
                if (was == null)
                {
                    clients.ForEach(c => calls.Add(() => c.OnDeviceAdded(e.Id)));
                }
                else if (was.State != e.State)
                {
                    clients.ForEach(c => calls.Add(() => c.OnDeviceStateChanged(e.Id, e.State)));
                }
                if (was != null && (was.Muted != e.Muted || was.Volume != e.Volume))
                {
                    var data = new AudioVolumeNotificationData(e.Muted, e.Volume);
                    volumes.Where(v => v.Id == e.Id).ToList().ForEach(v => calls.Add(() => v.Notify(data)));
                }
            }
            foreach (Endpoint gone in last.Where(o => now.All(e => e.Id != o.Id)))
            {
                clients.ForEach(c => calls.Add(() => c.OnDeviceRemoved(gone.Id)));
            }
            foreach (EDataFlow flow in new[] { EDataFlow.eRender, EDataFlow.eCapture })
            {
                string id = Default(now, flow)?.Id;
                if (Default(last, flow)?.Id != id)
                {
                    foreach (ERole role in Enum.GetValues(typeof(ERole)))
                    {
                        clients.ForEach(c => calls.Add(() => c.OnDefaultDeviceChanged(flow, role, id)));
                    }
                }
            }
        }
    }
}
