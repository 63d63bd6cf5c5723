/*
 * Plain data record for one queued call, filled by CallQueueManager; ConversationObject holds the
 * client conversation as object and is matched by reference when entries are found or removed.
 */
using System;

namespace UCCNotify.UCCCore
{
    public class ConversationDetails
    {
        public string ConversationID
        { get; set; }

        public UCCTypes UccType
        { get; set; }

        public object ConversationObject
        { get; set; }

        public string ParticipantName
        { get; set; }

        public string CallStatus
        { get; set; }

        public string ImagePathForCallStatus
        { get; set; }

        public DateTime CallAddedTime
        { get; set; }

        public string ParticipantAddress
        { get; set; }
    }
}
