using System;
using CoreAudioApi;
using CoreAudioApi.Interfaces;
using System.Threading;
using UCCNotify;
using System.Collections.Generic;
using System.Linq;
using UCCNotify.UCCCore;

namespace QualaLio.UCCoreAudio
{
    /// <summary>
    /// Singleton that keeps every active capture and render endpoint muted or unmuted together and
    /// raises global change events. It registers itself for endpoint notifications, so callbacks
    /// arrive on audio threads while public calls come from the application.
    /// </summary>
    public class CoreAudioHandler: IMMNotificationClient, IDisposable
    {
        #region Private Members        
        /// <summary>
        /// Private singleton. 
        /// </summary>
        private static readonly Lazy<CoreAudioHandler> instance = new Lazy<CoreAudioHandler>(() => { return new CoreAudioHandler(); });
        
        private MMDeviceEnumerator _DeviceEnumerator;

        /// <summary>
        /// A device that comes or goes replaces the list under _MicListLock (the speakers' under
        /// _SpeakerListLock) rather than changing it, so the public mute loops, which enumerate it
        /// without the lock, go over the list as it was when they started.
        /// </summary>
        private List<MultimediaDevice> _MicDevices = new List<MultimediaDevice>();
        private List<MultimediaDevice> _SpeakerDevices = new List<MultimediaDevice>();

        private readonly object _MicListLock = new object();
        private readonly object _SpeakerListLock = new object();

        private string _DefaultSpeakerDeviceID = string.Empty;
        /// <summary>
        /// Starts signalled. SetGlobalMicMuteStatus resets it only when it raises the mic event to a
        /// listener, and the end callback sets it again, so GetMicMuteGlobalStatus waits until
        /// listeners have finished before re-reading the devices.
        /// </summary>
        private AutoResetEvent _AutoResetEvent = new AutoResetEvent(true);

        //This variable holds the global mute status of Mic.
        //Null - Needs to be retrieved from devices.
        private bool? _GlobalMicMuteStatus = null;
        #region Synchronization
        private readonly object _GlobalMicMuteStatus_SyncRoot = new object();
        private readonly object _GlobalSpeakerMuteStatus_SyncRoot = new object();
        #endregion

        //This variable holds the global mute status of Speaker. True - All devices are muted.
        //Initialize as false to make sure we notify once after initialization
        private bool _GlobalSpeakerMuteStatus = false;

        /// <summary>
        /// Indicates if the mic status is controlled or not by the mic button device. 
        ///     If true - then, all Solaris and any other UCC related software will be triggered.
        ///     If False - then, just the UI in this application will be triggered.
        /// </summary>
        private bool _IsControlledByHidDevice = false;

        #endregion

        #region Public Members

