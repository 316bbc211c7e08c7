namespace IXVEVO.DynamicWallpaper.AppData
{
    using System;
    using System.IO;

    using IXVEVO.DynamicWallpaper.Logging;

    using Newtonsoft.Json;

    /// <summary>
    /// Reads and writes <see cref="DynamicWallpaperStorageData"/> as a JSON file in the local
    /// application data folder IXVEVO.DynamicWallpaper.
    /// </summary>
    public static class DynamicWallpaperStorageDataHelper
    {
        private static readonly object SyncRoot = new object();

        private static string DataFilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "IXVEVO.DynamicWallpaper", "AppData.json");

        /// <summary>
        /// Returns the saved data, or fresh data (a first run) when there is no file or it can't
        /// be read.
        /// </summary>
        public static DynamicWallpaperStorageData GetAppData()
        {
            try
            {
                lock (SyncRoot)
                {
                    var path = DataFilePath;
                    if (File.Exists(path))
                    {
                        return JsonConvert.DeserializeObject<DynamicWallpaperStorageData>(File.ReadAllText(path))
                            ?? new DynamicWallpaperStorageData();
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.WriteBgLog(message: "Cannot read app data, using fresh data: " + ex, logname: LogType.BgWarn);
            }

            return new DynamicWallpaperStorageData();
        }

        /// <summary>
        /// Saves the data; a failure is logged, not thrown.
        /// </summary>
        public static void SetAppData(DynamicWallpaperStorageData data)
        {
            try
            {
                lock (SyncRoot)
                {
                    var path = DataFilePath;
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                    File.WriteAllText(path, JsonConvert.SerializeObject(data, Formatting.Indented));
                }
            }
            catch (Exception ex)
            {
                LogHelper.WriteBgLog(message: "Cannot save app data: " + ex, logname: LogType.BgError);
            }
        }
    }
}
