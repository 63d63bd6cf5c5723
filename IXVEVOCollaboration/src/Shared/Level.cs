namespace IXVEVO.Mobile.Shared
{
    /// <summary>
    /// Log levels, lowest first: a listener writes the entries at or above its minimum level.
    /// </summary>
    public enum Level { Debug, Verbose, Information, Error }
}
