namespace IXVEVO.DynamicWallpaper.AppData
{
    /// <summary>
    /// The state that the dynamic wallpaper keeps between runs.
    /// </summary>
    public class DynamicWallpaperStorageData
    {
        /// <summary>
        /// True until the first run of a new installation has been saved.
        /// </summary>
        public bool IsFirstRun { get; set; } = true;

        /// <summary>
        /// Whether the dynamic wallpaper is on.
        /// </summary>
        public bool IsDynamicWallpaperOn { get; set; }
    }
}
