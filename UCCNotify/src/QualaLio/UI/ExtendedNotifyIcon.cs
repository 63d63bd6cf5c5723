using System.Windows.Forms;

namespace QualaLio.UI
{
    /// <summary>
    /// The program's tray icon; it starts hidden.
    /// </summary>
    public class ExtendedNotifyIcon
    {
        public NotifyIcon targetNotifyIcon = new NotifyIcon() { Visible = false };
    }
}
