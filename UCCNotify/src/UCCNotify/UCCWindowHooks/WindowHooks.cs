/*
 * Declares the Win32 functions this code calls to find windows by class or title, read a window's
 * text and owning thread and process, move focus and show windows, simulate key presses and read
 * when the user last gave input. None of it holds logic of its own.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace UCCNotify.UCCWindowHooks
{
    /// <summary>
    /// The user32 and kernel32 calls used to find, focus and type into other windows.
    /// </summary>
    public static class WindowHooks
    {
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        /// <summary>
        /// Returns the owning thread id and writes the owning process id to the out parameter.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

        [DllImport("user32.dll")]
        public static extern IntPtr GetWindow(IntPtr hWnd, uint uCmd);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern int GetWindowTextLength(IntPtr hWnd);

        /// <summary>
        /// Copies at most nMaxCount characters including the terminator, so the buffer needs the
        /// GetWindowTextLength result plus one.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

        [DllImport("kernel32.dll")]
        public static extern uint GetCurrentThreadId();

        [DllImport("user32.dll")]
        public static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        public static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool fAttach);

        [DllImport("user32.dll")]
        public static extern bool AllowSetForegroundWindow(int dwProcessId);

        [DllImport("user32.dll")]
        public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// dwFlags 0 presses the key; KEYEVENTF_KEYUP (2) releases it.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, UIntPtr dwExtraInfo);

        [StructLayout(LayoutKind.Sequential)]
        public struct LASTINPUTINFO
        {
            /// <summary>
            /// Must be set to the struct's size, 8 bytes, before GetLastInputInfo is called.
            /// </summary>
            public uint cbSize;
            /// <summary>
            /// Tick count of the last input, in milliseconds since boot.
            /// </summary>
            public uint dwTime;
        }

        /// <summary>
        /// Idle time is the current tick count minus dwTime, for example 50000 - 20000 = 30
        /// seconds.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);
    }
}
