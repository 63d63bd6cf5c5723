/*
 * Public wrapper that exposes microphone and output muting and turns polled state into events. The
 * constructor saves all mute states, mutes and unmutes the microphones and the output, restores
 * the saved states and then starts a 200 ms timer. Each tick compares live state with the flags
 * CoreAudioMicMute remembers, raises mute-change events for any differences, and raises
 * DeviceAddedEvent when the notification listener has flagged a device. If construction fails,
 * vistaMicMute stays null and the guarded methods do nothing or return false.
 */
namespace WindowsMicrophoneMuteLibrary
{
    using System;

    using Timers = System.Timers;

    public class WindowsMicMute : IDisposable
    {
        private CoreAudioMicMute vistaMicMute;

        private Timers.Timer timer;

        public event EventHandler<MuteChangeEventArgs> GlobalMuteChangeEvent;

        public event EventHandler<SystemAudioMuteChangeEventArgs> GlobalAudioMuteChangeEvent;

        public event EventHandler<MuteChangeEventArgs> GlobalEncoreMuteChangeEvent;
        public event EventHandler DeviceAddedEvent;

        /// <summary>
        /// Any exception leaves vistaMicMute null without rethrowing, and the timer is not started
        /// because it comes last.
        /// </summary>
        public WindowsMicMute()
        {
            try
            {
                vistaMicMute = new CoreAudioMicMute();
                StoreMicDeviceInfo();
                StoreAudioDeviceInfo();
                // After these passes the static flags are false (the microphone flag only if
                // microphones exist), but the restore puts the devices back, so a device that was
                // muted beforehand shows up as a change on the first timer tick.
                vistaMicMute.SetMute(true);
                vistaMicMute.SetMute(false);
                vistaMicMute.SetAudioMute(true);
                vistaMicMute.SetAudioMute(false);
                RestoreMicDeviceInfo();
                RestoreAudioDeviceInfo();
                InitializeTimer();
            }
            catch
            {
                vistaMicMute = null;
            }
        }

        public void StoreMicDeviceInfo()
        {
            if (vistaMicMute != null)
            {
                vistaMicMute.StoreMicDeviceInfo();
            }
        }

        public void RestoreMicDeviceInfo()
        {
            if (vistaMicMute != null)
            {
                vistaMicMute.RestoreMicDeviceInfo();
            }
        }
        
        public void StoreAudioDeviceInfo()
        {
            if (vistaMicMute != null)
            {
                vistaMicMute.StoreAudioDeviceInfo();
            }
        }

        public void RestoreAudioDeviceInfo()
        {
            if (vistaMicMute != null)
            {
                vistaMicMute.RestoreAudioDeviceInfo();
            }
        }

        /// <summary>
        /// SetMute also sets IsMicMute, so the next tick finds no difference and does not raise
        /// GlobalMuteChangeEvent a second time.
        /// </summary>
        public void MuteMic()
        {
            if (vistaMicMute != null)
            {
                vistaMicMute.SetMute(true);
                OnGlobalMuteChangeEvent(new MuteChangeEventArgs(true));
            }
        }

        public void UnMuteMic()
        {
            if (vistaMicMute != null)
            {
                vistaMicMute.SetMute(false);
                OnGlobalMuteChangeEvent(new MuteChangeEventArgs(false));
            }
        }

        /// <summary>
        /// False when construction failed or no render device exists; otherwise the live output
        /// mute flag.
        /// </summary>
        public bool GetSytemAudioVolumeMuteStatus()
        {
            return vistaMicMute != null && vistaMicMute.CheckInitialAudioMuteStatus();
        }
        
