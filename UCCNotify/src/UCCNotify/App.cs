using System;
using System.Threading;
using System.Windows;
using WpfXamlPopup;

namespace UCCNotify
{
    /// <summary>
    /// The program's start: logging first, one instance for every user, then the notifier window,
    /// which hides itself and does all the work while the dispatcher runs.
    /// </summary>
    public class App : Application
    {
        [STAThread]
        public static void Main()
        {
            Global.Log.TraceIn();
            using (Mutex instanceMutex = AcquireSingleInstance(SingleInstanceModes.ForEveryUser))
            {
                if (instanceMutex == null)
                {
                    Global.Log.TraceOut("Another instance is running");
                    return;
                }

                App app = new App() { ShutdownMode = ShutdownMode.OnExplicitShutdown };
                app.Startup += (sender, e) => app.MainWindow = new MainNotifyWindow();
                app.Run();
            }
            Global.Log.TraceOut();
        }

        /// <summary>
        /// ForEveryUser takes a machine-wide name, so a second user's session finds the first
        /// instance too; otherwise the name is per session. Returns null when another instance
        /// holds it, also when that is another user's and this one may not open it.
        /// </summary>
        private static Mutex AcquireSingleInstance(SingleInstanceModes mode)
        {
            string name = (mode == SingleInstanceModes.ForEveryUser ? @"Global\" : @"Local\") + "UCCNotify.SingleInstance";
            bool createdNew;
            Mutex mutex;
            try
            {
                mutex = new Mutex(true, name, out createdNew);
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
            if (!createdNew)
            {
                mutex.Dispose();
                return null;
            }
            return mutex;
        }
    }
}
