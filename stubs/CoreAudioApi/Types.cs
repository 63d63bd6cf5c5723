// Stand-in for the enums, PropertyKey and volume notification types of the CoreAudioApi wrapper of
// Windows' audio endpoints (MMDeviceAPI / IAudioEndpointVolume). Only what the project uses.
namespace CoreAudioApi
{
    public enum EDataFlow { eRender, eCapture, eAll }

    public enum ERole { eConsole, eMultimedia, eCommunications }

    public enum EDeviceState
    {
        DEVICE_STATE_ACTIVE = 1,
        DEVICE_STATE_DISABLED = 2,
        DEVICE_STATE_NOTPRESENT = 4,
        DEVICE_STATE_UNPLUGGED = 8
    }

    /// <summary>Passed to OnPropertyValueChanged; the endpoints file has no properties that would raise it.</summary>
    public struct PropertyKey
    {
    }

    public delegate void AudioEndpointVolumeNotificationDelegate(AudioVolumeNotificationData data);

    public class AudioVolumeNotificationData
    {
        public AudioVolumeNotificationData(bool muted, float masterVolume)
        {
            Muted = muted;
            MasterVolume = masterVolume;
        }

        public bool Muted { get; }

        public float MasterVolume { get; }
    }
}

namespace CoreAudioApi.Interfaces
{
    /// <summary>Stand-in for Windows' IMMNotificationClient: endpoint changes, raised by EndpointsFile's poll.</summary>
    public interface IMMNotificationClient
    {
        void OnDeviceStateChanged(string deviceId, EDeviceState newState);
        void OnDeviceAdded(string deviceId);
        void OnDeviceRemoved(string deviceId);
        void OnDefaultDeviceChanged(EDataFlow flow, ERole role, string defaultDeviceId);
        void OnPropertyValueChanged(string deviceId, PropertyKey key);
    }
}
