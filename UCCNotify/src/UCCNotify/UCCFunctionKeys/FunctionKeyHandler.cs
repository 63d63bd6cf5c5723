/*
 * Carries out the actions behind the keyboard's function keys. These are: stepping a laptop
 * panel's brightness through the levels WMI reports, opening the Outlook calendar or contacts or
 * the Lync windows, opening the Start menu, Devices and Printers or Control Panel, playing a click
 * sound, and forwarding speaker volume changes to the LED handler. The brightness keys read the
 * level table and the current level, pick a new table entry and write it back through WMI; the
 * brighten and dim paths share the bOnetimeBrightness flag. The application actions find a window
 * by class, focus it through BringApplicationToFocus and send shortcut keys to it, or start a
 * process instead. Most public entry points catch and log their own exceptions.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Text;
using System.Windows;
using UCCNotify.UCCWindowHooks;
using System.Windows.Forms;
using UCCNotify.UCCUtilities;
using UCCNotify.UCCCore;
using System.Threading;
using UCCNotify.UCCIO;
using QualaLio.UCCoreAudio;
using System.Media;
using CoreAudioApi;

namespace UCCNotify.UCCFunctionKeys
{
    public static class FunctionKeyHandler
    {
        /// <summary>
        /// Bounds for the percentage sent to the LED handler.
        /// </summary>
        private const int MAX_VOLUME = 100;
        private const int MIN_VOLUME = 0;
        /// <summary>
        /// Last volume sent to the LED handler, as a whole percentage; a change that rounds to the
        /// same value is not sent again.
        /// </summary>
        private static double previousValue = 0;
        /// <summary>
        /// Created on first use by PlayClickSound and set back to null after a playback error, so
        /// the next call builds a new one.
        /// </summary>
        private static SoundPlayer ClickSoundPlayer;
        private const string WINDOWS7 = "Windows 7";
        private const string BRIGHTNESS_ERRORMSG = "Not supported";
        private const string OUTLOOK_CLASSNAME = "rctrl_renwnd32\0";
        public static MMDevice AudioDevice = null;
        /// <summary>
        /// Shared by the brighten and dim paths. It is set when brightening first reaches index 67
        /// or above, which takes one position off that step, and cleared when dimming goes below
        /// 67, which adds one back.
        /// </summary>
        public static bool bOnetimeBrightness = false;
        /// <summary>
        /// Moves the panel one step brighter. It finds the current level's position in the WMI
        /// level table, advances it by a step and writes the entry at the new position. Nothing is
        /// written when the current level is already the last entry.
        /// </summary>
        public static void LaptopMonitorBrightnessHigh()
        {
            // Check if the system supports the built-in monitor and brightness controlling
            try
            {
                // Both WMI reads happen on each key press, so the step starts from the level the
                // system reports now, not from the last value written.
                byte[] BrightnessLevels = GetLaptopBrightnessLevels();
                int CurrentLevel = GetLaptopCurrentBrightness();
                int index = Array.IndexOf(BrightnessLevels, (byte)CurrentLevel);
                // A step is a tenth of the table, at least one position: 10 in a 101-entry table
                // (0..100), 1 in an 11-entry one.
                int step = Math.Max(1, BrightnessLevels.Length / 10);

                // The process brightens if and only if the current brightness is less
                // than the maximum supported value
                if (index < BrightnessLevels.Length - 1)
                {
                    if (index > BrightnessLevels.Length - 1 - step)
                    {
                        // Less than a step from the top goes to the last position.
                        index = BrightnessLevels.Length - 1;
                    }
                    else if (index < step)
                    {
                        // From -1 (current level not in the table) this lands on position step - 1,
                        // 9 in a 101-entry table.
                        index += step;
                    }
                    else
                    {
                        index += step;
                    }

                    // The first step that lands at or above 67 while the flag is clear is
                    // shortened by one. With 101 entries and the current level at index 60: 60 +
                    // 10 = 70, then 69, and the flag is set; the next press goes from 69 to 79.
                    if (index >= 67 && !bOnetimeBrightness)
                    {
                        index = index - 1;
                        bOnetimeBrightness = true;
                    }

                    byte NewLevel;
                    try
                    {
                        NewLevel = BrightnessLevels[index];
                    }
                    catch (Exception)
                    {
                        // The index stays inside the table, so this is not reached; the fallback
                        // assumes a table of at least 100 entries.
                        index = 99;
                        NewLevel = BrightnessLevels[index];
                    }
                    
                    Global.Log.Verbose("Level High: {0}", NewLevel.ToString());
                    SetLaptopMonitorBrightness(NewLevel);
                }
            }
            catch (Exception ex)
            {
                lock (ex)
                {
                    Global.LogException(ex);
                }
            }
        }

        /// <summary>
        /// Moves the panel one step dimmer, using the same level table, step size and shared flag
        /// as LaptopMonitorBrightnessHigh.
        /// </summary>
        public static void LaptopMonitorBrightnessDim()
        {
            // Check if the system supports the built-in monitor and brightness controlling
            try
            {
                byte[] BrightnessLevels = GetLaptopBrightnessLevels();
                int CurrentLevel = GetLaptopCurrentBrightness();
                int index = Array.IndexOf(BrightnessLevels, (byte)CurrentLevel);
                // The same step as the brighten path, a tenth of the table.
                int step = Math.Max(1, BrightnessLevels.Length / 10);

                // Positions above 90 and middle positions go down by a step, and positions below
                // one step go to 0. Position 0 stays 0, and -1 (level not in the table) is left as
                // it is. With 101 entries: 95 goes to 85, 40 to 30, and 7 to 0.
                if (index > 0)
                {
                    if (index > 90)
                    {
                        index -= step;
                    }
                    else if (index < step)
                    {
                        index = 0;
                    }
                    else
                    {
                        index -= step;
                    }
                }
                else if (index == 0)
                {
                    index = 0;
                }

                // Going below 67 while the flag is set adds one back and clears the flag. With 101
                // entries, starting at index 69: 69 - 10 = 59, then 60. So a brighten from 60
                // followed by a dim returns to 60.
                if (index < 67 && bOnetimeBrightness)
                {
                    index = index + 1;
                    bOnetimeBrightness = false;
                }

                byte NewLevel = BrightnessLevels[index];
                Global.Log.Verbose("Level DIM: {0}", NewLevel.ToString());
                SetLaptopMonitorBrightness(NewLevel);
            }
            catch (Exception ex)
            {
                lock (ex)
                {
                    Global.LogException(ex);
                }
            }
        }

        // Open the Outlook Calendar
        public static void ShowCalendar()
        {
            try
            {
                // An existing Outlook window of the client's class is focused and driven by keys;
                // a process is started only when no such window exists.
                IntPtr outlookHandle = IntPtr.Zero;
                outlookHandle = WindowHooks.FindWindow(OUTLOOK_CLASSNAME, null);
                if (outlookHandle != IntPtr.Zero)
                {
                    // Bring Outlook to focus, but don't start a new process.
                    BringApplicationToFocus(outlookHandle, ExternalApplications.OUTLOOK);
                }
                else
                {
                    //Window not found need to start process. 
                    string osCaption = String.Empty;
                    // The Outlook process count and the OS caption read below together choose how
                    // the calendar is opened.
                    Process[] allOutlookProcessrecords = System.Diagnostics.Process.GetProcessesByName("Outlook");

                    // Reads the Caption property of the WMI Win32_OperatingSystem instances. If
                    // none has one, osCaption stays empty and the Outlook.exe path is taken.
                    ManagementClass manager = new ManagementClass("Win32_OperatingSystem");
                    foreach (ManagementObject os in manager.GetInstances())
                    {
                        foreach (PropertyData property in os.Properties)
                        {
                            if (property.Name == "Caption")
                            {
                                osCaption = property.Value.ToString();
                                break;
                            }
                        }
                    }

                    // With no Outlook process and a caption containing "Windows 10", the
                    // outlookcal: URI is opened through the shell. In every other case Outlook.exe
                    // is started with the calendar folder selected: no process on another system,
                    // or a process running but no window found.
                    if (allOutlookProcessrecords == null || allOutlookProcessrecords.Length == 0)
                    {
                        if (osCaption.Contains("Windows 10"))
                        {
                            Process.Start("outlookcal://");
                        }
                        else
                        {
                            Process.Start("Outlook.exe", "/select outlook:calendar");
                        }
                    }
                    else
                    {
                        Process.Start("Outlook.exe", "/select outlook:calendar");
                    }
                }
            }
            catch (Exception ex)
            {
                Global.LogException(ex);
            }
        }

        // Open the Outlook Contacts
        public static void ShowOutlookContacts()
        {
            try
            {
                // Same pattern as ShowCalendar but without the OS check: focus the existing window
                // with the contacts shortcut, or else start Outlook.exe on the contacts folder.
                IntPtr outlookHandle = IntPtr.Zero;
                outlookHandle = WindowHooks.FindWindow(OUTLOOK_CLASSNAME, null);
                if (outlookHandle != IntPtr.Zero)
                {
                    // Bring Outlook to focus, but don't start a new process.
                    BringApplicationToFocus(outlookHandle, ExternalApplications.OUTLOOKCONTACTS);
                }
                else
                {
                    // Start Outlook Process
                    Process.Start("Outlook.exe", "/select outlook:contacts");
                }
            }
            catch (Exception ex)
            {
                Global.LogException(ex);
            }
        }

        // Open the Lync Calendar.
        public static void ShowLyncCalendar()
        {
            try
            {
                // Acts only when the Lync main window exists; with no window nothing happens and
                // nothing is logged.
                IntPtr lyncHandle = WindowHooks.FindWindow("CommunicatorMainWindowClass", null);

                if (lyncHandle != IntPtr.Zero)
                {
                    BringApplicationToFocus(lyncHandle, ExternalApplications.LYNCCALENDAR);
                }
            }
            catch (Exception ex)
            {
                Global.LogException(ex);
            }
        }

        /// <summary>
        /// Starting from the first window with the client's class, it walks the sibling windows in
        /// Z-order until one has a caption ending in " - Outlook". It returns zero if the walk
        /// reaches the end of the Z-order or comes back to the start without a match.
        /// </summary>
        public static IntPtr GetOutlookHandle()
        {
            uint GW_HWNDNEXT = 2;
            IntPtr hWnd = new IntPtr(0);
            IntPtr outlookHwnd = new IntPtr(0);

            hWnd = WindowHooks.FindWindow(OUTLOOK_CLASSNAME, null);

            if (hWnd.Equals(IntPtr.Zero))
                return IntPtr.Zero;

            // The walk starts at the found window itself, so a match on that window returns at
            // once.
            outlookHwnd = hWnd;
            do
            {
                // The suffix includes the leading space and hyphen, so a window titled exactly
                // "Outlook" does not match.
                if (GetWindowCaption(outlookHwnd).EndsWith(" - Outlook"))
                    return outlookHwnd;

                // GetWindow returns zero at the end of the Z-order, which ends the walk.
                outlookHwnd = WindowHooks.GetWindow(outlookHwnd, GW_HWNDNEXT);
            }
            while (outlookHwnd != hWnd && outlookHwnd != IntPtr.Zero);

            return IntPtr.Zero;
        }

        private static string GetWindowCaption(IntPtr windowHandle)
        {
            // The buffer holds the text length plus one for the terminating null that
            // GetWindowText writes; a window with no text gives an empty string.
            int length = WindowHooks.GetWindowTextLength(windowHandle);
            StringBuilder sb = new StringBuilder(length + 1);
            WindowHooks.GetWindowText(windowHandle, sb, sb.Capacity);
            return sb.ToString();
        }

        // Call in ShowCalendar, ShowContacts and ShowLyncCalendar methods
        public static void BringApplicationToFocus(IntPtr handle, ExternalApplications exApp)
        {
            try
            {
                uint threadId;
                uint foregroundThreadId;
                uint currentThreadId;

                currentThreadId = WindowHooks.GetCurrentThreadId();
                // GetWindowThreadProcessId returns the owning thread id, and its out argument
                // receives the process id. The next line overwrites that out value with the target
                // window's thread id.
                foregroundThreadId = WindowHooks.GetWindowThreadProcessId(WindowHooks.GetForegroundWindow(), out threadId);
                threadId = WindowHooks.GetWindowThreadProcessId(handle, out threadId);

                // Input is attached in two places: the calling thread's input to the foreground
                // window's thread, and the target's thread to the calling thread. The focus change
                // below then runs with shared input state. Both attachments are undone at the end
                // in reverse order.
                if (currentThreadId != foregroundThreadId)
                {
                    WindowHooks.AttachThreadInput(currentThreadId, foregroundThreadId, true);
                }

                if (threadId != currentThreadId)
                {
                    WindowHooks.AttachThreadInput(threadId, currentThreadId, true);
                }

                // Lets this process, given by its id, set the foreground window.
                WindowHooks.AllowSetForegroundWindow(Process.GetCurrentProcess().Id);

                //If used with Outlook only i.e Lync is closed
                IntPtr outlookHandle = GetOutlookHandle();
                // When exApp is OUTLOOK and Lync is not running, the window whose caption ends in
                // " - Outlook" is shown instead of the handle passed in. In every other case the
                // passed handle is shown and brought forward.
                if (exApp.ToString() == "OUTLOOK" && UCCNotify.UCCCore.UCCClientManager.Instance.IsLyncRunning == false)
                {
                    WindowHooks.ShowWindow(outlookHandle, 5);
                    WindowHooks.ShowWindow(outlookHandle, 9);
                    WindowHooks.SetForegroundWindow(outlookHandle);
                }
                else
                {
                    WindowHooks.ShowWindow(handle, 5);
                    WindowHooks.ShowWindow(handle, 9);
                    WindowHooks.SetForegroundWindow(handle);
                }


                // Sends a fixed sequence through keybd_event. First Shift, Ctrl and Alt go with
                // flag 1 and 3 goes with flag 0. Then the three modifiers go again with flag 3 and
                // 3 with flag 2. A one-second pause follows before the per-application shortcut.
                WindowHooks.keybd_event((byte)Keys.ShiftKey, 0, 1, UIntPtr.Zero);
                WindowHooks.keybd_event((byte)Keys.ControlKey, 0, 1, UIntPtr.Zero);
                WindowHooks.keybd_event((byte)Keys.Menu, 0, 1, UIntPtr.Zero);
                WindowHooks.keybd_event((byte)Keys.D3, 0, 0, UIntPtr.Zero);
                WindowHooks.keybd_event((byte)Keys.ShiftKey, 0, 3, UIntPtr.Zero);
                WindowHooks.keybd_event((byte)Keys.ControlKey, 0, 3, UIntPtr.Zero);
                WindowHooks.keybd_event((byte)Keys.Menu, 0, 3, UIntPtr.Zero);
                WindowHooks.keybd_event((byte)Keys.D3, 0, 2, UIntPtr.Zero);
                Thread.Sleep(1000);
                // Each application gets Ctrl plus one key, pressed and then released: NumPad1 for
                // LYNC, NumPad5 for LYNCCALENDAR, NumPad2 for OUTLOOK and the top-row 3 for
                // OUTLOOKCONTACTS. Any other value sends no second shortcut.
                if (handle != IntPtr.Zero)
                {
                    if (exApp.Equals(ExternalApplications.LYNC))
                    {
                        WindowHooks.keybd_event((byte)Keys.ControlKey, 0, 0, UIntPtr.Zero);
                        WindowHooks.keybd_event((byte)Keys.NumPad1, 0, 0, UIntPtr.Zero);//SETTING KEYDOWN INPUT FOR 1
                        WindowHooks.keybd_event((byte)Keys.ControlKey, 0, 2, UIntPtr.Zero);
                        WindowHooks.keybd_event((byte)Keys.NumPad1, 0, 2, UIntPtr.Zero);
                    }
                    else if (exApp.Equals(ExternalApplications.LYNCCALENDAR))
                    {
                        WindowHooks.keybd_event((byte)Keys.ControlKey, 0, 0, UIntPtr.Zero);
                        WindowHooks.keybd_event((byte)Keys.NumPad5, 0, 0, UIntPtr.Zero);//SETTING KEYDOWN INPUT FOR 5
                        WindowHooks.keybd_event((byte)Keys.ControlKey, 0, 2, UIntPtr.Zero);
                        WindowHooks.keybd_event((byte)Keys.NumPad5, 0, 2, UIntPtr.Zero);
                    }
                    else if (exApp.Equals(ExternalApplications.OUTLOOK))
                    {
                        WindowHooks.keybd_event((byte)Keys.ControlKey, 0, 0, UIntPtr.Zero);
                        WindowHooks.keybd_event((byte)Keys.NumPad2, 0, 0, UIntPtr.Zero);//SETTING KEYDOWN INPUT FOR 2
                        WindowHooks.keybd_event((byte)Keys.ControlKey, 0, 2, UIntPtr.Zero);
                        WindowHooks.keybd_event((byte)Keys.NumPad2, 0, 2, UIntPtr.Zero);
                    }
                    else if (exApp.Equals(ExternalApplications.OUTLOOKCONTACTS))
                    {
                        WindowHooks.keybd_event((byte)Keys.ControlKey, 0, 0, UIntPtr.Zero);
                        WindowHooks.keybd_event((byte)Keys.D3, 0, 0, UIntPtr.Zero);//SETTING KEYDOWN INPUT FOR 3
                        WindowHooks.keybd_event((byte)Keys.ControlKey, 0, 2, UIntPtr.Zero);
                        WindowHooks.keybd_event((byte)Keys.D3, 0, 2, UIntPtr.Zero);
                    }
                }

                // The input queues attached above are detached again once the keys are sent.
                if (threadId != currentThreadId)
                {
                    WindowHooks.AttachThreadInput(threadId, currentThreadId, false);
                }

                if (currentThreadId != foregroundThreadId)
                {
                    WindowHooks.AttachThreadInput(currentThreadId, foregroundThreadId, false);
                }
            }
            catch (Exception ex)
            {
                Global.LogException(ex);
            }
        }

        // Open the Lync Contacts
        public static void ShowContacts()
        {
            try
            {
                // When the Lync window is present, the LYNC shortcut (Ctrl+NumPad1) is sent to it
                // after focusing.
                IntPtr lyncHandle = WindowHooks.FindWindow("CommunicatorMainWindowClass", null);

                // COntacts should still work regardless (using outlook option, if Lync not running.)
                if (lyncHandle == IntPtr.Zero)
                {
                    ShowOutlookContacts();
                }
                else
                {
                    BringApplicationToFocus(lyncHandle, ExternalApplications.LYNC);
                }
            }
            catch (Exception ex)
            {
                Global.LogException(ex);
            }
        }

        //Method to show start menu 
        public static void ShowStartMenu()
        {
            try
            {
                // Waits 250 ms. Then, only when GetOSName reports Windows 7, it presses and
                // releases the left Windows key; on other systems this key does nothing.
                Thread.Sleep(250);

                if (WINDOWS7.Equals(GetOSName()))
                {
                    WindowHooks.keybd_event((byte)Keys.LWin, 0, 0, UIntPtr.Zero);//SETTING KEYDOWN INPUT FOR Windows Key
                    WindowHooks.keybd_event((byte)Keys.LWin, 0, 2, UIntPtr.Zero);
                }
            }
            catch (Exception ex)
            {
                Global.LogException(ex);
            }

        }

        //Method to show Devices and Printers
        public static void ShowDevicesAndPrinters()
        {
            try
            {
                if (WINDOWS7.Equals(GetOSName()))
                {
                    // Runs control.exe from the system folder with the Devices and Printers
                    // canonical name. On any system other than Windows 7 nothing is started.
                    Process process = new Process();
                    process.StartInfo = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "control.exe"), "/name Microsoft.DevicesAndPrinters");
                    process.Start();
                }
            }
            catch (Exception ex)
            {
                Global.LogException(ex);
            }
        }

        //Show control panel
        public static void ShowControlPanel()
        {
            try
            {
                // Control panel needs to be opened if and only if the supported keyboard
                // is present
                // Only opens when at least one connected accessory has the product id that carries
                // this key.
                if (AccessoryHandler.ActiveAccessories.Any(kb => kb.IsF10Support))
                {
                    Process.Start("control.exe");
                }
            }
            catch (Exception ex)
            {
                Global.LogException(ex);
            }
        }

        // For device volume
        public static void InitializeVolumeControlDelegate()
        {
            try
            {
                // Each call adds another subscription, so calling this twice makes the handler run
                // twice per change.
                CoreAudioHandler.Instance.GlobalSpeakerVolumeChangeEvent += Instance_GlobalSpeakerVolumeChangeEvent;
            }
            catch (Exception ex)
            {
                Global.LogException(ex);
            }
        }

        /// <summary>
        /// Converts the reported volume scalar to a percentage, rounding half up. It passes the
        /// value to the LED handler only when it differs from the last value sent. For example,
        /// 0.374 gives floor(37.9) = 37 and 0.375 gives 38; a later 0.379 also gives 38 and is
        /// dropped.
        /// </summary>
        static void Instance_GlobalSpeakerVolumeChangeEvent(object sender, float e)
        {
            Global.Log.TraceIn();
            try
            {
                int vol = (int)Math.Floor(e * 100 + 0.5);
                if(previousValue != vol)
                {
                    // The clamp keeps the LED value within 0..100 if the scalar falls outside
                    // 0..1.
                    vol = Math.Min(Math.Max(vol, MIN_VOLUME), MAX_VOLUME);
                    previousValue = vol;
                    LEDHandler.Instance.UpdateVolume(vol);
                }
            }
            catch (Exception ex)
            {
                Global.LogException(ex);
            }
            Global.Log.TraceOut();
        }

        // Used to play the click sound synchronously
        public static void PlayClickSound()
        {
            try
            {
                // The player is built and loaded once from the embedded Beep resource and then
                // reused.
                if (ClickSoundPlayer == null)
                {
                    ClickSoundPlayer = new SoundPlayer(QualaLio.Properties.Resources.Beep);
                    ClickSoundPlayer.Load();
                }

                if (null != ClickSoundPlayer)
                {
                    // PlaySync blocks the calling thread until the sound finishes.
                    ClickSoundPlayer.PlaySync();
                }
            }
            catch (TimeoutException ex)
            {
                // Logs the error and drops the player so the next call rebuilds it. The two
                // handlers below do the same; exception types other than these three leave the
                // method.
                Global.LogException(ex);
                ClickSoundPlayer = null;
            }
            catch (FileNotFoundException ex)
            {
                Global.LogException(ex);
                ClickSoundPlayer = null;
            }
            catch (InvalidOperationException ex)
            {
                Global.LogException(ex);
                ClickSoundPlayer = null;
            }
        }

        /// <summary>
        /// Maps Environment.OSVersion to a name, and only major 6, minor 1 yields WINDOWS7. Every
        /// other version, including other 6.x values, returns String.Empty, so the Windows 7 checks
        /// in ShowStartMenu and ShowDevicesAndPrinters fail.
        /// </summary>
        private static string GetOSName()
        {
            string osName = String.Empty;

            var vs = Environment.OSVersion.Version;

            switch (vs.Major)
            {
                case 3:
                    break;
                case 4:
                    break;
                case 5:
                    break;
                case 6:
                    switch (vs.Minor)
                    {
                        case 1:
                            osName = WINDOWS7;
                            break;
                    }
                    break;
            }
            return osName;
        }

        // <summary>
        // Get the levels supported in terms of percentage
        // </summary>
        // <returns></returns>
        private static byte[] GetLaptopBrightnessLevels()
        {
            // Takes the Level array of the first WmiMonitorBrightness instance in root\WMI. With
            // no instance the empty array is returned, so LaptopMonitorBrightnessHigh finds index
            // -1, fails its range check and writes nothing.
            var scope = new ManagementScope("root\\WMI");
            var q = new SelectQuery("WmiMonitorBrightness");
            var s = new ManagementObjectSearcher(scope, q);
            byte[] level = new byte[] { };

            try
            {
                ManagementObjectCollection collection = s.Get();
                foreach (ManagementObject mo in collection)
                {
                    level = (byte[])mo.GetPropertyValue("Level");
                    break;
                }

                collection.Dispose();
                s.Dispose();
            }
            catch (Exception exp)
            {
                throw exp;
            }

            return level;
        }

        /// <summary>
        /// Retrieves the current laptop brightness
        /// </summary>
        /// <returns>Returns the current brightness level</returns>
        private static int GetLaptopCurrentBrightness()
        {
            // Reads CurrentBrightness from the first WmiMonitorBrightness instance and returns 0
            // when there is none. The value is a byte, so the callers' cast back to byte loses
            // nothing.
            var scope = new ManagementScope("root\\WMI");
            var q = new SelectQuery("WmiMonitorBrightness");
            var s = new ManagementObjectSearcher(scope, q);
            ManagementObjectCollection collection = s.Get();
            byte OriginalBrightness = 0;

            foreach (ManagementObject mo in collection)
            {
                OriginalBrightness = (byte)mo.GetPropertyValue("CurrentBrightness");
                break;
            }

            collection.Dispose();
            s.Dispose();

            return OriginalBrightness;
        }

        /// <summary>
        /// Sets the monitor brightness to the specific system supported value
        /// </summary>
        /// <param name="targetBrightness">The specific system supported value</param>
        private static void SetLaptopMonitorBrightness(byte targetBrightness)
        {
            //Target WMI namespace
            var scope = new ManagementScope("root\\WMI");

            //The entity in the Managment Object Format (MOF) that the WMI can use as a basis to create a managment object
            var q = new SelectQuery("WmiMonitorBrightnessMethods");

            // Only the first WmiMonitorBrightnessMethods instance is set; with no instance the
            // method does nothing.
            var s = new ManagementObjectSearcher(scope, q);
            ManagementObjectCollection collection = s.Get();

            foreach (ManagementObject mo in collection)
            {
                // Method call with arguments TIMEOUT=UInt32.MaxValue LEVEL=byte
                mo.InvokeMethod("WmiSetBrightness", new object[] { UInt32.MaxValue, targetBrightness });
                break;
            }

            collection.Dispose();
            s.Dispose();
        }
    }
}
