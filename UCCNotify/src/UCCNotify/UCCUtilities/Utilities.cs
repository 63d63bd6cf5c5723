using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Windows.Media;
using Microsoft.Win32;
using UCCNotify.UCCClients;
using QualaLio.UCCConstants;
using UCCNotify.UCCCore;
using UCCNotify.UCCFunctionKeys;
using UCCNotify.UCCWindowHooks;
using UCCNotify.UCCIO;
using System.Diagnostics;
using QualaLio.UCCoreAudio;
using System.Drawing.Imaging;
using System.Windows.Media.Imaging;
using System.Drawing;

namespace UCCNotify.UCCUtilities
{
    /// <summary>
    /// Static helpers shared by the notifier for client detection, LED state, registry settings,
    /// hub plugin detection and icon lookup.
    /// </summary>
    public class Utilities
    {
        /// <summary>
        /// Exact window titles passed to FindWindow, which matches whole titles only, so spacing
        /// and casing here must stay as they are.
        /// </summary>
        private static string Lync = "Lync";
        private static string LyncBasic = "Lync Basic";
        private static string SFB = "Skype For Business ";
        private static string SFB2016 = "Skype for Business";
        private static string MicrosoftSFB = "Microsoft Lync  (Lync)";
        private static string BasicSfB2016 = "Skype for Business Basic";

        /// <summary>
        /// Policy key under HKLM that holds the accessory flags below; writing to it needs rights
        /// to create keys under HKLM.
        /// </summary>
        public static string POLICY_REGKEY = "SOFTWARE\\Policies\\HP\\HP Collaboration Keyboard";
        public static string SHARE_CONFIRMATION_SAVED_REGNAME = "ShareConfirmationSaved";
        /// <summary>
        /// Stored as a DWORD where 1 means true; any other number reads as false.
        /// </summary>
        public static string RIGEL_SERVICE_REGNAME = "RigelService";

        /// <summary>
        /// Accessor and Setter for whether Rigel Driver Service Value is true or false in registry
        /// </summary>
        public static bool RigelServiceInfo
        {
            // Any failure (key absent, value absent, value not an int, or an exception) yields
            // false, so callers cannot tell "unset" from "false".
            get
            {
                try
                {
                    using RegistryKey policyKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(POLICY_REGKEY);
                    if (policyKey == null)
                    {
                        Global.Log.Verbose("Could not open registry key.  Returning false");
                        return false;
                    }

                    object valueObject = policyKey.GetValue(RIGEL_SERVICE_REGNAME);
                    // A value stored as a string or QWORD fails this type check and is treated as
                    // unset, not parsed.
                    if (valueObject == null || valueObject.GetType() != typeof(int))
                    {
                        Global.Log.Verbose("Could not read registry value. Returning false.");
                        return false;
                    }

                    return (int)valueObject == 1;
                }
                catch (Exception e)
                {
                    Global.LogException(e);
                    return false;
                }
            }

            // CreateSubKey makes the policy key if it does not exist, in the 32-bit view that the
            // getter reads; errors are logged and the value is silently not saved.
            set
            {
                try
                {
                    using RegistryKey policyKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).CreateSubKey(POLICY_REGKEY);
                    if (policyKey == null)
                    {
                        Global.Log.Verbose("Could not open registry key. Will not be able to save.");
                        return;
                    }

                    policyKey.SetValue(RIGEL_SERVICE_REGNAME, value ? 1 : 0);
                }
                catch (Exception e)
                {
                    Global.LogException(e);
                }
            }
        }

