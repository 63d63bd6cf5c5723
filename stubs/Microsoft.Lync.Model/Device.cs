// Stand-in for the Lync client SDK (Microsoft.Lync.Model.Device): the client's active audio
// device, whose name, kind and certification a test may set.
namespace Microsoft.Lync.Model.Device
{
    /// <summary>
    /// The value 0 means any other kind of device.
    /// </summary>
    public enum DeviceType { Bluetooth = 1 }

    public class DeviceManager
    {
        internal DeviceManager()
        {
            ActiveAudioDevice = new AudioDevice();
        }

        public AudioDevice ActiveAudioDevice { get; private set; }
    }

    public class AudioDevice
    {
        internal AudioDevice()
        {
        }

        public string Name { get; set; } = "Default device";

        public DeviceType Type { get; set; }

        public bool IsCertified { get; set; }
    }
}
