using System;
using System.IO;
using System.Threading;
using CoreAudioApi;
using WindowsMicrophoneMuteLibrary;

namespace MicMute
{
    // Mutes and unmutes every microphone over the endpoints file given as argument (the CoreAudioApi
    // stand-in's format, see stubs/CoreAudioApi/EndpointsFile.cs). Without an argument it writes a
    // demo file, and plugs in its USB microphone while waiting.
    class Program
    {
        static void Main(string[] args)
        {
            string file = args.Length > 0 ? Path.GetFullPath(args[0]) : Path.Combine(Path.GetTempPath(), "micmute-endpoints.txt");
            if (args.Length == 0)
            {
                File.WriteAllLines(file, new[]
                {
                    "mic-1|Headset Microphone|capture|active|false|0.8|true",
                    "mic-2|Webcam Microphone|capture|active|true|0.6|false",
                    "mic-usb|USB Microphone|capture|unplugged|false|0.5|false",
                    "spk-1|Speakers|render|active|false|0.4|true",
                });
            }
            Environment.SetEnvironmentVariable("COREAUDIO_ENDPOINTS", file);
            Console.WriteLine("endpoints: " + file);

            using var mic = new WindowsMicMute();
            mic.GlobalMuteChangeEvent += (s, e) => Console.WriteLine("microphones muted: " + e.MuteStatus);
            mic.GlobalAudioMuteChangeEvent += (s, e) => Console.WriteLine("speaker muted: " + e.AudioMuteStatus);
            mic.DeviceAddedEvent += (s, e) => Console.WriteLine("device added");
            new MicDeviceUSBListener();
            Console.WriteLine("all microphones muted at start: " + mic.CheckInitialMicMute());

            mic.MuteMic();
            if (args.Length == 0)
            {
                // As a person plugging it in: the whole file replaced at once.
                File.WriteAllText(file + ".tmp", File.ReadAllText(file).Replace("|unplugged|", "|active|"));
                File.Replace(file + ".tmp", file, null);
            }
            Thread.Sleep(1000);
            mic.UnMuteMic();
            Thread.Sleep(500);

            MMDeviceCollection devices = new MMDeviceEnumerator().EnumerateAudioEndPoints(EDataFlow.eAll, (EDeviceState)15);
            for (int i = 0; i < devices.Count; i++)
            {
                Console.WriteLine("{0} ({1}, {2}): muted {3}", devices[i].FriendlyName, devices[i].ID, devices[i].DataFlow, devices[i].AudioEndpointVolume.Mute);
            }
        }
    }
}
