namespace WindowsMicrophoneMuteLibrary
{
    using System.Collections.Generic;

    /// <summary>
    /// Microphone state shared by every CoreAudioMicMute, the device listener and the timer.
    /// </summary>
    public static class MicDeviceHolder
    {
        private static volatile bool isDeviceAdded = false;

        /// <summary>
        /// Mute state by device ID, saved by StoreMicDeviceInfo. Null until the first snapshot.
        /// </summary>
        public static Dictionary<string, bool> MicDeviceInfo { get; set; }

        /// <summary>
        /// Set on the notification thread when a device becomes active, read and cleared by the timer.
        /// </summary>
        public static bool IsDeviceAdded
        {
            get
            {
                return isDeviceAdded;
            }
            set
            {
                isDeviceAdded = value;
            }
        }
    }
}
