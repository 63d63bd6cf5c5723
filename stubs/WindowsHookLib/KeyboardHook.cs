// Stand-in for WindowsHookLib (Windows' global low-level keyboard hook), which cannot be installed
// here: installing and removing do nothing, and no key event is raised.
using System;
using System.Windows.Forms;

namespace WindowsHookLib
{
    public class KeyboardHook : IDisposable
    {
#pragma warning disable CS0067 // no global key press reaches this process
        public event KeyEventHandler KeyDown;

        public event KeyEventHandler KeyUp;
#pragma warning restore CS0067

        public void InstallHook()
        {
        }

        public void RemoveHook()
        {
        }

        public void Dispose()
        {
            RemoveHook();
        }
    }
}
