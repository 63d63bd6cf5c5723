namespace UCCNotify.UCCUtilities
{
    /// <summary>
    /// Call state shared by the adapter, the client manager and the lights.
    /// </summary>
    public static class CallDetails
    {
        /// <summary>
        /// Number of conversations the client had when the adapter connected.
        /// </summary>
        public static int LyncClientConversationCount = 0;

        /// <summary>
        /// True while no own share is running.
        /// </summary>
        public static bool IsSharingDisconnected = true;

        public static bool IsAcceptKeyPressed = false;
        public static bool IsDeclineKeyPressed = false;
        public static bool IsAcceptOrDeclineKeyPressed = false;
        public static string SelectedConversationID = string.Empty;
        public static UCCTypes SelectedUccType = UCCTypes.None;
        public static object SelectedConversationObject = null;
        public static string SelectedParticipantName = string.Empty;
        public static string SelectedImagePath = string.Empty;
        public static bool BringDefaultApplication = false;
    }
}
