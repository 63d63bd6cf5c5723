/*
 * Reads and sets the mute flag of Windows audio endpoints through the Core Audio wrapper. Every
 * active capture device is treated as a microphone, and the default multimedia render device is
 * treated as the system output. AddDevices re-enumerates endpoints at the start of most
 * operations, so the device list matches what is attached at call time. Static flags remember the
 * last mute state set or seen, which lets the polling checks report only changes. The Store and
 * Restore methods copy mute states into and out of MicDeviceHolder and AudioDeviceHolder so they
 * can be put back later.
 */
namespace WindowsMicrophoneMuteLibrary
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;

    using CoreAudioApi;
    using CoreAudioApi.Interfaces;

    public class CoreAudioMicMute
    {
        /// <summary>
        /// Active capture endpoints from the latest enumeration, rebuilt in place by AddDevices.
        /// </summary>
        private List<MMDevice> MicDevices = new List<MMDevice>();

        /// <summary>
        /// Default render endpoint for the multimedia role, replaced whenever AddDevices runs with
        /// isAudioNeeded set and by the Store/Restore audio methods.
        /// </summary>
        private MMDevice AudioDevice;

        /// <summary>
        /// Static, so every instance shares it: the last microphone mute state set or observed,
        /// which CheckGlobalMuteChanged compares with the live state.
        /// </summary>
        private static bool IsMicMute = false;

        /// <summary>
        /// Static last-known output mute state, which CheckGlobalSytemAudioMuteChanged compares
        /// with the live state.
        /// </summary>
        private static bool IsAudioMute = false;
         public CoreAudioMicMute()
        {
            AddDevices(true,true);
        }

        /// <summary>
        /// Refreshes the render device, the microphone list, or both from a new enumerator; the two
        /// flags let callers refresh only the part they use.
        /// </summary>
        public void AddDevices(bool isAudioNeeded,bool isMicNeeded)
        {
            MMDeviceEnumerator deviceEnumerator = new MMDeviceEnumerator();

            // Only endpoints in DEVICE_STATE_ACTIVE are listed, so disabled or unplugged
            // microphones are left out. The enumeration runs even when isMicNeeded is false.
            MMDeviceCollection audioCaptureDevices = deviceEnumerator.EnumerateAudioEndPoints(EDataFlow.eCapture, EDeviceState.DEVICE_STATE_ACTIVE);

            if (isAudioNeeded)
            {
                AudioDevice = deviceEnumerator.GetDefaultAudioEndpoint(EDataFlow.eRender, ERole.eMultimedia);
            }

            if (isMicNeeded)
            {
                // Clearing first stops devices that have gone since the last call from staying in
                // the list.
                MicDevices.Clear();

                for (int i = 0; i < audioCaptureDevices.Count; i++)
                {

                    MicDevices.Add(audioCaptureDevices[i]);
                }

                if (MicDevices == null)
                {
                    throw new InvalidOperationException("Microphone not found by MicMute Library!");
                }
            }
        }

        /// <summary>
        /// Re-enumerates microphones and then writes the same mute value to each one, so newly
        /// attached devices are included. With no capture devices the loop does nothing and
        /// IsMicMute keeps its old value.
        /// </summary>
        public void SetMute(bool mute)
        {
            AddDevices(false, true);

            foreach (MMDevice device in MicDevices)
            {
                device.AudioEndpointVolume.Mute = mute;
                IsMicMute = mute;
            }
        }

       
         
        internal void SetAudioMute(bool mute)
        {
            if (AudioDevice!=null)
            {
                AudioDevice.AudioEndpointVolume.Mute = mute;
                IsAudioMute = mute;
            }
        }

        /// <summary>
        /// Updates IsMicMute and returns true only when the aggregate microphone state differs from
        /// it, so a poller sees each change once; muteStatus always gets the stored flag after the
        /// comparison.
        /// </summary>
        public bool CheckGlobalMuteChanged(out bool muteStatus)
        {
            // Starting from false means that a mixed state (some muted, some not) or an empty
            // device list counts as unmuted here.
            bool presentGlobalMuteStatus = false;

            presentGlobalMuteStatus = CheckMicMuteUnmuteStatus(presentGlobalMuteStatus);

            if (IsMicMute != presentGlobalMuteStatus)
            {
                IsMicMute = presentGlobalMuteStatus;
                muteStatus = IsMicMute;
                return true;
            }

            muteStatus = IsMicMute;
            return false;
        }

        /// <summary>
        /// Check microphone mute unmute state change
        /// </summary>
        /// <param name="presentGlobalMuteStatus"></param>
        /// <returns></returns>
        public bool CheckMicMuteUnmuteStatus(bool presentGlobalMuteStatus)
        {
            // Uses the list from the latest AddDevices call without re-enumerating. The input is
            // returned unchanged unless all devices agree: all unmuted gives false and all muted
            // gives true. For example, states true, false, true return whatever value was passed
            // in.
            if (MicDevices != null && MicDevices.Count > 0)
            {
                var muteStates = new bool[MicDevices.Count];
                for (int i = 0; i <= MicDevices.Count - 1; i++)
                {
                    muteStates[i] = MicDevices[i].AudioEndpointVolume.Mute;
                    MicDevices[i].ClearReference();
                }

                if (MicDevices.Count == muteStates.Count(c => c == false))
                {
                    //no device mute
                    presentGlobalMuteStatus = false;
                }
                else
                {
                    if (MicDevices.Count == muteStates.Count(c => c == true))
                    {
                        presentGlobalMuteStatus = true;
                    }
                }
            }
            return presentGlobalMuteStatus;
        }

        /// <summary>
        /// Check system audio mute unmute state change
        /// </summary>
        /// <param name="muteStatus"></param>
        /// <returns></returns>
        public bool CheckGlobalSytemAudioMuteChanged(out bool muteStatus)
        {
            // Refreshes only the render device, so a change of default output is followed on each
            // poll.
            AddDevices(true,false);

            if (AudioDevice != null)
            {
                // The flag takes the live value, so an unchanged state on the next call returns
                // false.
                if (IsAudioMute != AudioDevice.AudioEndpointVolume.Mute)
                {
                    IsAudioMute = AudioDevice.AudioEndpointVolume.Mute;
                    muteStatus = IsAudioMute;
                    AudioDevice.ClearReference();
                    return true;
                }
            }
            muteStatus = IsAudioMute;
            AudioDevice?.ClearReference();
            return false;
        }

        /// <summary>
        /// Reads the live output mute without touching IsAudioMute. It enumerates only if no render
        /// device has been fetched yet and returns false when none is found.
        /// </summary>
        public bool CheckInitialAudioMuteStatus()
        {
            if (AudioDevice==null)
            {
                AddDevices(true, false);
                if (AudioDevice!=null)
                {
                    return AudioDevice.AudioEndpointVolume.Mute;
                }

                return false;
            }
            return AudioDevice.AudioEndpointVolume.Mute;
        }
        /// <summary>
        /// Re-enumerates, then sets each microphone back to the mute flag that StoreMicDeviceInfo
        /// saved for its endpoint ID; devices with no saved entry keep their state. Exceptions,
        /// including one from a holder dictionary that is still null, are written to the console
        /// and swallowed.
        /// </summary>
        public void RestoreMicDeviceInfo()
        {
            try
            {
                AddDevices(true, true);
                if (MicDevices != null && MicDevices.Count > 0)
                {

                    for (int i = 0; i <= MicDevices.Count - 1; i++)
                    {
                        if (MicDeviceHolder.MicDeviceInfo.ContainsKey(MicDevices[i].ID))
                        {
                            MicDevices[i].AudioEndpointVolume.Mute = MicDeviceHolder.MicDeviceInfo[MicDevices[i].ID];
                        }


                    }


                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }

        public void StoreMicDeviceInfo()
        {
            try
            {
                AddDevices(true, true);
                // A fresh dictionary replaces any earlier snapshot, so only devices active now are
                // recorded.
                MicDeviceHolder.MicDeviceInfo = new Dictionary<string, bool>();
                if (MicDevices != null && MicDevices.Count > 0)
                {
                    var muteStates = new bool[MicDevices.Count];
                    for (int i = 0; i <= MicDevices.Count - 1; i++)
                    {
                        muteStates[i] = MicDevices[i].AudioEndpointVolume.Mute;

                        // Devices with an empty ID are skipped. Dictionary.Add throws on a
                        // repeated ID, and the catch then stops the remaining devices from being
                        // recorded.
                        if (!string.IsNullOrEmpty(MicDevices[i].ID.ToString()))
                        {
                            MicDeviceHolder.MicDeviceInfo.Add(MicDevices[i].ID.ToString(), muteStates[i]);
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }

        /// <summary>
        /// Fetches the default render device directly and saves its mute flag in AudioDeviceHolder
        /// for RestoreAudioDeviceInfo.
        /// </summary>
        public void StoreAudioDeviceInfo()
        {
            MMDeviceEnumerator deviceEnumerator = new MMDeviceEnumerator();
            AudioDevice = deviceEnumerator.GetDefaultAudioEndpoint(EDataFlow.eRender, ERole.eMultimedia);

            if (AudioDevice!=null)
            {
                AudioDeviceHolder.DefaultAudioMuteStatus = AudioDevice.AudioEndpointVolume.Mute;
            }
            
         
        }

        /// <summary>
        /// Re-reads the current default render device, which may not be the one stored earlier, and
        /// applies the saved flag to it.
        /// </summary>
        public void RestoreAudioDeviceInfo()
        {
            MMDeviceEnumerator deviceEnumerator = new MMDeviceEnumerator();
            AudioDevice = deviceEnumerator.GetDefaultAudioEndpoint(EDataFlow.eRender, ERole.eMultimedia);
            if (AudioDevice != null)
            {
                AudioDevice.AudioEndpointVolume.Mute = AudioDeviceHolder.DefaultAudioMuteStatus;
            }
            
        }

        /// <summary>
        /// Looks up a microphone by endpoint ID in the current list without re-enumerating. It
        /// returns false for an unmuted device, for an unknown ID and after an exception alike.
        /// </summary>
        public bool getMicDeviceStatus(string deviceID)
        {
            try
            {
                if (MicDevices != null && MicDevices.Count > 0)
                {
                    var muteStates = new bool[MicDevices.Count];
                    for (int i = 0; i <= MicDevices.Count - 1; i++)
                    {
                        muteStates[i] = MicDevices[i].AudioEndpointVolume.Mute;
                        if (deviceID == MicDevices[i].ID)
                        {
                            return muteStates[i];
                        }
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                return false;
            }
        }

    }
}
