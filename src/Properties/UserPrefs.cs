/*
 * Keeps six user-scoped settings. Each property reads and writes the base class's store under its
 * own name. Until a value is saved, a property gives the value in its DefaultSettingValue
 * attribute. Default is one shared instance, wrapped by Synchronized so that calls from different
 * threads are serialized.
 */
using System.Configuration;

namespace SoundBiteClient.Properties
{
    /// <summary>
    /// The user's preferences, edited in the preferences window and kept between runs by Save.
    /// </summary>
    internal sealed class UserPrefs : ApplicationSettingsBase
    {
        private static UserPrefs defaultInstance = ((UserPrefs)(ApplicationSettingsBase.Synchronized(new UserPrefs())));

        public static UserPrefs Default
        {
            get { return defaultInstance; }
        }

        /// <summary>
        /// SBSearch.search replaces %a with the seed's artist, %t with its name and %n with the
        /// number of tracks found. With this default, a seed "Song A" by "Art1" gives "Like Song A
        /// by Art1".
        /// </summary>
        [UserScopedSetting()]
        [DefaultSettingValue("Like %t by %a")]
        public string playlistname
        {
            get { return ((string)(this["playlistname"])); }
            set { this["playlistname"] = value; }
        }

        /// <summary>
        /// This is how many tracks SBSearch asks the analysis service for; the playlist gets as
        /// many locations as the service sends back, which may be fewer.
        /// </summary>
        [UserScopedSetting()]
        [DefaultSettingValue("20")]
        public int ntracks
        {
            get { return ((int)(this["ntracks"])); }
            set { this["ntracks"] = value; }
        }

        [UserScopedSetting()]
        [DefaultSettingValue("False")]
        public bool excludeSeedArtist
        {
            get { return ((bool)(this["excludeSeedArtist"])); }
            set { this["excludeSeedArtist"] = value; }
        }

        [UserScopedSetting()]
        [DefaultSettingValue("False")]
        public bool excludeSeedAlbum
        {
            get { return ((bool)(this["excludeSeedAlbum"])); }
            set { this["excludeSeedAlbum"] = value; }
        }

        [UserScopedSetting()]
        [DefaultSettingValue("")]
        public string emailaddress
        {
            get { return ((string)(this["emailaddress"])); }
            set { this["emailaddress"] = value; }
        }

        /// <summary>
        /// SBSearch passes this name unchanged to the analysis service as the library to search in.
        /// The tests expect the preferences to fall back to this default when the saved name is no
        /// longer listed.
        /// </summary>
        [UserScopedSetting()]
        [DefaultSettingValue("Full Music Library")]
        public string sublibrary
        {
            get { return ((string)(this["sublibrary"])); }
            set { this["sublibrary"] = value; }
        }
    }
}
