/*
 * Drives the call, mute, share and volume lights on connected keyboards and through the
 * CaslCommand LED interface. Public methods set flags that describe the call state and, unless
 * told not to commit, call UpdateLEDStatus. That method sends an HID report built from the flags
 * to the non-UCC accessories and a flag bitfield to the UCC ones. It also sends XML commands when
 * a notebook is connected. LED_StateIndicator remembers the last state method called, so repeated
 * calls skip the device write.
 */
using System;
using System.IO;
using System.Xml;
using hputilsLib;
using HidLibrary;
using System.Threading.Tasks;
using System.Threading;
using QualaLio.UCCoreAudio;
using UCCNotify.UCCUtilities;
using UCCNotify.UCCCore;

namespace UCCNotify.UCCIO
{
    public class LEDHandler
    {
        /// <summary>
        /// Singleton instance
        /// </summary>
        private static LEDHandler InstanceLedHandler;

        /// <summary>
        /// These numeric values are sent as the state byte of the HID report and as LedState in the
        /// CASL XML, so changing one changes what the devices receive.
        /// </summary>
        private enum LEDState
        {
            Default = 0,
            OnCall = 1,
            OnHold = 2,
            Incoming = 3,
            JoinCall = 4,
            EndCall = 5,
            OneTouch = 6,
            Volume = 7,
            Hello = 8,
            Goodbye = 9,
            UnHold = 11,
            Undefined = 255
        };

        /// <summary>
        /// Holds the last LEDState entered through a state method, not what the device shows; each
        /// state method writes only when the state differs. The mute, share, video and meeting
        /// methods do not change it.
        /// </summary>
        private int LED_StateIndicator;

        /// <summary>
        /// CallEstablished and CallEnded are raised only around a single write in JoinCall and
        /// EndCall. They therefore select a one-time report and are false at all other times.
        /// </summary>
        private bool CallEstablished;

        private bool CallEnded;

        private bool CallHold;

        /// <summary>
        /// True from construction until the first HID write that reaches its branch, so the Hello
        /// report is sent once, as soon as no call, answer or hold flag is set.
        /// </summary>
        private bool StartHello;

        /// <summary>
        /// The level shown by volume reports. Convert.ToByte throws OverflowException outside 0 to
        /// 255, and UpdateLEDStatus catches and logs it, so no report is sent in that case.
        /// </summary>
        private int VolumeControl;

        private bool AnswerBlinkingState;

        private bool SpeakerMuteState;

        private bool MicrophoneMuteState;

        private bool VideoMuteState;

        private bool OneTouchState;

        private bool HardwareShareLEDDetected;

        /// <summary>
        /// Stays null when CaslCommand cannot be created, and WriteToCASLDevice then does nothing.
        /// </summary>
        private CaslCommand caslComand;

        /// <summary>
        /// Set by UpdateVolume. During a call it is cleared right after the volume frame is
        /// written. Outside a call it stays set, so every idle write repeats the volume report
        /// until LED_Default or EndCall clears it.
        /// </summary>
        public bool SystemVolumeControl { get; set; }

        public bool AnswerSolidState { get; set; }

        public bool IsBackupAnswerSolidState { get; set; }

        public bool NonUCCMicMuteOnOffStatus { get; set; }

        public bool ShareState { get; private set; }

        public bool HardwareCallLEDsDetected { get; set; }

        /// <summary>
        /// Singleton instance method, returns the singe class instance of LED Handler object
        /// </summary>
        public static LEDHandler Instance
        {
            // Created on first access without locking. The constructor probes the hardware, so
            // that first access does the probing work.
            get
            {
                if (InstanceLedHandler == null)
                {
                    InstanceLedHandler = new LEDHandler();
                }
                return InstanceLedHandler;
            }
        }

        private LEDHandler()
        {
            Global.Log.TraceIn();

            StartHello = true;

            DetectHardwareLEDs();

            CallEstablished = false;
            CallEnded = false;
            CallHold = false;

            // Starting at Undefined makes EndCall write nothing until some other state method has
            // run.
            LED_StateIndicator = (int) LEDState.Undefined;

            UCCFunctionKeys.FunctionKeyHandler.InitializeVolumeControlDelegate();

            Global.Log.TraceOut();
        }

