/*
 * Win32 declarations for watching the registry: predefined root key handles, notification filter
 * flags, and P/Invoke entry points in Advapi32, Kernel32 and user32. RegNotifyChangeKeyValue needs
 * a key opened through RegOpenKeyEx with notify access, and KEY_READ includes that access. With
 * fAsynchronous set to true, the call returns at once and later signals an event made by
 * CreateEvent. WaitForSingleObject blocks on that event, and SetEvent can signal it early to
 * release the wait.
 */
using System;
using System.Runtime.InteropServices;

namespace UCCNotify.UCCUtilities
{
    /// <summary>
    /// These are the predefined key handle values; cast to IntPtr, they serve as hKey for
    /// RegOpenKeyEx.
    /// </summary>
    public enum RegistryRoots : uint
    {
        HKEY_CLASSES_ROOT = 0x80000000,
        HKEY_CURRENT_USER = 0x80000001,
        HKEY_LOCAL_MACHINE = 0x80000002,
        HKEY_USERS = 0x80000003,
        HKEY_CURRENT_CONFIG = 0x80000005,
    }

    /// <summary>
    /// Combine flags with bitwise OR to form dwNotifyFilter; for example, NAME | LAST_SET gives 0x5
    /// and reports both subkey changes and value writes.
    /// </summary>
    public enum RegistryNotifyAttributes : uint
    {
        REG_NOTIFY_CHANGE_NAME = 0x00000001,     // create or delete (child)
        REG_NOTIFY_CHANGE_ATTRIBUTES = 0x00000002,
        REG_NOTIFY_CHANGE_LAST_SET = 0x00000004, // time stamp
        REG_NOTIFY_CHANGE_SECURITY = 0x00000008,
    }

    #region win32 interop

    internal static class WindowsApi
    {
        public const int KEY_READ = (0x20019); // ((STANDARD_RIGHTS_READ |KEY_QUERY_VALUE | KEY_ENUMERATE_SUB_KEYS | KEY_NOTIFY) & (~SYNCHRONIZE))
        /// <summary>
        /// OR this into samDesired to open the 64-bit registry view from a 32-bit process.
        /// </summary>
        public const int KEY_WOW64_64KEY = (0x0100);

        // win32 api definitions
        [DllImport("Advapi32.dll", EntryPoint = "RegNotifyChangeKeyValue")]
        public static extern uint RegNotifyChangeKeyValue(IntPtr hKey, bool bWatchSubtree, int dwNotifyFilter, IntPtr hEvent, bool fAsynchronous);

        /// <summary>
        /// Returns zero on success; a handle returned in phkResult has to be released with
        /// RegCloseKey.
        /// </summary>
        [DllImport("Advapi32.dll", EntryPoint = "RegOpenKeyEx")]
        public static extern uint RegOpenKeyEx(IntPtr hKey, string lpSubKey, int ulOptions, int samDesired, out IntPtr phkResult);

        [DllImport("Advapi32.dll", EntryPoint = "RegCloseKey")]
        public static extern uint RegCloseKey(IntPtr hKey);

        [DllImport("Kernel32.dll", EntryPoint = "WaitForSingleObject")]
        public static extern uint WaitForSingleObject(IntPtr hHandle, [MarshalAs(UnmanagedType.U4)] uint dwMilliseconds);
        
        /// <summary>
        /// Returns IntPtr.Zero on failure; bManualReset decides whether the event stays signaled
        /// after a wait completes.
        /// </summary>
        [DllImport("Kernel32.dll", EntryPoint = "CreateEvent", CharSet = CharSet.Unicode)]
        public static extern IntPtr CreateEvent(IntPtr lpEventAttributes, bool bManualReset, bool bInitialState, [MarshalAs(UnmanagedType.LPWStr)] string lpName);

        [DllImport("Kernel32.dll", EntryPoint = "SetEvent")]
        public static extern bool SetEvent(IntPtr hEvent);

        [DllImport("user32.dll", EntryPoint = "SendMessage")]
        private static extern int SendMessage(IntPtr hWnd, uint wMsg, UIntPtr wParam, IntPtr lParam);

        /// <summary>
        /// WaitForSingleObject returns this value when the handle is signaled, and INFINITE waits
        /// with no timeout.
        /// </summary>
        public const uint WAIT_OBJECT_0 = 0; // win32api wait return value
        public const uint INFINITE = 0xFFFFFFFF;
    }

    #endregion
}
