/*
 * Registers a Core Audio endpoint-notification callback that watches for devices becoming active.
 * When one does, its current mute state is added to the shared MicDeviceHolder snapshot if it is
 * missing, and MicDeviceHolder.IsDeviceAdded is set. WindowsMicMute's timer reads that flag and
 * raises DeviceAddedEvent. Other notifications are accepted and ignored.
 */
namespace WindowsMicrophoneMuteLibrary
{
    using System;

    using CoreAudioApi;
    using CoreAudioApi.Interfaces;
   
    /// <summary>
    /// Client to detect any MMdevice Changes
    /// </summary>
    public class MicDeviceUSBListener
    {
        IMMNotificationClient notifyClient = null;
        private IMMNotificationClient notificationClient;
        /// <summary>
        /// Kept in a field alongside the callback, so both stay reachable for as long as the
        /// listener is.
        /// </summary>
        private MMDeviceEnumerator deviceEnum = new MMDeviceEnumerator();
        public MicDeviceUSBListener()
        {
            notificationClient = new NotificationClientImplementation();
            notifyClient = notificationClient;
            deviceEnum.RegisterEndpointNotificationCallback(notifyClient);
        }
    }

    /// <summary>
    /// NotificationClientImplementation Class to handle client events
    /// </summary>
    public class NotificationClientImplementation : IMMNotificationClient
        {

            /// <param name="dataFlow"></param>
            /// <param name="deviceRole"></param>
            /// <param name="defaultDeviceId"></param>
            public void OnDefaultDeviceChanged(EDataFlow dataFlow, ERole deviceRole, string defaultDeviceId)
            {
                
            }


            public void OnDeviceAdded(string deviceId)
            {
            }

            public void OnDeviceRemoved(string deviceId)
            {

            }


            /// <summary>
            /// The state is compared by its name, and any state other than active is ignored, so
            /// removals and disables are not recorded here.
            /// </summary>
            public void OnDeviceStateChanged(string deviceId, EDeviceState newState)
            {
                try
                {
                    if (String.Equals(newState.ToString(), EDeviceState.DEVICE_STATE_ACTIVE.ToString()))
                    {
                        // The new instance enumerates all active capture devices, so a
                        // just-activated microphone is in its list when getMicDeviceStatus looks
                        // it up; any other endpoint is not found and gets false.
                        CoreAudioMicMute coreAudioMicMute = new CoreAudioMicMute();

                        // Nothing is recorded until StoreMicDeviceInfo has created the dictionary,
                        // and an ID that is already present keeps its saved value.
                        if (MicDeviceHolder.MicDeviceInfo != null && !MicDeviceHolder.MicDeviceInfo.ContainsKey(deviceId))
                        {
                            MicDeviceHolder.MicDeviceInfo.Add(deviceId, coreAudioMicMute.getMicDeviceStatus(deviceId));
                        }
                        // Set for any endpoint that becomes active; the timer in WindowsMicMute
                        // clears it when it raises its event.
                        MicDeviceHolder.IsDeviceAdded = true;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                }
            }

            /// <summary>
            /// Throws when the OS major version is below 6, and this propagates out of the
            /// MicDeviceUSBListener constructor.
            /// </summary>
            public NotificationClientImplementation()
            {
                 // Only supported on Vista or newer.
                 if (System.Environment.OSVersion.Version.Major < 6)
                 {
                     throw new NotSupportedException("This functionality is only supported on Windows Vista or newer.");
                 }
            }

          
            public void OnPropertyValueChanged(string deviceId, PropertyKey propertyKey)
            {
            }
        }
}
