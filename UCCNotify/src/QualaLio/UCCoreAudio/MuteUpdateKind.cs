/*
 * Names two mute update kinds, Default and FromHidInUse, implicitly numbered zero and one.
 */
namespace QualaLio.UCCoreAudio
{
    public enum MuteUpdateKind
    {
        Default,
        FromHidInUse
    }
}