        /// <summary>
        /// Accessor and Setter for whether Share Confirmation Message Box registry saved value is true or false
        /// </summary>
        public static bool ShareConfirmationSaved
        {
            // Same rules as RigelServiceInfo: only an int value of 1 reads as true, and everything
            // else, including errors, reads as false.
            get
            {
                try
                {
                    using RegistryKey policyKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(POLICY_REGKEY);
                    if (policyKey == null)
                    {
                        Global.Log.Verbose("Could not open registry key.  Returning false");
                        return false;
                    }

                    object valueObject = policyKey.GetValue(SHARE_CONFIRMATION_SAVED_REGNAME);
                    if (valueObject == null || valueObject.GetType() != typeof(int))
                    {
                        Global.Log.Verbose("Could not read registry value. Returning false.");
                        return false;
                    }

                    return (int)valueObject == 1;
                }
                catch (Exception e)
                {
                    Global.LogException(e);
                    return false;
                }
            }

            // Creates the key when absent; on failure the flag stays as it was and only a log
            // entry records it.
            set
            {
                try
                {
                    using RegistryKey policyKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).CreateSubKey(POLICY_REGKEY);
                    if (policyKey == null)
                    {
                        Global.Log.Verbose("Could not open registry key. Will not be able to save.");
                        return;
                    }

                    policyKey.SetValue(SHARE_CONFIRMATION_SAVED_REGNAME, value ? 1 : 0);
                }
                catch (Exception e)
                {
                    Global.LogException(e);
                }
            }
        }

        /// <summary>
        /// Brings Lync window to Focus
        /// </summary>
        /// <param name="applicationTitle"></param>
        /// <returns></returns>
        public static bool BringLyncContacts(string applicationTitle)
        {
            try
            {
                // Expects a title of the form "first|last|display". Fewer than three parts throws
                // and is reported as false through the catch.
                string[] contacts = applicationTitle.Split(new char[] { '|' });
                string firstname = contacts[0];
                string lastname = contacts[1];
                string display = contacts[2];

                // Looks up the client's main window by class name. A zero handle is passed on as
                // it is, and true is still returned.
                IntPtr hWnd = WindowHooks.FindWindow("CommunicatorMainWindowClass", null);
                FunctionKeyHandler.BringApplicationToFocus(hWnd, ExternalApplications.LYNC);
                return true;
            }
            catch (Exception e)
            {
                Global.LogException(e);
                return false;
            }
        }

        /// <summary>
        /// If the Encore Keyboard is connected or not, if or if not it would return true or false
        /// </summary>
        /// <returns></returns>
        public static bool IsEncoreKeyboardConnected()
        {
            Global.Log.TraceIn();

            // Connection is inferred from whether the call LEDs were detected, and is cached on
            // the client manager as a side effect.
            UCCClientManager.Instance.IsElnoTroNotebookConnected = LEDHandler.Instance.HardwareCallLEDsDetected;

            Global.Log.TraceOut("Returning: {0}", UCCClientManager.Instance.IsElnoTroNotebookConnected);

            return UCCClientManager.Instance.IsElnoTroNotebookConnected;
        }

        /// <summary>
        /// Checking if the Lync exists in the window process to know if Lync is running or not
        /// </summary>
        public static void UpdateLyncRunningState()
        {
            // Running state is taken from the presence of the main window class, so a client with
            // no main window counts as not running.
            IntPtr lyncScreenPointerHandle = WindowHooks.FindWindow("CommunicatorMainWindowClass", null);
            UCCClientManager.Instance.IsLyncRunning = (lyncScreenPointerHandle != IntPtr.Zero);
        }

        //Checks whether a process with the provided name is running
        private static bool IsProcessRunning(string sProcessName)
        {
            // Name without the ".exe" extension, as GetProcessesByName expects.
            if (System.Diagnostics.Process.GetProcessesByName(sProcessName).Length == 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Checking for the Rigel Drivers
        /// </summary>
        public static void CheckForRigelDrivers()
        {
            // Stops the telephony service process, then removes the driver package of one matching
            // device once. The stored Rigel flag stops this from running again on later calls.
            Global.Log.TraceIn();

            try
            {
                object registryInfo = RigelServiceInfo;
                Process[] processes = Process.GetProcesses();
                string processName = "HPSliceTelephonyService";
                bool iSProcessIsRunning = IsProcessRunning(processName);
                int i = 0;
                // Only the first process with the matching name is killed; further instances keep
                // running.
                while (i < processes.Length)
                {
                    if (processes[i].ProcessName == processName)
                    {
                        processes[i].Kill();
                        break;

                    }
                    i++;
                }

                string Computer = "localhost";
                // Queries the local WMI CIMV2 namespace for every signed PnP driver; this can be
                // slow on machines with many devices.
                ManagementScope scope = new ManagementScope(string.Format("\\\\{0}\\root\\CIMV2", Computer), null);
                scope.Connect();
                ObjectQuery objectQuery = new ObjectQuery("SELECT * FROM Win32_PnPSignedDriver");
                using ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, objectQuery);
                using ManagementObjectCollection drivers = searcher.Get();
                foreach (ManagementObject item in drivers)
                {
                    // Each driver entry is released at the end of its pass.
                    using ManagementObject driver = item;
                    object oDeviceID = item["DeviceID"];
                    object oInfName = item["InfName"];
                    // Convert.ToString turns a null WMI property into an empty string, so Contains
                    // below does not throw.
                    string DeviceId = Convert.ToString(oDeviceID);
                    string InfName = Convert.ToString(oInfName);
                    // The registry flag is re-read for every driver entry, so once it is set
                    // below, the remaining entries are skipped.
                    if (!RigelServiceInfo)
                    {

                        // Matches two specific hardware instance paths; a device on another port
                        // or instance path gets a different ID and is not matched.
                        if (DeviceId.Contains("HID\\VID_03F0&PID_0D66&COL01\\7&10F92029&16&0000") || DeviceId.Contains("USB\\VID_03F0&PID_0D66\\6&3412CC80&0&1"))
                        {
                            // The flag is set before pnputil runs, so a failed uninstall is not
                            // retried on later calls.
                            RigelServiceInfo = true;

                            // pnputil is taken from the system directory, not from PATH.
                            string path = Path.Combine(Environment.SystemDirectory, "pnputil.exe");

                            // With UseShellExecute false, the "runas" verb does not raise
                            // elevation, so pnputil runs with the current process's rights.
                            using Process process = new Process()
                            {
                                StartInfo = new ProcessStartInfo()
                                {
                                    FileName = path,
                                    UseShellExecute = false,
                                    Verb = "runas",
                                    CreateNoWindow = true,
                                    WindowStyle = ProcessWindowStyle.Hidden,
                                    Arguments = "/delete-driver \"" + InfName.Replace("\"", string.Empty) + "\" /uninstall /force "
                                }
                            };
                            // Fire and forget: the exit code and output are never read; disposing
                            // the object only releases its handle.
                            process.Start();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Global.LogException(e);
            }
            Global.Log.TraceOut();
        }

        /// <summary>
        /// Checking for an Intel Unite hub with a compatible plugin and storing the result
        /// </summary>
        public static void CheckForUnite()
        {
            Global.Log.TraceIn();
            // The 4x check runs only when no 3x plugin is found, because || short-circuits.
            UCCClientManager.Instance.IsUniteHub = IsIntelUnite3x() || IsIntelUnite4x();
            Global.Log.TraceOut();
        }

        //Checking if the Intel Unite 3x hub plugin is installed, if yes, it would return true
        private static bool IsIntelUnite3x()
        {
            // The trace-in here has no matching trace-out.
            Global.Log.TraceIn();

            bool isUnite = false;
            try
            {
                // The 3x plugin lives under the 32-bit Program Files folder.
                string uniteHubCFCPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + @"\Intel\Intel Unite\Hub\Plugins\CFCPluginInjector.dll"; // 3x
                if (File.Exists(uniteHubCFCPath))
                {
                    Global.Log.Verbose("Intel Unite Hub machine with compatable Skype Plugin - 3x");
                    isUnite = true;
                }
            }
            catch (Exception e)
            {
                Global.LogException(e);
            }
            return isUnite;
        }

        //Checking if the Intel Unite 4x hub modules are installed, if yes, it would return true
        //else the missing modules are logged.
        private static bool IsIntelUnite4x()
        {
            // The trace-in here has no matching trace-out.
            Global.Log.TraceIn();

            bool isUnite = false;
            try
            {
                // The 4x modules live under ProgramData in fixed module folders; both files must
                // exist for a hub to count.
                string SkypeModulePath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Intel\\Intel Unite\\Hub\\current\\FeatureModules\\13422566-2614-2457-3854-358792177518\\SkypeForBusinessForUnite.Module.dll"; //4x
                string KeyboardModulePath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Intel\\Intel Unite\\Hub\\current\\FeatureModules\\14f22f20-f1a0-40b0-b90c-45c39351e949\\HPKeyboard.dll"; // 4x
                if (File.Exists(SkypeModulePath) && File.Exists(KeyboardModulePath))
                {
                    Global.Log.Verbose("Intel Unite Hub machine with compatable Skype Plugin - 4x");
                    isUnite = true;
                }
                else
                {
                    // Logs each missing module on its own so the log shows which half is absent.
                    if (!File.Exists(SkypeModulePath))
                    {
                        Global.Log.Verbose("There is no skype module - 4x");
                    }
                    if (!File.Exists(KeyboardModulePath))
                    {
                        Global.Log.Verbose("There is no keyboard module - 4x");
                    }
                }
            }
            catch (Exception e)
            {
                Global.LogException(e);
            }
            return isUnite;
        }

        /// <summary>
        /// Accessing the mute state from the LEDHandler and CoreAudioHandler and checking if Mic and Speaker are muted globally or not
        /// </summary>
        public static void PersistMuteState()
        {
            Global.Log.TraceIn();
            {
                // Pushes the current system audio mute state to the LEDs. Speaker and microphone
                // are handled separately, so each LED follows its own device.
                if (CoreAudioHandler.Instance.GetSpeakerMuteGlobalStatus())
                    LEDHandler.Instance.MuteSystemAudio();
                else
                    LEDHandler.Instance.UnMuteSystemAudio(true);

                if (CoreAudioHandler.Instance.GetMicMuteGlobalStatus())
                    LEDHandler.Instance.MuteMicrophone();
                else
                    LEDHandler.Instance.UnMuteMicrophone(true);
            }
            Global.Log.TraceOut();
        }

        /// <summary>
        /// Getting information on USB ID and UCC zone of the accessories and creating a dictionary with the USB ID as key and the UCC zone flag as value
        /// </summary>
        /// <returns></returns>
        public static Dictionary<int, bool> GetRegistryAccessoryInfo()
        {
            // Keys are USB product IDs and values are the UCC zone flags. Returns null on any
            // error, not an empty dictionary.
            Dictionary<int, bool> dictUsbAccessoryWithZone = new Dictionary<int, bool>();
            try
            {
                RegistryKey regKeyAccessories;
                // The native view is tried first, then the 32-bit redirected path for installs
                // written by a 32-bit installer.
                regKeyAccessories = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\HP\HP Collaboration Keyboard\Accessories");
                if (regKeyAccessories == null)
                {
                    regKeyAccessories = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\HP\HP Collaboration Keyboard\Accessories");
                }
                // Closes whichever key was opened, also when the reading below throws.
                using RegistryKey accessoriesKey = regKeyAccessories;

                if (regKeyAccessories != null)
                {
                    string[] regKeyAccessories_SubKeyNames = regKeyAccessories.GetSubKeyNames();

                    foreach (string accessory in regKeyAccessories_SubKeyNames)
                    {
                        // A subkey that cannot be opened returns null here, and the call below
                        // then throws into the outer catch, which makes the whole result null.
                        using (RegistryKey regKeyAccessory = regKeyAccessories.OpenSubKey(accessory))
                        {
                            bool isUccZone = false;
                            // An accessory with no PID value is added under key 0.
                            int usbId = 0;

                            string[] valueNames = regKeyAccessory.GetValueNames();
                            foreach (string valueName in valueNames)
                            {
                                switch (valueName)
                                {
                                    case "IsUCC":
                                        // IsUCC must hold text that Convert.ToBoolean accepts,
                                        // such as "True" or "False"; a DWORD value 1 becomes "1"
                                        // and throws.
                                        isUccZone = Convert.ToBoolean(regKeyAccessory.GetValue(valueName).ToString());
                                        break;

                                    case "PID":
                                        // PID is read as hexadecimal, for example "0D66" gives
                                        // 3430.
                                        usbId = Convert.ToInt32(regKeyAccessory.GetValue(valueName).ToString(), 16);
                                        break;

                                    default:
                                        break;
                                }
                            }
                            // Two accessories with the same PID, or two with no PID, make Add
                            // throw, and the method then returns null.
                            dictUsbAccessoryWithZone.Add(usbId, isUccZone);
                        }
                    }
                }
                else
                {
                    // With no registry data, falls back to the built-in table, where column 1 is
                    // the hex PID and column 2 is the zone flag.
                    for (int index = 0; index < Constants.ACCESSORIES.GetLength(0); index++)
                    {
                        int usbId = Convert.ToInt32(Constants.ACCESSORIES[index, 1], 16);
                        bool isUccZone = Convert.ToBoolean(Constants.ACCESSORIES[index, 2]);

                        dictUsbAccessoryWithZone.Add(usbId, isUccZone);
                    }
                }
                return dictUsbAccessoryWithZone;
            }
            catch (Exception e)
            {
                Global.LogException(e);
                return null;
            }
        }

        /// <summary>
        /// Resets the LED states and mutes both, sets static variables to null and resets LED booleans to false
        /// </summary>
        public static void ClearAllStaticVariables()
        {
            // Resets the LED state first, then the static call, share and video flags, so the next
            // call starts with no selected conversation.
            LEDHandler.Instance.ResetStates();

            CallDetails.IsAcceptKeyPressed = false;
            CallDetails.IsDeclineKeyPressed = false;
            UCCClientManager.Instance.IsSharekeyPressed = false;
            UCCClientManager.Instance.IsVideoMutePressed = false;
            CallDetails.SelectedConversationID = string.Empty;
            CallDetails.SelectedUccType = UCCTypes.None;
            CallDetails.SelectedConversationObject = null;
            CallDetails.SelectedParticipantName = string.Empty;
            CallDetails.SelectedImagePath = string.Empty;
            CallDetails.BringDefaultApplication = false;
            CallDetails.IsAcceptOrDeclineKeyPressed = false;
            LYNCAdapter.PresentCallStatus = CallStatus.NONE;
            // Sharing is marked as disconnected (true) and not cleared to false.
            CallDetails.IsSharingDisconnected = true;
            UCCClientManager.Instance.IsScreenSharing = false;
            LEDHandler.Instance.NonUCCMicMuteOnOffStatus = false;
        }

        /// <summary>
        /// Shuts off share, video, microphone and resets the LED default LEDs
        /// </summary>
        /// <param name="declineCall"></param>
        public static void ClearingUCCLEDS(bool declineCall = false)
        {
            // Share and video updates are deferred with commit false, so the device is
            // written once by LED_Default.
            LEDHandler.Instance.ShareScreenOff(commit: false);
            LEDHandler.Instance.UnmuteVideo(commit: false);
            // The microphone is unmuted only for a declined call; otherwise its current mute state
            // is kept.
            if (declineCall)
            {
                LEDHandler.Instance.UnMuteMicrophone(commit: false);
            }
            LEDHandler.Instance.LED_Default();
        }

        /// <summary>
        /// Resets the LED states and turns off share,video and microphone, also unmutes speakers and turns off device availability lED
        /// </summary>
        public static void ClearingFullLEDS()
        {
            // The device is not updated at each step; MeetingUnavailable is the last step and is
            // left to write the final state.
            LEDHandler.Instance.LED_Default(updateDevice: false);
            LEDHandler.Instance.ShareScreenOff(commit: false);
            LEDHandler.Instance.UnmuteVideo(commit: false);
            LEDHandler.Instance.UnMuteMicrophone(commit: false);
            LEDHandler.Instance.UnMuteSystemAudio(commit: false);
            LEDHandler.Instance.MeetingUnavailable();
        }

        /// <summary>
        /// Checks whether a process with the given name is running
        /// </summary>
        /// <param name="processName"></param>
        /// <returns></returns>
        public static bool CheckProcessInTaskManager(string processName)
        {
            // Returns true as soon as any process with this name exists; the inner catches are
            // never reached because nothing in the try can throw.
            try
            {
                Process[] processByName = Process.GetProcessesByName(processName);

                for (int i = 0; i < processByName.Length; i++)
                {
                    Process proc = processByName[i];

                    try
                    {
                        return true;
                    }
                    catch (System.ComponentModel.Win32Exception c)
                    {
                        Global.LogException(c);
                        return false;
                    }
                    catch (InvalidOperationException ex)
                    {
                        Global.LogException(ex);
                        return false;
                    }
                }

                return false;
            }
            catch (Exception ex)
            {
                Global.LogException(ex);
                return false;
            }
        }

        /// <summary>
        /// Gets the main window title of the first process with the given name and returns it
        /// </summary>
        /// <param name="processName"></param>
        /// <returns></returns>
        public static string GetMainWindowTitle(string processName)
        {
            try
            {
                // Only the first matching process is read. Its title can be empty when it has no
                // visible main window, and null is returned when no process matches.
                Process[] processByName = Process.GetProcessesByName(processName);

                for (int i = 0; i < processByName.Length; i++)
                {
                    Process proc = processByName[i];

                    try
                    {
                        return proc.MainWindowTitle;

                    }
                    catch (System.ComponentModel.Win32Exception c)
                    {
                        Global.LogException(c);
                        return null;
                    }
                    catch (InvalidOperationException ex)
                    {
                        Global.LogException(ex);
                        return null;
                    }
                }

                return null;
            }
            catch (Exception ex)
            {
                Global.LogException(ex);
                return null;
            }
        }

        /// <summary>
        /// Getting the process name with the specific window title that exists for the program, also getting out if it's Lync, SFB or Lync basic
        /// (first check Lync, then Lync basic, SFB, Microsoft Lync basic and SFB 2016)
        /// </summary>
        /// <returns></returns>
        public static string GetWindowtitle()
        {
            // All six titles are looked up before any is checked. When several windows are open,
            // the order of the checks decides which title is returned.
            try
            {
                IntPtr lyncWindow = WindowHooks.FindWindow(null, Lync);
                IntPtr lyncBasicWindow = WindowHooks.FindWindow(null, LyncBasic);
                IntPtr sfbWindow = WindowHooks.FindWindow(null, SFB);
                IntPtr microsoftSfbWindow = WindowHooks.FindWindow(null, MicrosoftSFB);
                IntPtr sfb2016Window = WindowHooks.FindWindow(null, SFB2016);
                IntPtr basicSfb2016Window = WindowHooks.FindWindow(null, BasicSfB2016);
                if (lyncWindow != IntPtr.Zero)
                {
                   return Lync;
                }
                else if (lyncBasicWindow != IntPtr.Zero)
                {
                   return LyncBasic;
                }
                else if (sfbWindow != IntPtr.Zero)
                {
                   return SFB;
                }
                else if (microsoftSfbWindow != IntPtr.Zero)
                {
                   return MicrosoftSFB;
                }
                else if (sfb2016Window != IntPtr.Zero)
                {
                   return SFB2016;
                }
                else if (basicSfb2016Window != IntPtr.Zero)
                {
                    return BasicSfB2016;
                }
                else
                {
                    return null;
                }
            }
            catch (Exception Ex)
            {
                Global.LogException(Ex);
                return null;
            }
        }

        /// <summary>
        /// Getting the process executable path for the program when the program is running
        /// </summary>
        /// <param name="process"></param>
        /// <returns></returns>
        public static string ProcessExecutablePath(Process process)
        {
            // MainModule throws for processes that cannot be opened, such as elevated or 64-bit
            // processes from a 32-bit caller; in that case an empty string is returned.
            try
            {
                return process.MainModule.FileName;
            }
            catch
            {
            }

            return String.Empty;
        }

        /// <summary>
        /// Getting the icon associated with the window Id, which is needed for the flyout message
        /// </summary>
        /// <param name="windowId"></param>
        /// <returns></returns>
        public static ImageSource GetWindowIcon(int windowId)
        {
            try
            {
                // The window handle arrives as an int, so it is widened back into an IntPtr.
                IntPtr handle = new IntPtr(windowId);
                uint processId;
                WindowHooks.GetWindowThreadProcessId(handle, out processId);
                return GetProcessIcon((int)processId);
            }
            catch (Exception e)
            {
                Global.LogException(e);
            }
            return null;
        }

        /// <summary>
        /// Getting the process icon from a specific Process Id and then saving the icon in as a png and  returning it
        /// </summary>
        /// <param name="processId"></param>
        /// <returns></returns>
        public static ImageSource GetProcessIcon(int processId)
        {
            try
            {
                // An empty path from ProcessExecutablePath makes ExtractAssociatedIcon throw, and
                // the method then returns null.
                var iconPath = ProcessExecutablePath(Process.GetProcessById(processId));
                using (var icon = Icon.ExtractAssociatedIcon(iconPath))
                using (var appIcon = icon.ToBitmap())
                {
                    // The stream is left open on purpose: BitmapFrame.Create keeps reading from it
                    // later, so disposing it here would break the image.
                    var stream = new MemoryStream();
                    appIcon.Save(stream, ImageFormat.Png);
                    return BitmapFrame.Create(stream);
                }
            }
            catch (Exception e)
            {
                Global.LogException(e);
            }
            return null;
        }
    }
}
