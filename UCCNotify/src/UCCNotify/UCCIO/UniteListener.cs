/*
 * Reports whether a meeting is available from an Int32 value under a current-user registry key,
 * read through the 64-bit registry view. It raises MeetingAvailabilityChanged whenever a
 * RegistryWatcher sees that key change. The event carries no data, so handlers read
 * MeetingAvailable to get the new state, which reopens the key on every read.
 */
using System;
using Microsoft.Win32;
using UCCNotify.UCCUtilities;

namespace UCCNotify.UCCIO
{
    public class UniteListener
    {
        public static string UNITE_MEETINGINFO_REGKEY       = @"SOFTWARE\Intel\Unite\S4BPlugin\MeetingInfo";
        public static string REGKEY_NAME_MEETINGAVAILABLE   = "MeetingAvailable";

        private RegistryWatcher UniteRegWatcher;

        public bool MeetingAvailable
        {
            get
            {
                using RegistryKey Key = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64).OpenSubKey(UNITE_MEETINGINFO_REGKEY);
                if (Key == null)
                {
                    Global.Log.Verbose("Could not open registry key.");
                    return false;
                }
                Object Value = Key.GetValue(REGKEY_NAME_MEETINGAVAILABLE);
                if (Value == null || Value.GetType() != typeof(Int32))
                {
                    Global.Log.Verbose("Could not read registry value.");
                    return false;
                }
                // Only an Int32 equal to 1 means available. Zero, any other number, a missing key
                // or value, or a value of another type all give false.
                return 1 == (Int32)Value;

            }
        }

        /// <summary>
        /// Create an UniteListener. This sets the current state of the MeetingAvailable property and
        /// is monitoring the value for changes.
        /// </summary>
        public UniteListener()
        {
            using RegistryKey Key = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64).OpenSubKey(UNITE_MEETINGINFO_REGKEY);
            // A missing key is only logged; the watcher is still created and started on that path.
            if (Key == null)
            {
                Global.Log.Verbose("Unite Registry Key does not exist.");
            }
            UniteRegWatcher = new RegistryWatcher(RegistryRoots.HKEY_CURRENT_USER, UNITE_MEETINGINFO_REGKEY, true);
            UniteRegWatcher.RegistryChanged += new RegistryWatcher.RegistryChangedEventHandler(this.RegistryChanged);
            UniteRegWatcher.Start();
        }

        /// <summary>
        /// Stops the watcher when the garbage collector finalizes the listener.
        /// </summary>
        ~UniteListener()
        {
            UniteRegWatcher.Stop();
        }

        private void RegistryChanged()
        {
            MeetingAvailabilityChanged();
        }

        /// <summary>
        /// The empty default delegate lets RegistryChanged raise the event when there are no
        /// subscribers.
        /// </summary>
        public event MeetingAvailabilityChangedEventHandler MeetingAvailabilityChanged = delegate { };

        public delegate void MeetingAvailabilityChangedEventHandler();
    }
}
