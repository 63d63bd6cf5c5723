/*
 * Runs as a hidden window that connects system, device and process events to the shared
 * UCCClientManager singleton. The constructor sets everything up in one fixed order: the tray
 * icon, a session lock watcher, process watchers for lync.exe, the key listener, power events, an
 * installed-program check, timers and USB hub watchers, and then a polling thread that retries
 * client setup for about 30 seconds. WMI watchers for USB hubs and for process start and end lead
 * into InitializeLyncClient or DisposeLyncClient, depending on whether any accessory, notebook or
 * hub is present. Three timers run beside these: an idle check that reinstalls the keyboard hook,
 * a 2 second retry for adapter setup, and a 2.5 second screen-toggle window. State is shared
 * through UCCClientManager.Instance, AccessoryHandler.ActiveAccessories and CallDetails rather
 * than through fields of this class.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Windows;
using System.Windows.Interop;

using Microsoft.Win32;
using UCCNotify;
using UCCNotify.UCCCore;
using UCCNotify.UCCIO;
using UCCNotify.UCCUtilities;
using UCCNotify.UCCWindowHooks;
using Timer = System.Timers.Timer;
using QualaLio.UCCoreAudio;
using QualaLio.UI;


namespace WpfXamlPopup
{
    /// <summary>
    /// Interaction logic for MainNotifyWindow.xaml
    /// </summary>
    public partial class MainNotifyWindow : Window
    {
        /// <summary>
        /// A System.Timers timer, so its Elapsed handler runs on a thread-pool thread, not on the
        /// UI thread; the constructor sets it to repeat every 120000 ms.
        /// </summary>
        private Timer SystemIdleTimerClock = new Timer();
        private ExtendedNotifyIcon ExtendedNotifyIcon;
        /// <summary>
        /// Static, yet it is only created in the constructor, so StartScreenToggleTimer and
        /// ScreenToggleFunctionality need a constructed window before their first use.
        /// </summary>
        private static System.Windows.Threading.DispatcherTimer ShareTimerClock;
        public IntPtr m_MasterMUMObj = System.IntPtr.Zero;
        /// <summary>
        /// Holds the moment the window lost activation; it is null while the window is active.
        /// </summary>
        private DateTime? LostFocusTime;

        /// <summary>
        /// Not started by the constructor; InitializeLyncClient starts it when adapter setup fails,
        /// and WatchForLyncClient (on success) or ProcessEnded stops it.
        /// </summary>
        private Timer SystemLyncCapabilityTimerClock = new Timer();
        private Thread m_WorkThreadforLync;

        public MainNotifyWindow()
        {
            Global.Log.TraceIn();
            // All setup sits in one try block, so an exception at any step skips every later step
            // (timers, watchers, polling thread) and is only logged.
            try
            {
                
            // The window is hidden, and given a hidden owner, before InitializeComponent runs, so
            // it never appears while it is being built.
            Hide();
            HideApp();

            SetNotifyIcon();

            //Check whether COL keys are connected or not . basically update the flag anyway used by UpdateHardwareActivity()
            Utilities.IsEncoreKeyboardConnected();

            // Only lock and unlock change state here; see SystemEvents_SessionSwitch.
            SystemEvents.SessionSwitch += SystemEvents_SessionSwitch;

            //Check for Ucc app process in taskmanager
             WatchUCCClientAppAlive();

            //Check if Unite Applications exists and updates Flags
            Utilities.CheckForUnite();

            //Updates the IsLyncRunning flag
            Utilities.UpdateLyncRunningState();

            InitializeComponent();

            Utilities.ClearingUCCLEDS(false);

            //subscribe for the lync capable devices

                UCCClientManager.Instance.RegisterUniteEvents();

            // Created only for its constructor's effect; the instance itself is not kept, and
            // AccessoryHandler.ActiveAccessories is read further down.
            new AccessoryHandler();
            //Register for Key up down events
            
            KeyListener.Instance.SetClientManager(UCCClientManager.Instance);
            KeyListener.Instance.Initialize();

            //Register system suspend /Resume events
            RegisterSystemPowerEvents();

            //Load all the Ucc Apps
            UCCAppsListLoad();

            // The 2.5 sec screen toggle logic.
            ShareTimerClock = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background,Application.Current.Dispatcher);
            // Created on the application dispatcher at Background priority, so Tick runs on the UI
            // thread; the interval is set only when StartScreenToggleTimer runs.
            ShareTimerClock.Tick += ShareTimerClock_Elapsed;

            SystemIdleTimerClock.Elapsed += OnTimer;
            SystemIdleTimerClock.Interval = 120000; // 2 minites
            // AutoReset stays at its default of true, so the idle check repeats every two minutes
            // for the life of the process.
            SystemIdleTimerClock.Enabled = true;

            SystemLyncCapabilityTimerClock.Elapsed += WatchForLyncClient;
            // Only the interval is set here; the timer stays stopped until InitializeLyncClient
            // starts it.
            SystemLyncCapabilityTimerClock.Interval = 2000; //2 sec.

            // The count is zeroed before any initialization; the call queue is sorted below only
            // if it is above zero afterwards.
            CallDetails.LyncClientConversationCount = 0;
            if (UCCClientManager.Instance.IsLyncRunning)
            {
                // Client setup happens only when something can use it: an active accessory, a
                // connected notebook or a hub. Otherwise setup waits for a USB or process event.
                if (AccessoryHandler.ActiveAccessories.Count > 0 || UCCClientManager.Instance.IsElnoTroNotebookConnected || UCCClientManager.Instance.IsUniteHub )
                {
                    InitializeLyncClient();
                        if (CallDetails.LyncClientConversationCount > 0)
                        {

                            UCCClientManager.Instance.SortCallQueue();

                        }

                }
            }
            UCCClientManager.Instance.RegisterSpeakerMute();
            UCCClientManager.Instance.RegisterGlobalMuteEvents();

            //Watch For Hid hot plug events
            WatchHidHotPlugEvents();

            //Check for Lync Initialization for atleast 30s
            m_WorkThreadforLync = new System.Threading.Thread(StartInitializationThread);
            // Polling runs on its own thread so the constructor returns without waiting up to 30
            // seconds; the singleton is passed as the thread argument.
            m_WorkThreadforLync.Start(UCCClientManager.Instance);
                if (UCCClientManager.Instance.IsLyncRunning)
                {
                    Global.Log.Information("Lync2013Running..");
                }

            }
            catch (Exception e)
            {
                Global.LogException(e);
            }
            Global.Log.TraceOut();


        }

        private void StartInitializationThread(object mgr)
        {

            Global.Log.TraceIn();
            UCCClientManager ucc = mgr as UCCClientManager;
            // 15 passes with a 2000 ms sleep each give roughly 30 seconds of polling.
            var count = 15;
            if (ucc != null)
            {
                // The loop stops once IsLyncRunning becomes true, whether UpdateLyncRunningState
                // or another handler such as ProcessStarted set it; if the flag is already true at
                // start, the loop does not run at all.
                while (!UCCClientManager.Instance.IsLyncRunning && count > 0)
                {
                    Utilities.UpdateLyncRunningState();
                    if (UCCClientManager.Instance.IsLyncRunning)
                    {
                        if (AccessoryHandler.ActiveAccessories.Count > 0 || UCCClientManager.Instance.IsElnoTroNotebookConnected || UCCClientManager.Instance.IsUniteHub)
                        {
                            InitializeLyncClient();
                            if (CallDetails.LyncClientConversationCount > 0)
                            {
                                ucc.SortCallQueue();
                            }

                        }

                    }
                    // The sleep also runs on the pass that finds the client, so the thread ends
                    // about 2 seconds after success.
                    Thread.Sleep(2000);
                    count--;
                }
            }
            Global.Log.TraceOut();


        }

        private void HideApp()
        {
            Visibility = Visibility.Hidden;
            // A 1x1 tool window placed off screen and kept out of the taskbar becomes this
            // window's owner. An owned window is left out of the taskbar and the task switcher.
            var window = new Window();
            window.Top = -1000;
            window.Left = -1000;
            window.Width = 1;
            window.Height = 1;
            window.WindowStyle = WindowStyle.ToolWindow;
            window.ShowInTaskbar = false;

            // WPF refuses an Owner that has never been shown, so the helper is shown first and
            // hidden only after it is assigned.
            window.Show();
            Owner = window;
            window.Hide();
        }

        protected override void OnDeactivated(EventArgs e)
        {
            try
            {
                // Recorded on every deactivation and cleared again in OnActivated; exceptions are
                // logged so focus changes never reach the dispatcher.
                LostFocusTime = DateTime.Now;
                base.OnDeactivated(e);
            }
            catch (Exception ex)
            {
                Global.LogException(ex);
            }
        }

        protected override void OnActivated(EventArgs e)
        {
            try
            {
                LostFocusTime = null;
                base.OnActivated(e);
            }

            catch (Exception ex)
            {
                Global.LogException(ex);
            }

        }

        private void RegisterSystemPowerEvents()
        {
            try
            {
                SystemEvents.PowerModeChanged += OnPowerChange;
            }

            catch (Exception ex)
            {
                Global.LogException(ex);
            }
        }

        private void OnPowerChange(object sender, PowerModeChangedEventArgs e)
        {
            try
            {
                // Only Resume triggers work; Suspend and StatusChange are ignored.
                switch (e.Mode)
                {
                    case PowerModes.Resume:
                        // Static state is cleared and calls are declined before the mute state is
                        // persisted, so the device starts from a reset state after sleep.
                        SystemResumeSuspendActions();
                        Utilities.PersistMuteState();
                        break;
                    case PowerModes.Suspend:
                        break;
                }

            }
            catch (Exception ex)
            {
                Global.LogException(ex);
            }

        }

        private void SystemResumeSuspendActions()
        {
            try
            {
                Utilities.ClearAllStaticVariables();
                UCCClientManager.Instance.DeclineAllUccAppCalls(true);
            }
            catch (Exception ex)
            {
                Global.LogException(ex);
            }
        }

        /// <summary>
        /// Method that reinstalls the keyboard hook
        /// </summary>
        public static void ReInstallHook()
        {
            // Send priority with a synchronous Invoke runs the reinitialization on the dispatcher
            // thread and blocks the calling thread (for example the idle timer thread) until it
            // finishes.
            Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Send, new System.Windows.Threading.DispatcherOperationCallback(delegate
            {
                KeyListener.Instance.ReInitialize();
                return null;
            }), null);
        }

        /// <summary>
        /// Toggle Global Screen Sharing
        /// </summary>
        public static void ScreenToggleFunctionality()
        {

            try
            {
                // IsFirstScreenToggle is set again by ShareTimerClock_Elapsed, so each new toggle
                // sequence starts at the primary monitor.
                if (UCCClientManager.Instance.IsFirstScreenToggle)
                {
                    UCCClientManager.Instance.MonitorIndex = GetPrimaryMonitorIndex();
                    UCCClientManager.Instance.IsFirstScreenToggle = false;
                }
                WindowBorderHelper.Instance.ShowDesktopChrome(System.Windows.Forms.Screen.AllScreens[UCCClientManager.Instance.MonitorIndex]);
                StartScreenToggleTimer();
                // CurrentMonitorIndex keeps the screen just highlighted for
                // GetShareScreenMonitorID, then MonitorIndex moves on and wraps. Example with 3
                // screens and primary at index 1: presses highlight 1, 2, 0, 1 and so on.
                UCCClientManager.Instance.CurrentMonitorIndex = UCCClientManager.Instance.MonitorIndex;
                UCCClientManager.Instance.MonitorIndex++;
                if (UCCClientManager.Instance.MonitorIndex >= System.Windows.Forms.Screen.AllScreens.Length)
                {
                    UCCClientManager.Instance.MonitorIndex = 0;
                }
            }
            catch (Exception exception)
            {
                Global.LogException(exception);
            }
        }

        public static void StartScreenToggleTimer()
        {
            try
            {
                // Each press sets the interval to 2500 ms and enables the timer; the chrome stays
                // until the timer ticks.
                ShareTimerClock.Interval = TimeSpan.FromMilliseconds(2500);
                ShareTimerClock.IsEnabled = true;
            }
            catch (Exception ex)
            {
                Global.LogException(ex);
            }
        }

        private void ShareTimerClock_Elapsed(object sender, EventArgs e)
        {
            try
            {
                // When the 2.5 second window ends, the highlight is removed, the next press starts
                // again at the primary monitor, and the timer stops so it fires once per sequence.
                WindowBorderHelper.Instance.DisposeChrome();
                UCCClientManager.Instance.IsFirstScreenToggle = true;
                ShareTimerClock.IsEnabled = false;
                
                // Sharing starts only if the first conversation in the queue has the status text
                // "ACTIVE"; an empty list gives null, and nothing is shared.
                if ((CallQueueManager.Instance.ConversationManagerList.FirstOrDefault()?.CallStatus == "ACTIVE"))
                {
                   
                    UCCClientManager.Instance.IsScreenSharing = true;
                    UCCClientManager.Instance.ShareScreen();
                }
            }
            catch (Exception ex)
            {
                Global.LogException(ex);
            }
        }

        public static int GetShareScreenMonitorID()
        {

            try
            {
                var i = 0;
                foreach (System.Windows.Forms.Screen scr in System.Windows.Forms.Screen.AllScreens)
                {
                    if (i == UCCClientManager.Instance.CurrentMonitorIndex)
                    {
                        // Takes the digits after "DISPLAY" (7 characters long). Example:
                        // DeviceName "\\.\DISPLAY2" finds "DISPLAY" at 4, so the substring starts
                        // at 11 and is "2", which returns 2.
                        var numberStart = scr.DeviceName.IndexOf("DISPLAY")+7;
                        var displayNumber = scr.DeviceName.Substring(numberStart);
                        return int.Parse(displayNumber);
                    }
                    i++;
                }
                // An index past the end of AllScreens, or a name whose tail is not a number
                // (handled by the catch), gives 0.
                return 0;
            }
            catch (Exception exception)
            {
                Global.LogException(exception);
                return 0;
            }
        }

        public static int GetPrimaryMonitorIndex()
        {

            try
            {
                var i = 0;
                foreach (System.Windows.Forms.Screen scr in System.Windows.Forms.Screen.AllScreens)
                {
                    // The result is the position in AllScreens, not a display number; 0 when no
                    // screen reports Primary.
                    if (scr.Primary)
                        return i;
                    i++;
                }
                return 0;
            }
            catch (Exception exception)
            {
                Global.LogException(exception);
                return 0;
            }
        }

        private void DeviceInsertedEvent(object sender, EventArrivedEventArgs e)
        {
            Global.Log.TraceIn();
            // Insertion and removal do the same work: rebuild the accessory list, then refresh the
            // LEDs.
            UpdateUSBAccesoryStatus();
            LEDHandler.Instance.UpdateLEDStatusOnEvent();
            Global.Log.TraceOut();

        }

        private void DeviceRemovedEvent(object sender, EventArrivedEventArgs e)
        {
            Global.Log.TraceIn();
            UpdateUSBAccesoryStatus();
            LEDHandler.Instance.UpdateLEDStatusOnEvent();
            Global.Log.TraceOut();
        }

        private void UpdateUSBAccesoryStatus()
        {
            Global.Log.TraceIn();
            // Constructed for its effect before ActiveAccessories is read on the next line.
            new AccessoryHandler();
            // With accessories present and the client running, the client is set up only if none
            // exists yet and neither a notebook nor a hub is connected.
            if (AccessoryHandler.ActiveAccessories.Count > 0 && UCCClientManager.Instance.IsLyncRunning)
            {
                if (UCCClientManager.Instance.GetUCCLyncClient() == null && !UCCClientManager.Instance.IsElnoTroNotebookConnected && !UCCClientManager.Instance.IsUniteHub)
                    InitializeLyncClient();
            }
            else
            {
                // Reached when there are no accessories or the client is not running; teardown is
                // skipped if a notebook or hub still needs the client.
                if (!UCCClientManager.Instance.IsElnoTroNotebookConnected && !UCCClientManager.Instance.IsUniteHub)
                    DisposeLyncClient();
            }

            Global.Log.TraceOut();
        }
        /// <summary>
        /// Setup up and delete event watchers
        /// </summary>
        private void WatchHidHotPlugEvents()
        {
            Global.Log.TraceIn();


            // WITHIN 10 has WMI check every 10 seconds, so a plug or unplug can be reported up to
            // 10 seconds late.
            var insertQuery = new WqlEventQuery("SELECT * FROM __InstanceCreationEvent WITHIN 10 WHERE TargetInstance ISA 'Win32_USBHub'");

            var scope = new ManagementScope(@"root\CIMV2");
            // Privileges and impersonation are enabled on the scope used by both watchers.
            scope.Options.EnablePrivileges = true;
            scope.Options.Impersonation = ImpersonationLevel.Impersonate;

            var insertWatcher = new ManagementEventWatcher(scope, insertQuery);


            insertWatcher.EventArrived += DeviceInsertedEvent;
            // The watcher starts at once; EventArrived is raised on a WMI thread, not on the UI
            // thread.
            insertWatcher.Start();


            var removeQuery = new WqlEventQuery("SELECT * FROM __InstanceDeletionEvent WITHIN 10 WHERE TargetInstance ISA 'Win32_USBHub'");


            var removeWatcher = new ManagementEventWatcher(scope, removeQuery);
            removeWatcher.EventArrived += DeviceRemovedEvent;
            // Removal uses the same scope and refresh path as insertion.
            removeWatcher.Start();

            Global.Log.TraceOut();
        }

        //UCC Application monitoring

        /// <summary>
        ///  Method to start Lync from registry
        /// </summary>
        private void StartLyncFromRegistry()
        {
            object exePath = null;
            try
            {
                // Reads the current user's Run entries.
                using (RegistryKey RunKey = Registry.CurrentUser.OpenSubKey("Software\\\\Microsoft\\\\Windows\\\\CurrentVersion\\\\Run"))
                {
                    if (RunKey != null)
                    {
                        // The "Lync" value is started after removing the "/fromrunkey" switch.
                        exePath = RunKey.GetValue("Lync");
                        if (exePath != null)
                            Process.Start(exePath.ToString().Replace("/fromrunkey", "").Replace("\\", "\\\\").Trim());
                    }
                }
            }
            catch (Exception ex)
            {

                // Only when the error text says the file was not found is one retry made, with
                // every "15" in the path replaced by "16". Both the retry's error and the first
                // error are logged.
                if (ex.ToString().Contains("The system cannot find the file specified"))
                {
                    try
                    {
                        if (exePath != null)
                            Process.Start(exePath.ToString().Replace("/fromrunkey", "").Replace("\\", "\\\\").Replace("15", "16").Trim());
                    }
                    catch (Exception e)
                    {
                        Global.LogException(e);

                    }

                }
                Global.LogException(ex);

            }

        }

        /// <summary>
        /// System idle timer: reinstalls the keyboard hook after 2 minutes without input
        /// </summary>
        /// <param name="source"></param>
        /// <param name="e"></param>
        private void OnTimer(Object source, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                // GetLastInput measures time since the last user input; after two minutes or more,
                // the hook is reinstalled through the dispatcher.
                if(GetLastInput().TotalMinutes>=2)
                ReInstallHook();
            }
            catch (Exception ex)
            {
                Global.LogException(ex);
            }
        }
        private static TimeSpan GetLastInput()
        {

            WindowHooks.LASTINPUTINFO vLastInputInfo = new WindowHooks.LASTINPUTINFO();
            // GetLastInputInfo requires cbSize to be set to the struct size before the call.
            vLastInputInfo.cbSize = (uint)Marshal.SizeOf(vLastInputInfo);
            WindowHooks.GetLastInputInfo(ref vLastInputInfo);
            // Both values are milliseconds since boot. Example: TickCount 500000 and dwTime 380000
            // give 120000 ms, i.e. 2 minutes idle. Both wrap, TickCount into negative numbers after
            // about 24.9 days, so they are subtracted as unsigned 32-bit values.
            return TimeSpan.FromMilliseconds(unchecked((uint)Environment.TickCount - vLastInputInfo.dwTime));
        }

        #region ForAnySupportingApp - UCC - Monitoring -Starting - Terminating - Utilities
        /// <summary>
        /// Method to start generic UCC Client app
        /// </summary>
        /// <returns>True if successful</returns>
        private bool StartApplication()
        {
            try
            {
                // Waits 2 seconds before starting lync.exe by name; false means Process.Start
                // threw.
                Thread.Sleep(2000);// Wait for the application to close completely
                Process.Start("lync.exe");
                return true;
            }
            catch (Exception ex)
            {
                Global.LogException(ex);
                return false;
            }
        }

        /// <summary>
        /// Closes generic UCC Client app
        /// </summary>
        /// <param name="ProcessName"></param>
        private void ShutDownUCCApp(string ProcessName)
        {
            try
            {
                // Each matching process is handled in its own try, so one process that cannot be
                // killed does not stop the others.
                foreach (Process proc in Process.GetProcessesByName(ProcessName))
                {
                    try
                    {
                        // WaitForExit blocks until the killed process has really exited before the
                        // next one is handled.
                        proc.Kill();
                        proc.WaitForExit();
                    }
                    catch (Win32Exception w32ex)
                    {
                        Global.LogException(w32ex);
                    }
                    catch (InvalidOperationException ioex)
                    {
                        Global.LogException(ioex);
                    }
                }
            }
            catch (Exception ex)
            {
                Global.LogException(ex);
            }

        }

        /// <summary>
        /// Check for Ucc app process in taskmanager on starting and exiting
        /// </summary>
        private void WatchUCCClientAppAlive()
        {
            Global.Log.TraceIn();
            try
            {
                // One WMI watcher for creation and one for deletion of lync.exe.
                WatchForProcessStart("lync.exe");
                WatchForProcessEnd("lync.exe");
            }
            catch (Exception ex)
            {
                Global.LogException(ex);
            }
            Global.Log.TraceOut();
        }

        /// <summary>
        /// Method to monitor for Ucc App for its starting 
        /// </summary>
        /// <param name="processName"> name of UCC App</param>
        /// <returns> Watcher object</returns>

        private ManagementEventWatcher WatchForProcessStart(string processName)
        {
            Global.Log.TraceIn();
            // Backslashes and single quotes in the name are escaped for the WQL string literal,
            // and null becomes an empty name. "lync.exe" passes through unchanged.
            var queryString =
                "SELECT TargetInstance " +
                " FROM __InstanceCreationEvent " +
                "WITHIN  " + 10 +
                "  WHERE TargetInstance ISA 'Win32_Process' " +
                "   AND TargetInstance.Name = '" + (processName ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'") + "'";
            var watcher = new ManagementEventWatcher(@"\\.\root\CIMV2", queryString);
            watcher.EventArrived += ProcessStarted;
            watcher.Start();
            Global.Log.TraceOut();
            return watcher;
        }


        /// <summary>
        /// Event handler for UCC Process start
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ProcessStarted(object sender, EventArrivedEventArgs e)
        {
            Global.Log.TraceIn();
            try
            {
                // The running flag is set before the device check, so it is true even when no
                // device is present to trigger setup.
                UCCClientManager.Instance.IsLyncRunning = true;
                if (AccessoryHandler.ActiveAccessories.Count > 0 || UCCClientManager.Instance.IsElnoTroNotebookConnected ||UCCClientManager.Instance.IsUniteHub)
                {
                    InitializeLyncClient();
                }
            }
            catch (Exception ex)
            {
                Global.LogException(ex);
            }
            Global.Log.TraceOut();
        }

        private void InitializeLyncClient()
        {
            Global.Log.TraceIn();
            try
            {
                // InitializeUCCAdapter(true) returning false starts the 2 second retry timer;
                // WatchForLyncClient keeps trying until it succeeds.
                if (!UCCClientManager.Instance.InitializeUCCAdapter(true))
                {
                    SystemLyncCapabilityTimerClock.Start();
                }
                UCCClientManager.Instance.IsLyncRunning = true;

                // The global mic and the mic LED are unmuted unless the notebook is connected;
                // that case is handled through IsEncoreMicUsedInLync in ProcessEnded.
                if (!UCCClientManager.Instance.IsElnoTroNotebookConnected)
                {
                    CoreAudioHandler.Instance.GlobalUnMuteMic(true);
                    LEDHandler.Instance.UnMuteMicrophone(true);

                }
            }
            catch (Exception ex)
            {
                Global.LogException(ex);
            }
            Global.Log.TraceOut();
        }

        private void DisposeLyncClient()
        {

            Utilities.ClearingUCCLEDS(false);
            UCCClientManager.Instance.InitializeUCCAdapter(false);

        }

        /// <summary>
        /// Method to monitor for Ucc App for its termination 
        /// </summary>
        /// <param name="processName"> name of UCC App</param>
        /// <returns> Watcher object</returns>
        private ManagementEventWatcher WatchForProcessEnd(string processName)
        {
            string queryString =
               "SELECT TargetInstance " +
               " FROM __InstanceDeletionEvent " +
               "WITHIN  " + 10 +
               "  WHERE TargetInstance ISA 'Win32_Process' " +
               "   AND TargetInstance.Name = '" + (processName ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'") + "'";
            var watcher = new ManagementEventWatcher(@"\\.\root\CIMV2", queryString);
            watcher.EventArrived += ProcessEnded;
            watcher.Start();
            return watcher;
        }

        /// <summary>
        /// Event handler for UCC Process termination
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ProcessEnded(object sender, EventArrivedEventArgs e)
        {
            try
            {
                // Deletion fires for each lync.exe instance that ends, so cleanup waits until no
                // "lync" process is left.
                if (!Utilities.CheckProcessInTaskManager("lync"))
                {
                    UCCClientManager.Instance.DeleteLyncCalls();
                    UCCClientManager.Instance.IsLyncRunning = false;
                    // When the notebook is connected and its mic was in use, the flag is cleared
                    // and the saved mic state is restored.
                    if (UCCClientManager.Instance.IsElnoTroNotebookConnected && UCCClientManager.Instance.IsEncoreMicUsedInLync)
                    {
                        UCCClientManager.Instance.IsEncoreMicUsedInLync = false;
                        CoreAudioHandler.Instance.RestoreMicStatus();

                    }
                    // The adapter retry timer is stopped and the conversation count reset, so a
                    // later start begins fresh.
                    SystemLyncCapabilityTimerClock.Stop();
                    CallDetails.LyncClientConversationCount = 0;
                    if (AccessoryHandler.ActiveAccessories.Count > 0)
                    {
                        // Remember mute status
                        Utilities.PersistMuteState();
                    }
                }
            }
            catch (Exception ex)
            {
                // If cleanup throws partway, the LEDs are still cleared so they do not show a
                // stale call state.
                Utilities.ClearingUCCLEDS(false);
                Global.LogException(ex);

            }
        }

        /// <summary>
        /// Event handler for SystemLyncCapabilityTimer event
        /// Timer is set when Lync client is not enabled but when 
        /// UCC USB analog device is pluggedin or UCC host laptop is conected
        /// </summary>
        /// <param name="source"></param>
        /// <param name="e"></param>
        private void WatchForLyncClient(Object source, System.Timers.ElapsedEventArgs e)
        {
            Global.Log.TraceIn();
            // System.Timers can raise Elapsed again while an earlier tick is still running; the
            // lock serializes setup attempts.
            lock (this)
            {
                // The timer stops only on success; failures leave it retrying every 2 seconds.
                if (UCCClientManager.Instance.InitializeUCCAdapter(true))
                {
                    SystemLyncCapabilityTimerClock.Stop();
                }
            }
            Global.Log.TraceOut();
        }

        #endregion

        #region Notify Icon Methods

        private void SetNotifyIcon()
        {
            try
            {
                ExtendedNotifyIcon = new ExtendedNotifyIcon();
                // The icon is created hidden; ShowNotifyIcon switches its visibility later.
                ExtendedNotifyIcon.targetNotifyIcon.Text = "IXVEVO Unify";
                ExtendedNotifyIcon.targetNotifyIcon.Visible = false;
                // The icon is loaded from a pack URI resource inside the application assembly.
                Stream iconStream = Application.GetResourceStream(new Uri("pack://application:,,,/Images/RedOrb.ico")).Stream;
                ExtendedNotifyIcon.targetNotifyIcon.Icon = new Icon(iconStream);
            }
            catch (Exception ex)
            {
                Global.LogException(ex);
            }
        }

        private void ShowNotifyIcon(bool visible)
        {
            try
            {
                ExtendedNotifyIcon.targetNotifyIcon.Visible = visible;
            }
            catch (Exception ex)
            {
                Global.LogException(ex);
            }
        }
        #endregion


        #region - UCC App list to identify Supported Apps
        private void UCCAppsListLoad()
        {
            try
            {
                // A one-column table holds the installed programs whose display names match one of
                // three exact names.
                var applicationNames = new DataTable();
                applicationNames.Columns.Add(new System.Data.DataColumn("AppNames", typeof(string)));

                List<string> applicationsList = GetInstalledPrograms();
                applicationsList.Sort();
                foreach (string appName in applicationsList)
                {
                    if (appName == "Microsoft Lync 2010" || appName == "Microsoft Lync 2013" || appName == "Lync Basic")
                        applicationNames.Rows.Add(appName);
                }

                // A message is shown only when the first-checked name is missing and one of the
                // others is installed. The "Lync Basic" check comes first, so at most one message
                // appears.
                if (!CheckAppsInDatatable(applicationNames, "Microsoft Lync 2013"))
                {
                    if (CheckAppsInDatatable(applicationNames, "Lync Basic"))
                    {
                        MessageBox.Show("For a full Conferencing  experience, Microsoft Lync 2013 for Windows is necessary");
                        return;
                    }
                    if (CheckAppsInDatatable(applicationNames, "Microsoft Lync 2010"))
                    {
                        MessageBox.Show("For a full  Conferencing  experience, Microsoft Lync 2013 for Windows is necessary");
                        return;
                    }

                }
            }
            catch (Exception ex)
            {
                Global.LogException(ex); 
            }
        }

        private static IEnumerable<string> GetInstalledProgramsFromRegistry(RegistryView registryView)
        {
            var installedPrograms = new List<string>();
            try
            {
                // If the Uninstall key is missing, the null key throws and the catch returns an
                // empty list.
                using (RegistryKey rk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, registryView).OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall"))
                {
                    foreach (string skName in rk.GetSubKeyNames())
                    {
                        using (RegistryKey sk = rk.OpenSubKey(skName))
                        {
                            // Each visible subkey adds its DisplayName.
                            if (IsProgramVisible(sk)) installedPrograms.Add((string)sk.GetValue("DisplayName"));
                        }
                    }
                }
                return installedPrograms;
            }
            catch (Exception ex)
            {
                Global.LogException(ex);
                // What was read before the failure is kept, so the caller's AddRange still works.
                return installedPrograms;
            }
        }

        private static List<string> GetInstalledPrograms()
        {
            var installedPrograms = new List<string>();
            try
            {
                // The 32-bit and 64-bit views are merged; a program registered in both appears
                // twice, which the exact-match checks tolerate.
                installedPrograms.AddRange(GetInstalledProgramsFromRegistry(RegistryView.Registry32));
                installedPrograms.AddRange(GetInstalledProgramsFromRegistry(RegistryView.Registry64));
                return installedPrograms;
            }
            catch (Exception ex)
            {
                Global.LogException(ex);
                return null;
            }
        }

        private static bool IsProgramVisible(RegistryKey subkey)
        {
            var name = (string)subkey.GetValue("DisplayName");
            var releaseType = (string)subkey.GetValue("ReleaseType");
            var systemComponent = subkey.GetValue("SystemComponent");
            var parentName = (string)subkey.GetValue("ParentDisplayName");

            // An entry counts as visible only with a non-empty DisplayName and no ReleaseType or
            // ParentDisplayName. Any SystemComponent value at all, even 0, hides it.
            return
                            !string.IsNullOrEmpty(name)
                            && string.IsNullOrEmpty(releaseType)
                            && string.IsNullOrEmpty(parentName)
                            && systemComponent == null;
        }

        private bool CheckAppsInDatatable(DataTable appNamesData, string appName)
        {

            // The comparison is exact and case-sensitive.
            DataRow result = appNamesData.AsEnumerable().FirstOrDefault(x => x.Field<string>("AppNames") == appName);
            if (result != null)
            {
                return true;
            }
            return false;
        }
        #endregion
		
        #region SystemLockUnlock

        private void SystemEvents_SessionSwitch(object sender, SessionSwitchEventArgs e)
        {
            // Other switch reasons, such as logon or remote connect, leave IsSystemLocked
            // unchanged.
            if (e.Reason == SessionSwitchReason.SessionLock)
            {
                UCCClientManager.Instance.IsSystemLocked = true;
            }
            else if (e.Reason == SessionSwitchReason.SessionUnlock)
            {
                UCCClientManager.Instance.IsSystemLocked = false;
            }
        }

        #endregion
    }
}