        #region Delegate and Events
        public event EventHandler<bool> GlobalMuteSpeakerChangeEvent;
        public event EventHandler<GlobalMuteChangedEventArgs> GlobalMuteMicChangeEvent;
        public event EventHandler<float> GlobalSpeakerVolumeChangeEvent;
        #endregion
        /// <summary>
        /// Get the singleton instance of this class
        /// </summary>
        public static CoreAudioHandler Instance
        {
            get
            {
                return instance.Value;
            }
        }        
        #endregion
        #region Private Properties
        /// <summary>
        /// A null cache is filled on first read by polling all mic devices; with no mic devices
        /// All() returns true, so the status reads as muted.
        /// </summary>
        private bool GlobalMicMuteStatus
        {
            get
            {
                if (!_GlobalMicMuteStatus.HasValue)
                    GetMicMuteGlobalStatus();

                //Since the property _GlobalMicMuteStatus is private, it would be thread safe because its Set method is also protected
                return _GlobalMicMuteStatus.Value;
            }
        }
        #endregion
        #region Constructor
        private CoreAudioHandler()
        {
            _DeviceEnumerator = new MMDeviceEnumerator();

            LoadDevices();
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Mute microphone for all information in the device list. There is no need to create separate methods for mute/unmute application vs global because the HID device does not access this layer. Only SFB.
        /// </summary>
        public bool GlobalMuteMic(bool triggerEventAfterUpdate)
        {
            Global.Log.TraceIn();

            // With false the cache is set straight away, so a later device callback with the same
            // value finds no change and raises no mic event; with true the cache is left for the
            // device callbacks to update and notify.
            if (!triggerEventAfterUpdate)
            {
                //Njust update the variable, so the UI will hold its position
                lock(_GlobalMicMuteStatus_SyncRoot)
                    _GlobalMicMuteStatus = true;
            }

            bool muteStatusChanged = false;
            // Returns true if at least one device reported a change; false also when the list is
            // empty.
            foreach (MultimediaDevice device in _MicDevices)
            {
                if(device.MuteDevice(true))
                    muteStatusChanged = true;      
            }

            Global.Log.TraceOut();
            return muteStatusChanged;
        }

        /// <summary>
        /// Unmutes microphone for all information in the device list. There is no need to create separate methods for mute/unmute application vs global because the HID device does not access this layer. Only SFB.
        /// </summary>
        /// <param name="triggerEventAfterUpdate"></param>
        /// <returns></returns>
        public bool GlobalUnMuteMic(bool triggerEventAfterUpdate)
        {
            Global.Log.TraceIn();
            
            if (!triggerEventAfterUpdate)
            {
                //Njust update the variable, so the UI will hold its position
                lock(_GlobalMicMuteStatus_SyncRoot)
                    _GlobalMicMuteStatus = false;
            }

            bool muteStatusChanged = false;
            foreach (MultimediaDevice device in _MicDevices)
            {
                if(device.UnMuteDevice(true))
                    muteStatusChanged = true;      
            }
            
            Global.Log.TraceOut();
            return muteStatusChanged;
        }

        public void GlobalToggleMicMuteState()
        {
            Global.Log.TraceIn();

            //When event is from SFB, change all Multimedia devices mute status
            if (GlobalMicMuteStatus)
            {
                GlobalUnMuteMic(true);
            }
            else
            {
                GlobalMuteMic(true);
            }

            Global.Log.TraceOut();
        }

        public bool GlobalMuteSpeaker(bool forceMute)
        {
            Global.Log.TraceIn();

            bool muteStatusChanged = false;
            foreach (MultimediaDevice device in _SpeakerDevices)
            {
                if(device.MuteDevice(forceMute))
                    muteStatusChanged = true;      
            }

            Global.Log.TraceOut();
            return muteStatusChanged;
        }

        /// <summary>
        /// Unlike GlobalMuteSpeaker, this returns nothing about whether any device changed.
        /// </summary>
        public void GlobalUnMuteSpeaker(bool forceUnmute)
        {
            Global.Log.TraceIn();

            foreach (MultimediaDevice device in _SpeakerDevices)
            {
                device.UnMuteDevice(forceUnmute);
            }
            
            Global.Log.TraceOut();
        }
        #region Public Getters        
        public bool GetSpeakerMuteGlobalStatus()
        {
            Global.Log.TraceIn();

            //Sync to avoid multiple callbacks coming in at the same time
            lock(_GlobalSpeakerMuteStatus_SyncRoot)
                _GlobalSpeakerMuteStatus = _SpeakerDevices.All(x => x.Muted); 
            
            Global.Log.TraceOut();
            return _GlobalSpeakerMuteStatus;
        }

        /// <summary>
        /// This variable holds the global status for the Mic Global Mute button. 
        /// All devices shall change the Mic Mute status correctly so this variable can be used to control the GUI.
        /// Updates the Mute Global value forcing to re-read devices.
        /// </summary>
        public bool GetMicMuteGlobalStatus()
        {
            Global.Log.TraceIn();

            bool haveLock = false;
            bool success = false;
            int numberOfTimesTried = 0;
            try
            {
                // Waits up to 400 ms per try. After the fifth failed wait (numberOfTimesTried > 4)
                // it reads the devices anyway, so the worst delay is about 2 s and the read may
                // overlap an event still being handled.
                do
                {
                    numberOfTimesTried++;
                    //Sync event methods invocation
                    haveLock = _AutoResetEvent.WaitOne((int)TimeSpan.FromMilliseconds(400).TotalMilliseconds, false);

                    if (haveLock || numberOfTimesTried > 4)
                    {
                        lock(_GlobalMicMuteStatus_SyncRoot)
                        {
                            _GlobalMicMuteStatus = _MicDevices.All(x => x.Muted);
                            success = true;
                        }
                    }
                    else
                    {
                        Global.Log.Verbose(string.Format("Not able to acquire lock - {0}", numberOfTimesTried));
                    }

                } while (!success);
            }
            catch (Exception excp)
            {
                Global.LogException(excp);
            }
            finally
            {
                // Only a wait that succeeded consumed the signal, so only then is it given back;
                // setting it otherwise would let a second reader in while a mic event is still
                // running.
                if(haveLock)
                    _AutoResetEvent.Set();
            }

            Global.Log.TraceOut();
            // If an exception came before the cache was filled, this throws because the nullable
            // has no value.
            return _GlobalMicMuteStatus.Value;
        }
        #endregion
        #region Public Memory Methods
        /// <summary>
        /// Restore the status that each microphone had originally
        /// </summary>
        public void RestoreMicStatus()
        {
            Global.Log.TraceIn();

            foreach (MultimediaDevice device in _MicDevices)
            {
                device.RestorePreviousStatus();
            }
            
            Global.Log.TraceOut();
        }

        /// <summary>
        /// Store the status that each microphone has originally
        /// </summary>
        public void StoreMicStatus()
        {
            Global.Log.TraceIn();

            foreach (MultimediaDevice device in _MicDevices)
            {
                device.StorePreviousStatus();
            }
            
            Global.Log.TraceOut();
        }
        #endregion
        #endregion

        #region Private Methods
        #region Private Setters and Event Fire
        /// <summary>
        /// Set the Global Mic Mute status and fire the event that notifies about the change
        /// </summary>
        /// <param name="newValue"></param>
        private void SetGlobalMicMuteStatus(bool newValue, bool shallFireUIUpdate)
        {
            Global.Log.TraceIn();
            //Just in case
            lock (_GlobalMicMuteStatus_SyncRoot)
            {
                // Events fire only on a real change, so repeated device callbacks with the same
                // value produce one notification.
                if (_GlobalMicMuteStatus != newValue)
                {
                    _GlobalMicMuteStatus = newValue;

                    //Since this application (Single instance application) can be opened faster than the eventHandler is registered, this event will be triggerred using the checked addEvent
                    var handler = GlobalMuteMicChangeEvent;
                    if (handler != null)
                    {
                        //Sync event methods invocation: only a handler's end callback sets the handle again
                        _AutoResetEvent.Reset();

                        //BeginInvoke takes a single target, so one delegate raises every handler in turn
                        new EventHandler<GlobalMuteChangedEventArgs>(handler.Invoke).BeginInvoke(this, 
                                                            new GlobalMuteChangedEventArgs() { Mute = newValue, FireUIUpdate = shallFireUIUpdate }, 
                                                            EndGlobalMuteMicChangeCallback, newValue);
                    }
                }
                else
                {
                    Global.Log.Verbose(string.Format("Ignoring because the value is the same {0}", newValue));
                }
            }
            Global.Log.TraceOut();
        }

        /// <summary>
        /// Set Global speaker status and fires the event that notifies about the change
        /// </summary>
        /// <param name="newValue"></param>
        private void SetGlobalSpeakerMuteStatus(bool newMuteValue, bool changeOthers)
        {
            Global.Log.TraceIn();
            
            //Just in case, use sync. In that case, change should be triggered anyway
            lock(_GlobalSpeakerMuteStatus_SyncRoot)
            {
                if (_GlobalSpeakerMuteStatus != newMuteValue)
                {
                    _GlobalSpeakerMuteStatus = newMuteValue;

                    //Update the speakers
                    if (changeOthers)
                    {
                        //Speaker and HeadsetMic should both be handled by the event Device_UpdateMasterVolume
                        if (newMuteValue)
                        {
                            // false leaves the per-device check in MultimediaDevice to decide, so
                            // devices already in the target state are left alone.
                            GlobalMuteSpeaker(false); //use false because inner class check
                        }
                        else
                        {
                            GlobalUnMuteSpeaker(false); //use false because inner class check
                        }
                    }

                    //BeginInvoke takes a single target, so one delegate raises every handler in turn
                    var handler = GlobalMuteSpeakerChangeEvent;
                    if (handler != null)
                        new EventHandler<bool>(handler.Invoke).BeginInvoke(this, newMuteValue, EndGlobalMuteSpeakerChangeCallback, newMuteValue);
                }
            }
            Global.Log.TraceOut();
        }
        #region Event Callback
        private void EndGlobalMuteMicChangeCallback(IAsyncResult ar)
        {
            //Sync event methods invocation
            _AutoResetEvent.Set();

            Global.Log.Verbose(string.Format("Finished processing event to set MuteMic to {0}", ar.AsyncState as bool?));
        }   

        private void EndGlobalMuteSpeakerChangeCallback(IAsyncResult ar)
        {
            Global.Log.Verbose(string.Format("Finished processing event to set MuteSpeaker to {0}", ar.AsyncState as bool?));
        }
        #endregion

        #endregion
        private void LoadDevices()
        {
            Global.Log.TraceIn();

            //Most software manipulate the speaker device - https://conference.freelists.org/post/lsem/DEFAULT-SPEAKER-DEVICE-CANNOT-BE-SET-TO-DEFAULT-EACH-TIME-LSEM-APPLICATION-STARTS-UP,2
            var MMDeviceCol = _DeviceEnumerator.EnumerateAudioEndPoints(EDataFlow.eAll, EDeviceState.DEVICE_STATE_ACTIVE);

            for (int i = 0; i < MMDeviceCol.Count; i++)
            {
                ProcessMMDevice_Add(MMDeviceCol[i]);
            }

            string defaultDeviceId = _DeviceEnumerator.GetDefaultAudioEndpoint(EDataFlow.eRender, ERole.eMultimedia).ID;
            // Must run after the speakers are loaded, otherwise the default ID matches no device
            // and none is marked default.
            SetDeviceAsDefault(defaultDeviceId);

            //Subscribe to event when something change
            _DeviceEnumerator.RegisterEndpointNotificationCallback(this);
            
            Global.Log.TraceOut();
        }

        /// <summary>
        /// The volume read from the old default is handed to the new one. If the old default is
        /// gone, volume stays 0. The ID is stored even when no matching speaker exists yet.
        /// </summary>
        private void SetDeviceAsDefault(string deviceID)
        {
            Global.Log.TraceIn();

            float volume = 0;
            if (!string.IsNullOrEmpty(deviceID))
            {
                lock (_SpeakerListLock)
                {
                    MultimediaDevice deviceToChange;
                    //Remove last default
                    if (!String.IsNullOrEmpty(_DefaultSpeakerDeviceID))
                    {
                        deviceToChange = _SpeakerDevices.FirstOrDefault(x => x.ID == _DefaultSpeakerDeviceID);
                        if (deviceToChange != null)
                        {
                            //Get volume before unsubscribing
                            volume = deviceToChange.RemoveDeviceAsDefault();
                        }
                    }

                    deviceToChange = _SpeakerDevices.FirstOrDefault(x => x.ID == deviceID);
                    if (deviceToChange != null)
                    {
                        deviceToChange.SetDeviceAsDefault(volume);
                    }
                    _DefaultSpeakerDeviceID = deviceID;
                }
            }

            Global.Log.TraceOut();
        }

        /// <summary>
        /// The argument is unused; only the HID control flag changes.
        /// </summary>
        internal void SetDefaultMicDevice(string defaultMicDevice)
        {
            Global.Log.TraceIn();

            _IsControlledByHidDevice = true;

            Global.Log.TraceOut();
        }   
        internal void UnSetDefaultMicDevice(string defaultMicDevice)
        {
            Global.Log.TraceIn();

            _IsControlledByHidDevice = false;

            Global.Log.TraceOut();
        }
    #region Device Add/Remove Helpers
    private void ProcessMMDevice_Add(CoreAudioApi.MMDevice mmDevice)
        {
            Global.Log.TraceIn();
            if (mmDevice.DataFlow == EDataFlow.eCapture)
            {
                try
                {
                    Monitor.Enter(_MicListLock);
                    // Add and notification callbacks can report the same endpoint twice; the ID
                    // check keeps one MultimediaDevice per endpoint.
                    if (!(_MicDevices.Any(x => x.ID == mmDevice.ID)))
                    {
                        MultimediaDevice micDevice = new MultimediaDevice(mmDevice);
                        micDevice.UpdateMuteStatus += Device_UpdateMicMuteStatus;
                        // Subscribed before InitDevice so a status change raised during init is
                        // not lost; added to the list last so others never see an uninitialised
                        // device.
                        micDevice.InitDevice();                                                
                        _MicDevices = new List<MultimediaDevice>(_MicDevices) { micDevice };

                        Global.Log.Verbose("MicDevice Added - Friendly name = " + mmDevice.FriendlyName + ", ID = " + mmDevice.ID);
                    }
                    else
                    {
                        Global.Log.Verbose("MicDevice Already Added - Friendly name = " + mmDevice.FriendlyName + ", ID = " + mmDevice.ID);
                    }
                }
                finally
                {
                    Monitor.Exit(_MicListLock);
                }

            }
            else if (mmDevice.DataFlow == EDataFlow.eRender)
            {
                try
                {
                    Monitor.Enter(_SpeakerListLock);
                    if (!_SpeakerDevices.Any(x => x.ID == mmDevice.ID))
                    {
                        MultimediaDevice speakerDevice = new MultimediaDevice(mmDevice);
                        speakerDevice.UpdateMuteStatus += Device_UpdateSpeakerMuteStatus;
                        speakerDevice.UpdateMasterVolume += Device_UpdateMasterVolume;
                        speakerDevice.InitDevice();
                        _SpeakerDevices = new List<MultimediaDevice>(_SpeakerDevices) { speakerDevice };

                        Global.Log.Verbose("SpeakerDevice Added - Friendly name = " + mmDevice.FriendlyName + ", ID = " + mmDevice.ID);
                    }
                    else
                    {
                        Global.Log.Verbose("SpeakerDevice Already Added - Friendly name = " + mmDevice.FriendlyName + ", ID = " + mmDevice.ID);
                    }
                }
                finally
                {
                    Monitor.Exit(_SpeakerListLock);
                }

            }
            else
            {
                Global.Log.Verbose(string.Format("Invalid device DataFlow {0} {1}", mmDevice.DataFlow, mmDevice.ID));
            }
            Global.Log.TraceOut();
        }

        /// <summary>
        /// The data flow of the ID is unknown here, so both lists are searched. Removed devices
        /// keep their event subscriptions because ClearReference is not called.
        /// </summary>
        private void ProcessMMDevice_Remove(string deviceId)
        {
            Global.Log.TraceIn();

            try
            {
                Monitor.Enter(_MicListLock);
                var micDevices = new List<MultimediaDevice>(_MicDevices);
                if (micDevices.RemoveAll(x => x.ID == deviceId) > 0)
                {
                    _MicDevices = micDevices;
                    Global.Log.Verbose("MicDevice Removed - Id = " + deviceId);
                }
                else
                {
                    Global.Log.Verbose("MicDevice Not in the list. Not needed to be removed - Id = " + deviceId + " ");
                }
            }
            finally
            {
                Monitor.Exit(_MicListLock);
            }

            try
            {
                Monitor.Enter(_SpeakerListLock);
                var speakerDevices = new List<MultimediaDevice>(_SpeakerDevices);
                if (speakerDevices.RemoveAll(x => x.ID == deviceId) > 0)
                {
                    _SpeakerDevices = speakerDevices;
                    Global.Log.Verbose("SpeakerDevice Removed - Id = " + deviceId);
                }
                else
                {
                    Global.Log.Verbose("SpeakerDevice Not in the list. Not needed to be removed - Id = " + deviceId);
                }
            }
            finally
            {
                Monitor.Exit(_SpeakerListLock);
            }

            Global.Log.TraceOut();
        }
        #endregion
        #endregion

        #region CallBack Events from Devices to Change Global Status        
        private void Device_UpdateMasterVolume(object sender, float e)
        {
            Global.Log.TraceIn();
            GlobalSpeakerVolumeChangeEvent?.Invoke(this, e);
            Global.Log.TraceOut();
        }
        /// <summary>
        /// This will be called when the Speaker MuteStatus change
        /// </summary>
        private void Device_UpdateSpeakerMuteStatus(object sender, MuteStatusChangeEventArgs e)
        {
            Global.Log.TraceIn();

            try
            {
                // A change on the default speaker is applied to every speaker; other speakers only
                // update the global flag.
                bool changeGlobalStatus = e.DefaultDevice;
                bool changeOthers = false;
                //The default will Change and set the other devices
                if (changeGlobalStatus)
                {
                    Global.Log.Verbose(string.Format("Changing speaker mute to {0} once this {1} is the default device", e.Mute, (sender as MultimediaDevice).ID));
                    changeOthers = true;
                }
                else
                {
                    //Avoid that two devices change the global property to "True" at the same time
                    lock (_SpeakerListLock)
                    {
                        // Unmuting any one speaker clears the global mute, but mute is set
                        // globally only when every speaker is muted.
                        changeGlobalStatus = !e.Mute || _SpeakerDevices.All(x => x.Muted == e.Mute);
                    }

                    if (changeGlobalStatus)
                    {
                        Global.Log.Verbose(string.Format("This IS the last device that set the Speaker Mute to {0}. Setting Global Speaker Status", e.Mute));
                    }
                    //no need to change the devices because this event was provoked by this process
                }

                if (changeGlobalStatus)
                {
                    //Need to update all devices (the unmute device does not stay in the default status)
                    SetGlobalSpeakerMuteStatus(e.Mute, changeOthers);
                }
            }
            catch (Exception excp)
            {
                Global.LogException(excp);
            }

            Global.Log.TraceOut();
        }

        /// <summary>
        /// This will be called when the Mic MuteStatus change
        /// </summary>
        private void Device_UpdateMicMuteStatus(object sender, MuteStatusChangeEventArgs e)
        {
            Global.Log.TraceIn();

            try
            {
                MultimediaDevice senderDevice = sender as MultimediaDevice;
                //Only change when the last devices mute status change
                //Avoid that two devices change the global property to "True" at the same time
                Monitor.Enter(_MicListLock);
                // Same rule for mics: any unmute counts, a mute counts only when all mics are
                // muted. The list lock is held while raising the event, so callbacks that lock the
                // mic list block until this returns.
                if (!e.Mute || _MicDevices.All(x => x.Muted == e.Mute))
                {
                    if (_IsControlledByHidDevice)
                    {
                        Global.Log.Verbose("Ignoring event from device " + senderDevice.DeviceName + " because this event shall be handled directly from SfB");
                    }

                    Global.Log.Verbose(string.Format("This IS the last device that set the Mic Mute to {0}. Setting Global Mic Status", e.Mute));

                    //Need to update all devices (the unmute device does not stay in the default status)
                    SetGlobalMicMuteStatus(e.Mute, !_IsControlledByHidDevice);
                }
                else
                {
                    Global.Log.Verbose(string.Format("This is not the last device that set the Mic Mute to {0}. Ignoring the event", e.Mute));
                }
            }
            finally
            {
                Monitor.Exit(_MicListLock);
            }

            Global.Log.TraceOut();
        }
        #endregion
        #region IMMNotificationClient Implementation
        /// <summary>
        /// Any state other than active (disabled, unplugged, not present) is treated as a removal.
        /// </summary>
        void IMMNotificationClient.OnDeviceStateChanged(string deviceId, EDeviceState newState)
        {
            if (newState == EDeviceState.DEVICE_STATE_ACTIVE)
            {
                MMDevice mmDevice = _DeviceEnumerator.GetDevice(deviceId);
                ProcessMMDevice_Add(mmDevice);

                Global.Log.Verbose(string.Format("OnDeviceStateChanged: {0}, {1} - Device Added", deviceId, newState));
            }
            else
            {
                ProcessMMDevice_Remove(deviceId);
                Global.Log.Verbose(string.Format("OnDeviceStateChanged: {0}, {1} - Device Removed", deviceId, newState));
            }
        }

        void IMMNotificationClient.OnDeviceAdded(string pwstrDeviceId)
        {
            //no problem adding twice, there is a check inside
            Global.Log.Verbose("OnDeviceAdded: " + pwstrDeviceId);
            MMDevice mmDevice = _DeviceEnumerator.GetDevice(pwstrDeviceId);
            ProcessMMDevice_Add(mmDevice);
        }

        void IMMNotificationClient.OnDeviceRemoved(string deviceId)
        {
            //No problem removing twice, there is a check inside
            Global.Log.Verbose("OnDeviceRemoved: " + deviceId);

            ProcessMMDevice_Remove(deviceId);
        }
        void IMMNotificationClient.OnDefaultDeviceChanged(EDataFlow flow, ERole role, string defaultDeviceId)
        {
            Global.Log.Verbose("OnDefaultDeviceChanged: " + defaultDeviceId);
            // Only the multimedia render default is followed, matching the default chosen in
            // LoadDevices; capture and other roles are ignored.
            if (flow == EDataFlow.eRender && role == ERole.eMultimedia)
            {
                SetDeviceAsDefault(defaultDeviceId);
            }
        }   

        void IMMNotificationClient.OnPropertyValueChanged(string pwstrDeviceId, PropertyKey key)
        {
            Global.Log.Verbose("OnPropertyValueChanged: " + pwstrDeviceId);
        }
        #endregion

        #region IDisposable
        /// <summary>
        /// Unregisters first so no notification can touch the lists while they are cleared.
        /// Subscribers are dropped last.
        /// </summary>
        public void Dispose()
        {
            if (_DeviceEnumerator != null)
                _DeviceEnumerator.UnRegisterEndpointNotificationCallback(this);

            try
            {
                Monitor.Enter(_MicListLock);
                foreach (var device in _MicDevices?? Enumerable.Empty<MultimediaDevice>())
                {
                    device.ClearReference();
                }
                _MicDevices?.Clear();               
            }
            finally
            {
                Monitor.Exit(_MicListLock);
            }            

            try
            {
                Monitor.Enter(_SpeakerListLock);
                foreach (var device in _SpeakerDevices?? Enumerable.Empty<MultimediaDevice>())
                {
                    device.ClearReference();
                }
                _SpeakerDevices?.Clear();
            }
            finally
            {
                Monitor.Exit(_SpeakerListLock);
            }

            if (GlobalMuteSpeakerChangeEvent != null)
                GlobalMuteSpeakerChangeEvent = null;
            if (GlobalMuteMicChangeEvent != null)
                GlobalMuteMicChangeEvent = null;
            if (GlobalSpeakerVolumeChangeEvent != null)
                GlobalSpeakerVolumeChangeEvent = null;
        }
        #endregion

    }
}
