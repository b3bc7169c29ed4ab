/*
 * The app's user settings, saved through Settings.Default: the display name shown to receivers, start
 * projecting once connected, mute the PC's audio while projecting, close to the tray, the audio status
 * that new streams start with and the video quality. bookmarks, iplist, usernamelist and portlist are
 * the legacy favourites (each the XML of a string list) that MainViewModel.RestoreBookmark migrates
 * from the settings file; MainViewModel points the settings at that file with PortableSettingsProvider.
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

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string bookmarks
        {
            get { return (string)this["bookmarks"]; }
            set { this["bookmarks"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string iplist
        {
            get { return (string)this["iplist"]; }
            set { this["iplist"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string usernamelist
        {
            get { return (string)this["usernamelist"]; }
            set { this["usernamelist"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string portlist
        {
            get { return (string)this["portlist"]; }
            set { this["portlist"] = value; }
        }
    }
}
