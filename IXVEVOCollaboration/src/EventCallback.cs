/*
 * Defines the callback signature for collaboration events and the enums naming the events and
 * their mute, share and call states.
 */
namespace IXVEVO.Collaboration
{
    public delegate void EventCallback(Event e);
    public enum Event { Accept = 1, Decline, Calendar, MicMute, VideoMute, Share, MicMuteChanged }

    public enum MuteState  { Unknown = 0, Mute, Unmute}
    public enum ShareState { On = 1, Off }
    public enum CallState  { On = 1, Off, Blinking }
}
