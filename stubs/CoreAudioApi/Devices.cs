// Stand-in for MMDeviceEnumerator, MMDeviceCollection, MMDevice and AudioEndpointVolume of the
// CoreAudioApi wrapper of Windows' audio endpoints. The endpoints live in the text file that
// EndpointsFile reads; only the members the project uses are here.
using System.Collections.Generic;
using System.Linq;
using CoreAudioApi.Interfaces;

namespace CoreAudioApi
{
    public class MMDeviceEnumerator
    {
        /// <summary>Endpoints of the flow (eAll: both) whose state is in the mask.</summary>
        public MMDeviceCollection EnumerateAudioEndPoints(EDataFlow dataFlow, EDeviceState stateMask)
        {
            return new MMDeviceCollection(EndpointsFile.Read()
                .Where(e => EndpointsFile.Flows(e, dataFlow) && (e.State & stateMask) != 0)
                .Select(e => new MMDevice(e)).ToList());
        }

        /// <summary>The active endpoint marked default for the flow, the same for every role; null when there is none.</summary>
        public MMDevice GetDefaultAudioEndpoint(EDataFlow dataFlow, ERole role)
        {
            Endpoint e = EndpointsFile.Default(EndpointsFile.Read(), dataFlow);
            return e == null ? null : new MMDevice(e);
        }

        public MMDevice GetDevice(string id)
        {
            return new MMDevice(EndpointsFile.Find(id));
        }

        public void RegisterEndpointNotificationCallback(IMMNotificationClient client)
        {
            EndpointsFile.Watch(client, true);
        }

        public void UnRegisterEndpointNotificationCallback(IMMNotificationClient client)
        {
            EndpointsFile.Watch(client, false);
        }
    }

    public class MMDeviceCollection
    {
        private readonly List<MMDevice> devices;

        internal MMDeviceCollection(List<MMDevice> devices)
        {
            this.devices = devices;
        }

        public int Count => devices.Count;

        public MMDevice this[int index] => devices[index];
    }

    public class MMDevice
    {
        private AudioEndpointVolume volume;

        internal MMDevice(Endpoint e)
        {
            ID = e.Id;
            FriendlyName = e.Name;
            DataFlow = e.Flow;
        }

        public string ID { get; }

        public string FriendlyName { get; }

        public EDataFlow DataFlow { get; }

        /// <summary>Obtained again after ClearReference.</summary>
        public AudioEndpointVolume AudioEndpointVolume => volume ?? (volume = new AudioEndpointVolume(ID));

        /// <summary>Releases the volume object and its notification handlers; the device stays usable.</summary>
        public void ClearReference()
        {
            volume?.Release();
            volume = null;
        }
    }

    /// <summary>Reads and writes the endpoint's line in the file on every call.</summary>
    public class AudioEndpointVolume
    {
        private AudioEndpointVolumeNotificationDelegate handlers;

        internal AudioEndpointVolume(string id)
        {
            Id = id;
        }

        internal string Id { get; }

        public bool Mute
        {
            get { return EndpointsFile.Find(Id).Muted; }
            set { EndpointsFile.Change(Id, e => e.Muted = value); }
        }

        public float MasterVolumeLevelScalar
        {
            get { return EndpointsFile.Find(Id).Volume; }
            set { EndpointsFile.Change(Id, e => e.Volume = value); }
        }

        /// <summary>Raised from EndpointsFile's poll when mute or volume changed, by anyone.</summary>
        public event AudioEndpointVolumeNotificationDelegate OnVolumeNotification
        {
            add
            {
                handlers += value;
                EndpointsFile.Watch(this, true);
            }
            remove
            {
                handlers -= value;
                if (handlers == null)
                {
                    EndpointsFile.Watch(this, false);
                }
            }
        }

        internal void Notify(AudioVolumeNotificationData data)
        {
            handlers?.Invoke(data);
        }

        internal void Release()
        {
            handlers = null;
            EndpointsFile.Watch(this, false);
        }
    }
}
