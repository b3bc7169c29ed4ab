/*
 * The app's user settings, saved through Settings.Default: the display name shown to receivers, start
 * projecting once connected, mute the PC's audio while projecting, close to the tray, the audio status
 * that new streams start with and the video quality. MainViewModel points them at its settings file
 * with PortableSettingsProvider; the legacy favourites in that file, under this class's name,
 * RestoreBookmark reads from the XML itself.
 */
using System.Configuration;

namespace garvafen.Properties
{
    internal sealed class Settings : ApplicationSettingsBase
    {
        private static Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        // Empty means not set: SettingViewModel fills it with the account's name.
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string displayedname
        {
            get { return (string)this["displayedname"]; }
            set { this["displayedname"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool autoproject
        {
            get { return (bool)this["autoproject"]; }
            set { this["autoproject"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool muteaudio
        {
            get { return (bool)this["muteaudio"]; }
            set { this["muteaudio"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool closetotray
        {
            get { return (bool)this["closetotray"]; }
            set { this["closetotray"] = value; }
        }

        // True: new streams start with their audio on (not muted).
        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool startup_audio_status
        {
            get { return (bool)this["startup_audio_status"]; }
            set { this["startup_audio_status"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public int videoquality
        {
            get { return (int)this["videoquality"]; }
            set { this["videoquality"] = value; }
        }
    }
}
