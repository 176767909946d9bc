using System;
using System.Globalization;
using System.Runtime.Serialization;

namespace NordeVan
{
    /// <summary>
    /// status.json of the site: {"login": true, "game": true, "online": 42, "launch": "2026-12-31 18:00"},
    /// where online and launch may be absent.
    /// </summary>
    [DataContract]
    internal class ServerStatus
    {
        [DataMember(Name = "login")] public bool LoginOnline;
        [DataMember(Name = "game")] public bool GameOnline;
        // The serializer sets these two, which the compiler cannot see.
#pragma warning disable 0649
        [DataMember(Name = "online")] int? online;
        [DataMember(Name = "launch")] string launch;
#pragma warning restore 0649

        /// <summary>Players online, or -1 when the site does not say.</summary>
        public int Online
        {
            get { return online ?? -1; }
        }

        /// <summary>The announced opening time in local time, or null.</summary>
        public DateTime? LaunchAt
        {
            get
            {
                DateTime t;
                return DateTime.TryParseExact(launch, "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out t)
                    ? t : (DateTime?)null;
            }
        }

        /// <summary>The site's status, or null when it cannot be had for any reason.</summary>
        public static ServerStatus Fetch(string site)
        {
            try
            {
                return Updater.ReadJson<ServerStatus>(site + "/status.json");
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