        private void DetectHardwareLEDs()
        {
            Global.Log.TraceIn();

            HardwareCallLEDsDetected = false;
            HardwareShareLEDDetected = false;

            try
            {
                caslComand = new CaslCommand();

                if (caslComand != null)
                {
                    Global.Log.Verbose("CASL is installed");

                    object LEDStateOutputParams = new object();

                    // Get returns the capability XML. If CaslCommand cannot be used this throws,
                    // and the catch below leaves both hardware flags false.
                    caslComand.Get("LED.VersionAndCapabilities", out LEDStateOutputParams);

                    Global.Log.Verbose("LEDHandler.VersionAndCapabilities: {0}", LEDStateOutputParams);

                    // Each capability is read with its own reader because ReadToFollowing only
                    // moves forward, and a fresh reader finds SharePresentSupported even if it
                    // comes first. If an element is missing, ReadElementContentAsString throws and
                    // the checks after it are skipped.
                    XmlReader readerCallAnswer = XmlReader.Create(new StringReader(LEDStateOutputParams.ToString()));

                    readerCallAnswer.ReadToFollowing("CallAnswerSupported");
                    // ToLower makes the comparison ignore case, so "True" and "TRUE" also count.
                    if (readerCallAnswer.ReadElementContentAsString().ToLower().Equals("true"))
                    {
                        Global.Log.Verbose("CallAnswerSupported is true. Call hardware buttons must be available.");
                        HardwareCallLEDsDetected = true;
                    }

                    XmlReader readerSharePresent = XmlReader.Create(new StringReader(LEDStateOutputParams.ToString()));

                    readerSharePresent.ReadToFollowing("SharePresentSupported");
                    if (readerSharePresent.ReadElementContentAsString().ToLower().Equals("true"))
                    {
                        Global.Log.Verbose("SharePresentSupported is true. Share hardware button must be available.");
                        HardwareShareLEDDetected = true;
                    }
                }
                else
                {
                    Global.Log.Verbose("CASL is not installed");
                }
            }
            catch (Exception)
            {
                Global.Log.Verbose("Exception: CASL is not installed OR could not retrieve LED status through CASL");
            }

            Global.Log.TraceOut();
        }

        /// <summary>
        /// Shows the level; the indicator is then Volume, so only the same level again skips its
        /// write and a following LED_Default call writes the idle lights.
        /// </summary>
        public void UpdateVolume(int volume)
        {
            Global.Log.TraceIn("LED_State:" + LED_StateIndicator.ToString());
            // Example: with the indicator at Volume and VolumeControl at 40, UpdateVolume(40)
            // writes nothing, while UpdateVolume(45) writes a new volume report.
            if (LED_StateIndicator != (int) LEDState.Volume || VolumeControl != volume)
            {
                SystemVolumeControl = true;
                VolumeControl = volume;
				LEDHandler.Instance.UpdateLEDStatus();
            }
            LED_StateIndicator = (int) LEDState.Volume;
        }

        public void ResetStates()
        {
            Global.Log.TraceIn();

            IsBackupAnswerSolidState = false;
            AnswerBlinkingState = false;
            SpeakerMuteState = false;
            MicrophoneMuteState = false;
            VideoMuteState = false;
            ShareState = false;
            OneTouchState = false;

            CallHold = false;
            CallEstablished = false;
            CallEnded = false;

            LED_StateIndicator = (int)LEDState.Undefined;

            Global.Log.TraceOut();
        }

