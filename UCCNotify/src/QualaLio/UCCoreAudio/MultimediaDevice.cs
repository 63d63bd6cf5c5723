using System;
using CoreAudioApi;
using UCCNotify;

namespace QualaLio.UCCoreAudio
{
    /// <summary>
    /// Sent with UpdateMuteStatus; DefaultDevice is true when the sender is the default speaker.
    /// </summary>
    public class MuteStatusChangeEventArgs : EventArgs
    {
        public bool Mute { get; set; }
        public bool DefaultDevice { get; set; }
    }

    /// <summary>
    /// One audio endpoint. Reports its mute changes, and its volume changes while it is the
    /// default speaker.
    /// </summary>
    public class MultimediaDevice
    {
        private MMDevice _Device;
        private bool _LastMuted;
        private float _LastVolume;
        private bool _IsDefault = false;
        private bool? _PreviousMuted = null;

        public event EventHandler<MuteStatusChangeEventArgs> UpdateMuteStatus;
        public event EventHandler<float> UpdateMasterVolume;

        public string ID { get; private set; }
        public string DeviceName { get; private set; }

        /// <summary>
        /// Read from the endpoint each time.
        /// </summary>
        public bool Muted
        {
            get { return _Device.AudioEndpointVolume.Mute; }
        }

        public MultimediaDevice(MMDevice device)
        {
            _Device = device;
            ID = device.ID;
            DeviceName = device.FriendlyName;
        }

        /// <summary>
        /// Subscribes to the endpoint, then reports its present mute state once.
        /// </summary>
        public void InitDevice()
        {
            Global.Log.TraceIn();
            AudioEndpointVolume volume = _Device.AudioEndpointVolume;
            volume.OnVolumeNotification += AudioEndpointVolume_OnVolumeNotification;
            _LastMuted = volume.Mute;
            _LastVolume = volume.MasterVolumeLevelScalar;
            UpdateMuteStatus?.Invoke(this, new MuteStatusChangeEventArgs() { Mute = _LastMuted, DefaultDevice = _IsDefault });
            Global.Log.TraceOut();
        }

        /// <summary>
        /// Without force a device already muted is left alone. Returns whether the state changed.
        /// </summary>
        public bool MuteDevice(bool force)
        {
            return SetMute(true, force);
        }

        public bool UnMuteDevice(bool force)
        {
            return SetMute(false, force);
        }

        private bool SetMute(bool mute, bool force)
        {
            Global.Log.TraceIn(DeviceName + " mute: " + mute);
            bool changed = Muted != mute;
            if (changed || force)
            {
                _Device.AudioEndpointVolume.Mute = mute;
            }
            Global.Log.TraceOut();
            return changed;
        }

        /// <summary>
        /// Takes the default speaker's role; the old default's volume is compared with this one's,
        /// so a difference is reported.
        /// </summary>
        public void SetDeviceAsDefault(float volume)
        {
            _IsDefault = true;
            _LastVolume = _Device.AudioEndpointVolume.MasterVolumeLevelScalar;
            if (_LastVolume != volume)
            {
                UpdateMasterVolume?.Invoke(this, _LastVolume);
            }
        }

        /// <summary>
        /// Stops reporting volume and returns the present volume.
        /// </summary>
        public float RemoveDeviceAsDefault()
        {
            _IsDefault = false;
            return _Device.AudioEndpointVolume.MasterVolumeLevelScalar;
        }

        public void StorePreviousStatus()
        {
            _PreviousMuted = Muted;
        }

        public void RestorePreviousStatus()
        {
            if (_PreviousMuted.HasValue)
            {
                _Device.AudioEndpointVolume.Mute = _PreviousMuted.Value;
            }
        }

        /// <summary>
        /// Releases the endpoint and every subscription.
        /// </summary>
        public void ClearReference()
        {
            _Device.AudioEndpointVolume.OnVolumeNotification -= AudioEndpointVolume_OnVolumeNotification;
            _Device.ClearReference();
            UpdateMuteStatus = null;
            UpdateMasterVolume = null;
        }

        private void AudioEndpointVolume_OnVolumeNotification(AudioVolumeNotificationData data)
        {
            try
            {
                if (data.Muted != _LastMuted)
                {
                    _LastMuted = data.Muted;
                    UpdateMuteStatus?.Invoke(this, new MuteStatusChangeEventArgs() { Mute = data.Muted, DefaultDevice = _IsDefault });
                }
                if (data.MasterVolume != _LastVolume)
                {
                    _LastVolume = data.MasterVolume;
                    if (_IsDefault)
                    {
                        UpdateMasterVolume?.Invoke(this, data.MasterVolume);
                    }
                }
            }
            catch (Exception ex)
            {
                Global.LogException(ex);
            }
        }
    }
}
