/*
 * Holds the host's settings as data contracts, where each DataMember name gives the snake_case key
 * used in the serialized form. AppConfig nests MediaPaths and WebRoots, which share the same five
 * media keys, so each kind of media has both a share folder and a matching web path.
 */
using System.Runtime.Serialization;

namespace MediaCenter.Host.Models
{
    [DataContract]
    public class AppConfig
    {
        [DataMember(Name = "zip_code")]
        public string ZipCode { get; set; } = "";

        [DataMember(Name = "omdb_api_key")]
        public string OmdbApiKey { get; set; } = "YOUR_OMDB_API_KEY";

        [DataMember(Name = "musicbrainz_user_agent")]
        public string MusicBrainzUserAgent { get; set; } = "MediaCenterStandalone/1.0 (local-admin)";

        [DataMember(Name = "media_paths")]
        public MediaPaths MediaPaths { get; set; } = new MediaPaths();

        /// <summary>
        /// These are URL-style roots for the same media kinds, and unlike the share folders they
        /// have no trailing slash.
        /// </summary>
        [DataMember(Name = "web_roots")]
        public WebRoots WebRoots { get; set; } = new WebRoots();
    }

    [DataContract]
    public class MediaPaths
    {
        /// <summary>
        /// These are network share folders, and each one ends in a backslash.
        /// </summary>
        [DataMember(Name = "movies")]
        public string Movies { get; set; } = @"\\203.0.113.9\mediauser\VIDEOS\MOVIES\";

        [DataMember(Name = "tv")]
        public string Tv { get; set; } = @"\\203.0.113.9\mediauser\VIDEOS\TV\";

        [DataMember(Name = "photos")]
        public string Photos { get; set; } = @"\\203.0.113.9\mediauser\PICS\";

        [DataMember(Name = "audiobooks")]
        public string Audiobooks { get; set; } = @"\\203.0.113.9\mediauser\AUDIOBOOKS\";

        [DataMember(Name = "music")]
        public string Music { get; set; } = @"\\203.0.113.9\mediauser\MUSIC\";
    }

    [DataContract]
    public class WebRoots
    {
        /// <summary>
        /// The keys here match MediaPaths one for one.
        /// </summary>
        [DataMember(Name = "movies")]
        public string Movies { get; set; } = "/media/VIDEOS/MOVIES";

        [DataMember(Name = "tv")]
        public string Tv { get; set; } = "/media/VIDEOS/TV";

        [DataMember(Name = "photos")]
        public string Photos { get; set; } = "/media/PICS";

        [DataMember(Name = "audiobooks")]
        public string Audiobooks { get; set; } = "/media/AUDIOBOOKS";

        [DataMember(Name = "music")]
        public string Music { get; set; } = "/media/MUSIC";
    }
}
