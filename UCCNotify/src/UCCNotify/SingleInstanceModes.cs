/*
 * Names two single-instance modes, NotInited and ForEveryUser, implicitly numbered zero and one.
 */
namespace UCCNotify
{
    public enum SingleInstanceModes
    {
        NotInited,
        ForEveryUser
    }
}