        /// <summary>
        /// Returns the lights to idle; true reads the microphone mute from the system audio, false
        /// forces it off, null keeps it. With updateDevice false only the flags change.
        /// </summary>
        public void LED_Default(bool? updateMicrophoneStatus = null, bool updateDevice = true)
        {
            Global.Log.TraceIn("LED_State:" + LED_StateIndicator.ToString());

            // Skipped when the state is already Default, so repeated calls do not rewrite. The
            // one-touch, speaker, video, share and AnswerSolidState flags are kept as they are.
            if (LED_StateIndicator != (int)LEDState.Default)
            {
                IsBackupAnswerSolidState = false;
                AnswerBlinkingState = false;

                CallHold = false;

                if (updateMicrophoneStatus == true)
                {
                    MicrophoneMuteState = CoreAudioHandler.Instance.GetMicMuteGlobalStatus();
                }
                else if (updateMicrophoneStatus == false)
                {
                    MicrophoneMuteState = false;
                }

                CallEstablished = false;

                CallEnded = false;

                SystemVolumeControl = false;

                if (updateDevice)
                    LEDHandler.Instance.UpdateLEDStatus();
            }
            LED_StateIndicator = (int)LEDState.Default;
            Global.Log.TraceOut();
        }

        public void OnCall()
        {
            Global.Log.TraceIn("LED_State:" + LED_StateIndicator.ToString());
            if (LED_StateIndicator != (int)LEDState.OnCall)
            {
                // The solid branch is checked before blinking and hold in WriteToHIDDevice, so
                // setting solid alone switches the report to OnCall.
                AnswerSolidState = true;
                AnswerBlinkingState = false;
                LEDHandler.Instance.UpdateLEDStatus();
            }
            LED_StateIndicator = (int)LEDState.OnCall;
            Global.Log.TraceOut();
        }

        public void AcceptHold()
        {
            Global.Log.TraceIn("LED_State:" + LED_StateIndicator.ToString());
            if (LED_StateIndicator != (int)LEDState.OnHold)
            {
                // Solid must be cleared because the hold branch comes after the solid branch in
                // WriteToHIDDevice.
                AnswerSolidState = false;
                CallHold = true;
                AnswerBlinkingState = false;
                LEDHandler.Instance.UpdateLEDStatus();
            }
            LED_StateIndicator = (int)LEDState.OnHold;
            Global.Log.TraceOut();
        }

        public void AcceptBlinking()
        {
            Global.Log.TraceIn("LED_State:" + LED_StateIndicator.ToString());
            if (LED_StateIndicator != (int)LEDState.Incoming)
            {
                // Blinking comes after solid in WriteToHIDDevice, so solid is cleared to let the
                // Incoming report through. Blinking also wins over hold there.
                AnswerBlinkingState = true;
                AnswerSolidState = false;
                LEDHandler.Instance.UpdateLEDStatus();
            }
            LED_StateIndicator = (int)LEDState.Incoming;
            Global.Log.TraceOut();
        }

        public void JoinCall()
        {
            Global.Log.TraceIn("LED_State:" + LED_StateIndicator.ToString());
            if (LED_StateIndicator != (int)LEDState.JoinCall)
            {
                // CallEstablished lasts only for this write, which sends JoinCall. Afterwards
                // AnswerSolidState makes later writes send OnCall.
                CallEstablished = true;
                AnswerBlinkingState = false;
                AnswerSolidState = true;
                LEDHandler.Instance.UpdateLEDStatus();
                CallEstablished = false;
            }
            LED_StateIndicator = (int)LEDState.JoinCall;
            Global.Log.TraceOut();
        }

        public void EndCall()
        {
            Global.Log.TraceIn("LED_State:" + LED_StateIndicator.ToString());
            // Skipped while the indicator is Undefined, after construction or ResetStates, so no
            // end-call report goes out before any state was entered. The indicator still becomes
            // EndCall.
            if (LED_StateIndicator != (int)LEDState.EndCall && LED_StateIndicator != (int)LEDState.Undefined)
            {
                CallEnded = true;
                AnswerSolidState = false;
                AnswerBlinkingState = false;
                SystemVolumeControl = false;
                LEDHandler.Instance.UpdateLEDStatus();
                CallEnded = false;
                // Hold is cleared only after the write; this has no effect on that report, because
                // the CallEnded branch is checked first.
                CallHold = false;
            }
            LED_StateIndicator = (int)LEDState.EndCall;
            Global.Log.TraceOut();
        }

