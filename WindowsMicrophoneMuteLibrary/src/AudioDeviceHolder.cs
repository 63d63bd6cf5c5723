namespace WindowsMicrophoneMuteLibrary
{
    /// <summary>
    /// Speaker state saved by StoreAudioDeviceInfo and put back by RestoreAudioDeviceInfo.
    /// </summary>
    public static class AudioDeviceHolder
    {
        /// <summary>
        /// Mute state of the default output device when it was last saved.
        /// </summary>
        public static bool DefaultAudioMuteStatus { get; set; }
    }
}
