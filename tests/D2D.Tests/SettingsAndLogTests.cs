/*
 * Round-trips the settings file and checks the session log. One test saves window, column,
 * recent-device and analytics settings and reads them into a fresh object. Another writes a file
 * with a foreign root and expects the defaults to stay. The third writes through the shared logger
 * and reads the log file back. All three depend on AppData pointing at the temp folder before
 * Utils or SimpleLogger first read it.
 */
using System;
using System.IO;
using Disc2Device.Helper;
using Xunit;

namespace D2D.Tests
{
    [Collection("AppData")]
    public class SettingsAndLogTests
    {
        /// <summary>
        /// Reading this field runs AppDataFolder's static setup before any settings or log path is
        /// built.
        /// </summary>
        private readonly string _appData = AppDataFolder.Path;

        [Fact]
        public void SettingsSavedAtCloseAreReadAtTheNextStart()
        {
            var saved = new D2DSettings();
            saved.MainWindowSettings.MainWindowWidth = 1024;
            saved.MainWindowSettings.MainWindowHeight = 700;
            saved.MainWindowSettings.MainWindowLeft = 15;
            saved.MainWindowSettings.MainWindowTop = 30;
            saved.AudioColumnsSettings.TitleColumnWidth = 5.5;
            saved.VideoColumnsSettings.LanguagesColumnWidth = 2.5;
            saved.RecentDestDevicesSettings.RecentDestDevicesUniqueIDs.Add(7);
            saved.RecentDestDevicesSettings.RecentDestDevicesUniqueIDs.Add(3);
            saved.RecentDestDevicesSettings.RecentDestDevicesUniqueIDs.Add(11);
            // Move(2, 0) turns 7, 3, 11 into 11, 7, 3, so the assert after loading shows that the
            // order is saved, not just the set of IDs.
            saved.RecentDestDevicesSettings.RecentDestDevicesUniqueIDs.Move(2, 0);
            saved.GAnalyzeSettings.ClientId = "client-1";
            saved.Save();

            var loaded = new D2DSettings();
            // Load reports true when it finds and reads the file that Save wrote under
            // Utils.UserSettingsPath.
            Assert.True(loaded.Load());

            Assert.True(loaded.MainWindowSettings.IsLoaded);
            Assert.Equal(1024, loaded.MainWindowSettings.MainWindowWidth);
            Assert.Equal(700, loaded.MainWindowSettings.MainWindowHeight);
            Assert.Equal(15, loaded.MainWindowSettings.MainWindowLeft);
            Assert.Equal(30, loaded.MainWindowSettings.MainWindowTop);
            Assert.Equal(5.5, loaded.AudioColumnsSettings.TitleColumnWidth);
            Assert.Equal(2.5, loaded.VideoColumnsSettings.LanguagesColumnWidth);
            Assert.Equal(new[] { 11, 7, 3 }, loaded.RecentDestDevicesSettings.RecentDestDevicesUniqueIDs);
            Assert.Equal(saved.RecentDestDevicesSettings.Count, loaded.RecentDestDevicesSettings.Count);
            Assert.Equal("client-1", loaded.GAnalyzeSettings.ClientId);
        }

        [Fact]
        public void ASettingsFileWithAnotherRootLeavesTheDefaults()
        {
            // The settings folder may not exist yet if no test has saved before this one, so it is
            // created first.
            Directory.CreateDirectory(Path.GetDirectoryName(Utils.UserSettingsPath));
            // The file holds a MainWindowSettings element, but under the root Other. Load must
            // ignore it: IsLoaded stays false and the width keeps the value a new D2DSettings
            // gets.
            File.WriteAllText(Utils.UserSettingsPath, "<Other><MainWindowSettings Width=\"5\" /></Other>");

            var loaded = new D2DSettings();
            loaded.Load();

            Assert.False(loaded.MainWindowSettings.IsLoaded);
            Assert.Equal(new D2DSettings().MainWindowSettings.MainWindowWidth, loaded.MainWindowSettings.MainWindowWidth);
            Assert.False(loaded.RecentDestDevicesSettings.IsLoaded);
        }

        [Fact]
        public void TheSessionLogHoldsTheLinesAndTheExceptionDetails()
        {
            SimpleLogger.Instance.WriteLine("Started");
            try
            {
                throw new InvalidOperationException("disc gone", new IOException("read failed"));
            }
            catch (Exception ex)
            {
                SimpleLogger.Instance.WriteException(ex);
            }

            string log = Path.Combine(_appData, @"Ellemex\Ellemex 2016\Ellemex Disc2Device", "D2DLastSession.log");
            string text;
            // Opening with FileShare.ReadWrite lets the read succeed even while the logger still
            // has the file open for writing.
            using (var stream = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
            {
                text = reader.ReadToEnd();
            }
            Assert.Contains("Started", text);
            Assert.Contains("System.InvalidOperationException", text);
            Assert.Contains("Message: disc gone", text);
            // The inner exception is written after the outer one with an "Inner exception:"
            // prefix, so both types show up in the log.
            Assert.Contains("Inner exception: An unhandled exception: System.IO.IOException", text);
        }
    }
}