        public void UnHoldCall()
        {
            Global.Log.TraceIn("LED_State:" + LED_StateIndicator.ToString());
            if (LED_StateIndicator != (int)LEDState.UnHold)
            {
                // Clearing hold and setting solid makes the next report OnCall.
                CallHold = false;
                AnswerSolidState = true;
                LEDHandler.Instance.UpdateLEDStatus();
            }
            LED_StateIndicator = (int)LEDState.UnHold;
            Global.Log.TraceOut();
        }

        public void MuteMicrophone()
        {
            Global.Log.TraceIn("Mute MIC LED_State:" + LED_StateIndicator.ToString());

            // Muting writes at once. The unmute methods take commit so a caller can change several
            // flags and then write once.
            MicrophoneMuteState = true;
            LEDHandler.Instance.UpdateLEDStatus();

            Global.Log.TraceOut();
        }

        public void UnMuteMicrophone(bool commit)
        {
            Global.Log.TraceIn("UnMute MIC, LED_State:" + LED_StateIndicator.ToString());
            MicrophoneMuteState = false;

            if (commit == true)
            {
                LEDHandler.Instance.UpdateLEDStatus();
            }
            Global.Log.TraceOut();
        } 

        /// <summary>
        /// Obsolete with error set to true turns any call into a compile error.
        /// NonUCCMicMuteOnOffStatus is not read by either report builder.
        /// </summary>
        [Obsolete("This method is deprected. The variable NonUCCMicMuteOnOffStatus is now being replaced by MicrophoneMuteState", true)]        
        public void MuteNonUCCMicrophone()
        {
            Global.Log.TraceIn();

            NonUCCMicMuteOnOffStatus = true;
           
            LEDHandler.Instance.UpdateLEDStatus();

            Global.Log.TraceOut();
        }

        [Obsolete("This method is deprected. The variable NonUCCMicMuteOnOffStatus is now being replaced by MicrophoneMuteState", true)]
        public void UnMuteNonUCCMicrophone()
        {
            Global.Log.TraceIn();
            
            NonUCCMicMuteOnOffStatus = false;
            
            LEDHandler.Instance.UpdateLEDStatus();

            Global.Log.TraceOut();
        }

        public void ShareScreenOff(bool commit = true)
        {
            Global.Log.TraceIn();
            ShareState = false;
            // The sharing flags in UCCClientManager and CallDetails are updated even when commit
            // is false.
            UCCClientManager.Instance.IsScreenSharing = false;
            CallDetails.IsSharingDisconnected = true;

            if (commit == true)
            {
                LEDHandler.Instance.UpdateLEDStatus();
            }
            Global.Log.TraceOut();
        }

        public void ShareScreenOn()
        {
            Global.Log.TraceIn();

            ShareState = true;
            UCCClientManager.Instance.IsScreenSharing = true;
            CallDetails.IsSharingDisconnected = false;

            LEDHandler.Instance.UpdateLEDStatus();
            Global.Log.TraceOut();
        }

        public void MuteVideo()
        {
            Global.Log.TraceIn();
            VideoMuteState = true;
            LEDHandler.Instance.UpdateLEDStatus();
            Global.Log.TraceOut();
        }

        public void MuteSystemAudio()
        {
            Global.Log.TraceIn();

            SpeakerMuteState = true;
            LEDHandler.Instance.UpdateLEDStatus();

            Global.Log.TraceOut();
        }

        public void UnMuteSystemAudio(bool commit)
        {
            Global.Log.TraceIn();
            SpeakerMuteState = false;
            if (commit == true)
            {
                LEDHandler.Instance.UpdateLEDStatus();
            }
            Global.Log.TraceOut();
        }

        public void UnmuteVideo(bool commit = true)
        {
            Global.Log.TraceIn();
            VideoMuteState = false;
            if (commit == true)
            {
                LEDHandler.Instance.UpdateLEDStatus();
            }
            Global.Log.TraceOut();
        }

        public void MeetingAvailable()
        {
            Global.Log.TraceIn();
            // One-touch has the lowest priority before Default: it shows only when no call, hello
            // or volume branch applies.
            OneTouchState = true;
            LEDHandler.Instance.UpdateLEDStatus();
            Global.Log.TraceOut();
        }

        public void MeetingUnavailable()
        {
            Global.Log.TraceIn();
            OneTouchState = false;
            LEDHandler.Instance.UpdateLEDStatus();
            Global.Log.TraceOut();
        }

