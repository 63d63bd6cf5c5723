/*
 * Fixed English labels for the monitor and program sharing choices; each property returns a
 * literal on every read, with nothing loaded or cached.
 */
namespace QualaLio.Strings
{
    /// <summary>
    /// Labels of the sharing choice.
    /// </summary>
    public static class Strings
    {
        public static string ShareAllMonitorsLabel { get { return "Share all monitors"; } }

        /// <summary>
        /// The one-monitor label with no placeholder.
        /// </summary>
        public static string SharePrimaryMonitorLabel { get { return "Share primary monitor"; } }

        /// <summary>
        /// {0} is the monitor's number.
        /// </summary>
        public static string ShareSecondaryMonitorLabel { get { return "Share monitor {0}"; } }

        public static string ShareDesktopLabel { get { return "Share desktop"; } }

        public static string ShareProgramsLabel { get { return "Share programs..."; } }

        public static string Cancel { get { return "Cancel"; } }
    }
}
