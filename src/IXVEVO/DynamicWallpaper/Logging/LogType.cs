namespace IXVEVO.DynamicWallpaper.Logging
{
    /// <summary>
    /// The kinds of log line; each kind is written to a file of its own name.
    /// </summary>
    public enum LogType
    {
        BgInfo,
        BgWarn,
        BgError,
        Exception,
    }
}