        /// <summary>
        /// Public entry point that refreshes the lights from the current flags without changing any
        /// of them.
        /// </summary>
        public void UpdateLEDStatusOnEvent()
        {
            Global.Log.TraceIn();
            LEDHandler.Instance.UpdateLEDStatus();
            Global.Log.TraceOut();
        }

        private void UpdateLEDStatus()
        {
            Global.Log.TraceIn();
            // When the Lync client is not running and a DALRENIX plugin is registered, no device
            // is written at all.
            if (UCCClientManager.Instance.IsLyncRunning == false && UCCClientManager.Instance.IsDALRENIXPluginRegistered)
            {
                Global.Log.Verbose("A DALRENIX plugin is registered while SfB is not running, avoid updating LEDs.");
                Global.Log.TraceOut();
                return;
            }


            try
            {
                // Both outputs may run in one update. An exception from either is logged and ends
                // the rest of this update.
                if (AccessoryHandler.ActiveAccessories.Count > 0)
                {
                    this.WriteToHIDDevice();
                }

                if (UCCClientManager.Instance.IsElnoTroNotebookConnected == true)
                {
                    this.WriteToCASLDevice();
                }
            }
            catch (Exception exception)
            {
                Global.LogException(exception);
            }
            Global.Log.TraceOut();
        }

