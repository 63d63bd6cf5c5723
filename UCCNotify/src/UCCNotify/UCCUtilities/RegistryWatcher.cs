using System;
using System.Threading;

namespace UCCNotify.UCCUtilities
{
    /// <summary>
    /// Raises RegistryChanged on a background thread whenever a value or subkey under the watched
    /// key changes. A key that does not exist yet is looked for again every second, and its
    /// appearance counts as a change.
    /// </summary>
    public class RegistryWatcher
    {
        public delegate void RegistryChangedEventHandler();

        public event RegistryChangedEventHandler RegistryChanged;

        private readonly RegistryRoots Root;
        private readonly string SubKey;
        private readonly bool WatchSubtree;
        private IntPtr NotifyEvent = IntPtr.Zero;
        private volatile bool Running = false;

        public RegistryWatcher(RegistryRoots root, string subKey, bool watchSubtree)
        {
            Root = root;
            SubKey = subKey;
            WatchSubtree = watchSubtree;
        }

        public void Start()
        {
            Global.Log.TraceIn();
            try
            {
                NotifyEvent = WindowsApi.CreateEvent(IntPtr.Zero, false, false, null);
                Running = true;
                new Thread(Watch) { IsBackground = true }.Start();
            }
            catch (Exception ex)
            {
                Global.LogException(ex);
            }
            Global.Log.TraceOut();
        }

        /// <summary>
        /// Wakes the watching thread, which then closes the key and ends.
        /// </summary>
        public void Stop()
        {
            Running = false;
            try
            {
                if (NotifyEvent != IntPtr.Zero)
                {
                    WindowsApi.SetEvent(NotifyEvent);
                }
            }
            catch (Exception ex)
            {
                Global.LogException(ex);
            }
        }

        private void Watch()
        {
            IntPtr hKey = IntPtr.Zero;
            bool keyMissing = false;
            try
            {
                while (Running)
                {
                    if (hKey == IntPtr.Zero)
                    {
                        // Predefined roots are sign-extended handles, hence the cast through int.
                        if (WindowsApi.RegOpenKeyEx(new IntPtr(unchecked((int)Root)), SubKey, 0, WindowsApi.KEY_READ | WindowsApi.KEY_WOW64_64KEY, out hKey) != 0)
                        {
                            hKey = IntPtr.Zero;
                            keyMissing = true;
                            WindowsApi.WaitForSingleObject(NotifyEvent, 1000);
                            continue;
                        }
                        if (keyMissing)
                        {
                            keyMissing = false;
                            RegistryChanged?.Invoke();
                        }
                    }

                    // A key deleted while watched (its deletion was already signalled) fails to
                    // re-arm; it is then opened anew.
                    if (WindowsApi.RegNotifyChangeKeyValue(hKey, WatchSubtree, (int)(RegistryNotifyAttributes.REG_NOTIFY_CHANGE_NAME | RegistryNotifyAttributes.REG_NOTIFY_CHANGE_LAST_SET), NotifyEvent, true) != 0)
                    {
                        WindowsApi.RegCloseKey(hKey);
                        hKey = IntPtr.Zero;
                        continue;
                    }

                    if (WindowsApi.WaitForSingleObject(NotifyEvent, WindowsApi.INFINITE) == WindowsApi.WAIT_OBJECT_0 && Running)
                    {
                        RegistryChanged?.Invoke();
                    }
                }
            }
            catch (Exception ex)
            {
                Global.LogException(ex);
            }
            finally
            {
                if (hKey != IntPtr.Zero)
                {
                    WindowsApi.RegCloseKey(hKey);
                }
            }
        }
    }
}