        protected virtual void OnGlobalMuteChangeEvent(MuteChangeEventArgs e)
        {
            // Copying the delegate to a local means a handler removed on another thread between
            // the check and the call cannot cause a null reference.
            EventHandler<MuteChangeEventArgs> handler = GlobalMuteChangeEvent;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        protected virtual void OnDeviceAddedEvent()
        {
            EventHandler handler = DeviceAddedEvent;
            if (handler != null)
            {
                // Handlers receive null instead of an EventArgs instance.
                handler(this, null);
            }
        }

        protected virtual void OnGlobalAudioMuteChangeEvent(SystemAudioMuteChangeEventArgs e)
        {
            EventHandler<SystemAudioMuteChangeEventArgs> handler = GlobalAudioMuteChangeEvent;

            if (handler != null)
            {
                handler(this, e);
            }
        }
        protected virtual void OnGlobalEncoreMuteChangeEvent(MuteChangeEventArgs e)
        {
            EventHandler<MuteChangeEventArgs> handler = GlobalEncoreMuteChangeEvent;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        /// <summary>
        /// System.Timers.Timer raises Elapsed on thread-pool threads, so handlers run off the
        /// caller's thread, and ticks can overlap if one takes longer than 200 ms.
        /// </summary>
        public void InitializeTimer()
        {
            timer = new Timers.Timer(200);
            timer.Elapsed += OnTimedEvent;
            timer.Enabled = true;
        }

        /// <summary>
        /// Stops the checks that the timer runs.
        /// </summary>
        public void Dispose()
        {
            // Only the timer is released, which stops the polling; the device objects are left as
            // they are.
            if (timer != null)
            {
                timer.Dispose();
            }
        }

        /// <summary>
        /// The microphone check uses the existing list, which this handler does not re-enumerate,
        /// so a new microphone is included only after a call such as SetMute or StoreMicDeviceInfo
        /// refreshes it.
        /// </summary>
        private void OnTimedEvent(object sender, Timers.ElapsedEventArgs e)
        {
            bool isChanged, isMicMuted;
            bool isAudioMuted = false;
            isChanged = vistaMicMute.CheckGlobalMuteChanged(out isMicMuted);
            bool isAudioChanged = vistaMicMute.CheckGlobalSytemAudioMuteChanged(out isAudioMuted);
            // The flag is read before the handlers run and cleared before the added-device handlers
            // run, so a device added while they run is reported on the next tick.
            bool isDeviceAdded = MicDeviceHolder.IsDeviceAdded;

            if (isChanged)
            {
                OnGlobalMuteChangeEvent(new MuteChangeEventArgs(isMicMuted));
            }
            if (isAudioChanged)
            {
                OnGlobalAudioMuteChangeEvent(new SystemAudioMuteChangeEventArgs(isAudioMuted));
            }
            if (isDeviceAdded)
            {
                MicDeviceHolder.IsDeviceAdded = false;
                OnDeviceAddedEvent();
            }
        }

        /// <summary>
        /// Reads the aggregate microphone state without touching IsMicMute; a mixed state or no
        /// devices gives false.
        /// </summary>
        public bool CheckInitialMicMute()
        {
            bool isMuted = false;
            if (vistaMicMute != null)
            {
                isMuted = vistaMicMute.CheckMicMuteUnmuteStatus(isMuted);
            }
            return isMuted;
        }

    }


    /// <summary>
    /// Carries the mute state handed to handlers of the microphone mute events.
    /// </summary>
    public class MuteChangeEventArgs : EventArgs
    {
        private bool muteStatus;

        public MuteChangeEventArgs(bool mute)
        {
            muteStatus = mute;
        }

        public bool MuteStatus
        {
            get
            {
                return muteStatus;
            }
        }
    }

    /// <summary>
    /// Carries the output mute state handed to GlobalAudioMuteChangeEvent handlers.
    /// </summary>
    public class SystemAudioMuteChangeEventArgs : EventArgs
    {
        private bool muteStatus;

        public SystemAudioMuteChangeEventArgs(bool mute)
        {
            muteStatus = mute;
        }

        public bool AudioMuteStatus
        {
            get
            {
                return muteStatus;
            }
        }
    }
}
