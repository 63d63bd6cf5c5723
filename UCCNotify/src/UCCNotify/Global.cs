using System;
using IXVEVO.Mobile.Shared;

namespace UCCNotify
{
    /// <summary>
    /// The program's log is the collaboration library's: both write through the one hpLog that
    /// IXVEVO.Collaboration.Global sets up on first use.
    /// </summary>
    internal static class Global
    {
        public static hpLog Log
        {
            get { return IXVEVO.Collaboration.Global.Log; }
        }

        public static void LogException(Exception ex)
        {
            IXVEVO.Collaboration.Global.LogException(ex);
        }
    }
}
