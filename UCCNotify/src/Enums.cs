/// <summary>
/// Enumerations for communication client type, call state and external application, each member
/// with an explicit integer value.
/// </summary>
public enum UCCTypes
{
    LYNC = 1,
    None = 0,
}
public enum CallStatus
{
    ACTIVE = 1,
    HOLD = 2,
    RETRIEVE = 3,
    NONE = 0,
}
public enum ExternalApplications
{
    LYNC = 1,

    LYNCCALENDAR = 2,

    OUTLOOK = 3,

    OUTLOOKCONTACTS = 4
}
