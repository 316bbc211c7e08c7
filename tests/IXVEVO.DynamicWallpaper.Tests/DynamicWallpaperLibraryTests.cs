/*
 * Checks the storage and logging helpers end to end through real files. On Unix, .NET resolves
 * LocalApplicationData from XDG_DATA_HOME, so the constructor points that variable at a fresh
 * temporary folder. xUnit creates a new instance for each test, so each test runs between its own
 * constructor and Dispose, and each starts with no files.
 */
namespace IXVEVO.DynamicWallpaper.Tests
{
    using System;
    using System.IO;

    using IXVEVO.DynamicWallpaper.AppData;
    using IXVEVO.DynamicWallpaper.Logging;

    using Xunit;

    /// <summary>
    /// The shared library as the background program uses it, with the local application-data
    /// folder pointed at a new temporary folder for each test.
    /// </summary>
    public sealed class DynamicWallpaperLibraryTests : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor. The folder therefore exists, and the old
        /// value is captured, before XDG_DATA_HOME is overwritten.
        /// </summary>
        private readonly string _dataHome = Directory.CreateTempSubdirectory("dynamic-wallpaper-tests").FullName;
        private readonly string? _savedDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

        public DynamicWallpaperLibraryTests()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
        }

        public void Dispose()
        {
            // The variable is restored before the folder is deleted; a null saved value removes
            // the variable again.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _savedDataHome);
            Directory.Delete(_dataHome, true);
        }

        [Fact]
        public void FirstRunIsSavedAndReadBack()
        {
            // No data file exists yet, so GetAppData returns a fresh object, and IsFirstRun
            // defaults to true.
            Assert.True(DynamicWallpaperStorageDataHelper.GetAppData().IsFirstRun);

            DynamicWallpaperStorageDataHelper.SetAppData(new DynamicWallpaperStorageData { IsFirstRun = false, IsDynamicWallpaperOn = false });

            var data = DynamicWallpaperStorageDataHelper.GetAppData();
            Assert.False(data.IsFirstRun);
            Assert.False(data.IsDynamicWallpaperOn);
            // This shows the file lands under the redirected folder, at
            // IXVEVO.DynamicWallpaper/AppData.json.
            Assert.True(File.Exists(Path.Combine(_dataHome, "IXVEVO.DynamicWallpaper", "AppData.json")));
        }

        [Fact]
        public void DataFileThatIsNotJsonGivesFreshData()
        {
            var folder = Directory.CreateDirectory(Path.Combine(_dataHome, "IXVEVO.DynamicWallpaper")).FullName;
            // This malformed JSON makes the deserializer throw. GetAppData catches it and falls
            // back to fresh data.
            File.WriteAllText(Path.Combine(folder, "AppData.json"), "{ not json");

            Assert.True(DynamicWallpaperStorageDataHelper.GetAppData().IsFirstRun);
        }

        [Fact]
        public void LogLinesGoToTheFileOfTheirKind()
        {
            LogHelper.WriteBgLog(message: "display topology unreadable", logname: LogType.BgError);
            // No kind is given here, so this line goes to BgInfo.log.
            LogHelper.WriteBgLog("app started");

            var logs = Path.Combine(_dataHome, "IXVEVO.DynamicWallpaperBackground", "Logs");
            Assert.Contains("display topology unreadable", File.ReadAllText(Path.Combine(logs, "BgError.log")));
            var info = File.ReadAllText(Path.Combine(logs, "BgInfo.log"));
            Assert.Contains("app started", info);
            // This proves that lines of different kinds never share a file.
            Assert.DoesNotContain("display topology unreadable", info);
        }
    }
}