        private void WriteToHIDDevice()
        {
            Global.Log.TraceIn();

            // Layout used below: byte 2 is the LEDState, byte 3 is 0x03 with the microphone muted
            // and 0x02 otherwise, and byte 4 is the volume. All other bytes keep their initial
            // values.
            byte[] OutData = new byte[] { 0xFE, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

            // Branches are tried in this order: established, ended, solid, blinking, hold, hello,
            // volume, one-touch, default. Only the first true one shapes the report.
            if (CallEstablished == true)
            {
                Global.Log.TraceOut("Call Established");
                OutData[2] = (int)LEDState.JoinCall;
                OutData[3] = MicrophoneMuteState ? (byte)0x03 : (byte)0x02;
            }

            else if (CallEnded == true)
            {
                Global.Log.TraceOut("Call Ended");
                OutData[2] = (int)LEDState.EndCall;
                OutData[3] = MicrophoneMuteState ? (byte)0x03 : (byte)0x02;
                CallEnded = false;
            }

            else if (AnswerSolidState == true)
            {
                Global.Log.TraceOut("AnswerSolidState");

                if (MicrophoneMuteState == true && SystemVolumeControl == true)
                {
                    // A pending volume change during a call writes the volume frame at once. The
                    // attached child sleeps one second and then rewrites the same array as OnCall.
                    // Wait also waits for attached children, so this call blocks about a second
                    // before the final write below sends the OnCall frame. Example: volume 30 with
                    // the microphone muted gives FE 00 07 03 1E, then about a second later FE 00
                    // 01 03 1E.
                    Task.Factory.StartNew(() =>
                    {
                        OutData[2] = (int)LEDState.Volume;
                        OutData[3] = MicrophoneMuteState ? (byte)0x03 : (byte)0x02;
                        OutData[4] = Convert.ToByte(VolumeControl);
                        WriteDataOutput(OutData);
                        Task.Factory.StartNew(() =>
                        {
                            Thread.Sleep(1000);
                            OutData[2] = (int)LEDState.OnCall;
                            OutData[3] = MicrophoneMuteState ? (byte)0x03 : (byte)0x02;
                            OutData[4] = Convert.ToByte(VolumeControl);

                        }, TaskCreationOptions.AttachedToParent);

                    }).Wait();

                }
                else if (MicrophoneMuteState == false && SystemVolumeControl == true)
                {
                    Task.Factory.StartNew(() =>
                    {
                        OutData[2] = (int)LEDState.Volume;
                        OutData[3] = MicrophoneMuteState ? (byte)0x03 : (byte)0x02;
                        OutData[4] = Convert.ToByte(VolumeControl);
                        WriteDataOutput(OutData);
                        Task.Factory.StartNew(() =>
                       {
                           Thread.Sleep(1000);
                           OutData[2] = (int)LEDState.OnCall;
                           OutData[3] = MicrophoneMuteState ? (byte)0x03 : (byte)0x02;
                           OutData[4] = Convert.ToByte(VolumeControl);

                       }, TaskCreationOptions.AttachedToParent);

                    }).Wait();
                }
                else
                {
                    OutData[2] = (int)LEDState.OnCall;
                    OutData[3] = MicrophoneMuteState ? (byte)0x03 : (byte)0x02;
                    OutData[4] = Convert.ToByte(VolumeControl);
                }

                // Cleared so the volume frame appears only once; the next call-state write sends
                // OnCall directly.
                SystemVolumeControl = false;
            }

            else if (AnswerBlinkingState == true)
            {
                Global.Log.TraceOut("AnswerBlinkingState");
                OutData[2] = (int)LEDState.Incoming;

            }

            else if (CallHold == true)
            {
                Global.Log.TraceOut("CallHold");

                if (AnswerSolidState == false)
                {
                    // Setting solid here means the following write takes the solid branch and
                    // reports OnCall, unless another state method clears solid first.
                    AnswerSolidState = true;
                }

                if (MicrophoneMuteState == true && SystemVolumeControl == true)
                {
                    // Same timed sequence as in the solid branch, but ending with the OnHold
                    // frame.
                    Task.Factory.StartNew(() =>
                    {
                        OutData[2] = (int)LEDState.Volume;
                        OutData[3] = MicrophoneMuteState ? (byte)0x03 : (byte)0x02;
                        OutData[4] = Convert.ToByte(VolumeControl);
                        WriteDataOutput(OutData);
                        Task.Factory.StartNew(() =>
                       {
                           Thread.Sleep(1000);
                           OutData[2] = (int)LEDState.OnHold;
                           OutData[3] = MicrophoneMuteState ? (byte)0x03 : (byte)0x02;
                           OutData[4] = Convert.ToByte(VolumeControl);

                       }, TaskCreationOptions.AttachedToParent);

                    }).Wait();
                }
                else if (MicrophoneMuteState == false && SystemVolumeControl == true)
                {
                    Task.Factory.StartNew(() =>
                    {
                        OutData[2] = (int)LEDState.Volume;
                        OutData[3] = MicrophoneMuteState ? (byte)0x03 : (byte)0x02;
                        OutData[4] = Convert.ToByte(VolumeControl);
                        WriteDataOutput(OutData);
                        Task.Factory.StartNew(() =>
                        {
                            Thread.Sleep(1000);
                            OutData[2] = (int)LEDState.OnHold;
                            OutData[3] = MicrophoneMuteState ? (byte)0x03 : (byte)0x02;
                            OutData[4] = Convert.ToByte(VolumeControl);

                        }, TaskCreationOptions.AttachedToParent);

                    }).Wait();
                }
                else
                {
                    // Byte 4 stays 0 here, unlike the OnCall frame, which carries the volume.
                    OutData[2] = (int)LEDState.OnHold;
                    OutData[3] = MicrophoneMuteState ? (byte)0x03 : (byte)0x02;
                }
                SystemVolumeControl = false;
            }

            else if (StartHello == true)
            {
                Global.Log.TraceOut("StartHello");
                OutData[2] = (int)LEDState.Hello;
                // Clearing this flag means Hello is never chosen again for the life of the
                // singleton.
                StartHello = false;
            }

            else if (SystemVolumeControl == true)
            {
                Global.Log.TraceOut("System Volume Control");
                OutData[2] = (int)LEDState.Volume;
                // Outside a call the mute byte is 0 rather than 0x02 or 0x03.
                OutData[3] = 0x00;
                OutData[4] = Convert.ToByte(VolumeControl);
            }

            else if (OneTouchState == true)
            {
                Global.Log.TraceOut("One-Touch");
                OutData[2] = (int)LEDState.OneTouch;
            }

            else
            {
                Global.Log.TraceOut("Default");
                OutData[2] = (int)LEDState.Default;
            }
           
            // The report goes to the non-UCC accessories. The second write sends a two-byte
            // buffer, 0x02 followed by the flag bitfield, to UCC keyboards only.
            WriteDataOutput(OutData);
            WriteDataOutput(new byte[] {0x02, this.GenerateOutputData()}, true);
            
            Global.Log.Verbose(string.Format("Value for Mute Mic: {0}, Value for Speaker Mic: {1}", this.MicrophoneMuteState, this.SpeakerMuteState));

            Global.Log.TraceOut();
        }

        private static void WriteDataOutput (byte[] OutData, bool IsWriteToUCCDevice = false)
        {
            foreach (var accessory in AccessoryHandler.ActiveAccessories)
            {
                // Matching IsUCCKeyboard against the flag means each accessory receives one of the
                // two buffers per update.
                if (accessory.IsUCCKeyboard == IsWriteToUCCDevice)
                {
                    accessory.Hiddevice.Write(OutData);
                }
            }
        }

        private void WriteToCASLDevice()
        {
            Global.Log.TraceIn();
            try
            {
                if (caslComand != null)
                {
                    int LEDstate = 0;
                    // A new CaslCommand carries the writes; caslComand only records that detection
                    // managed to create one.
                    CaslCommand LedStatePutCommand = new CaslCommand();

                    // CASL mapping: blinking gives Incoming, solid or hold gives OnCall, and
                    // anything else gives Default. Volume, hello and one-touch have no CASL form.
                    if (AnswerBlinkingState == true)
                    {
                        LEDstate = ((int)LEDState.Incoming);
                    }
                    else if (AnswerSolidState == true)
                    {
                        LEDstate = ((int)LEDState.OnCall);
                    }
                    else if (AnswerSolidState == false && CallHold == true)
                    {
                        LEDstate = ((int)LEDState.OnCall);
                    }
                    else
                    {
                        LEDstate = ((int)LEDState.Default);
                    }

                    string inputParams = "<?xml version=\"1.0\" encoding=\"utf-8\"?><SetLedStateInput xmlns=\"schemas-hp-com.casl\"><Input><Data><CallAnswerState>true</CallAnswerState><CallEndDeclineState>true</CallEndDeclineState><LedState>" + LEDstate + "</LedState><FrequencyUnit>10</FrequencyUnit></Data></Input></SetLedStateInput>";

                    LedStatePutCommand.Set("LED.State", inputParams);

                    // The share light gets its own command, but not while a call is incoming; in
                    // that case it keeps its previous setting. LEDstate is reused, becoming OnCall
                    // when sharing is on and Default when it is off.
                    if (HardwareShareLEDDetected == true && LEDstate != ((int)LEDState.Incoming))
                    {
                        LEDstate = (ShareState == true) ? ((int)LEDState.OnCall) : ((int)LEDState.Default);

                        string shareInputParams = "<?xml version=\"1.0\" encoding=\"utf-8\"?><SetLedStateInput xmlns=\"schemas-hp-com.casl\"><Input><Data><SharePresentState>true</SharePresentState><LedState>" + LEDstate + "</LedState></Data></Input></SetLedStateInput>";

                        LedStatePutCommand.Set("LED.State", shareInputParams);
                    }
                }
            }
            catch (Exception ex)
            {
                Global.LogException(ex);
            }

            Global.Log.TraceOut();
        }

        private byte GenerateOutputData()
        {

            // Builds a seven-digit binary string, most significant digit first, and parses it in
            // base 2; the microphone flag fills both bit 6 and bit 2. Example: microphone muted
            // and solid on, everything else off, gives 1010100, which is 84 (0x54). All flags set
            // give 127, so the result always fits in a byte.
            return Convert.ToByte(string.Format ("{0}{1}{2}{3}{4}{5}{6}", Convert.ToInt32(this.MicrophoneMuteState),
                                            Convert.ToInt32(this.AnswerBlinkingState),
                                            Convert.ToInt32(this.AnswerSolidState),
                                            Convert.ToInt32(this.SpeakerMuteState),
                                            Convert.ToInt32(this.MicrophoneMuteState),
                                            Convert.ToInt32(this.VideoMuteState),
                                            Convert.ToInt32(this.ShareState)), 2);
        }
    }
}
