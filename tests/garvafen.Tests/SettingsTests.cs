/*
 * The user settings as MainViewModel configures them: kept in the portable settings file and read
 * back after a reload and by a new settings object, as after a restart.
 */
using System;
using System.IO;
using Bluegrams.Application;
using Xunit;

namespace garvafen.Tests
{
    /// <summary>
    /// The constructor points the provider's static directory and file name at a fresh temp folder
    /// before the test applies the provider.
    /// </summary>
    public class SettingsTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "garvafen-settings-" + Guid.NewGuid().ToString("N"));

        public SettingsTests()
        {
            Directory.CreateDirectory(_dir);
            // This is static, so it holds for every settings object the provider is applied to
            // afterwards.
            PortableSettingsProviderBase.SettingsDirectory = _dir;
            PortableSettingsProvider.SettingsFileName = "setting.config";
        }

        public void Dispose()
        {
            // The recursive delete removes setting.config along with the folder.
            Directory.Delete(_dir, true);
        }

        [Fact]
        public void SavedSettingsSurviveAReloadAndARestart()
        {
            Properties.Settings settings = Properties.Settings.Default;
            // Applying the provider makes Save write setting.config in this folder.
            PortableSettingsProvider.ApplyProvider(settings);
            settings.displayedname = "Room PC";
            settings.closetotray = true;
            settings.startup_audio_status = false;
            settings.videoquality = 3;
            settings.Save();

            settings.displayedname = "not saved";
            // Reload reads the file again, so the unsaved value is lost.
            settings.Reload();
            Assert.Equal("Room PC", settings.displayedname);

            // A second settings object reading the same file stands for a fresh start of the app.
            Properties.Settings restarted = new Properties.Settings();
            PortableSettingsProvider.ApplyProvider(restarted);
            Assert.Equal("Room PC", restarted.displayedname);
            Assert.True(restarted.closetotray);
            Assert.False(restarted.startup_audio_status);
            Assert.Equal(3, restarted.videoquality);
        }
    }
}
