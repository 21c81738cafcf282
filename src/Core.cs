using System;
using System.IO;

namespace MelriTra
{
    public static class Core
    {
        /// <summary>
        /// The app's data folder under the user's application-data folder.
        /// </summary>
        public static string appDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MelriTra");

        /// <summary>
        /// The advertising server's address, without a trailing slash: ADVERTISING_SERVER where it
        /// is set.
        /// </summary>
        public static string advertisingServer = Environment.GetEnvironmentVariable("ADVERTISING_SERVER") ?? "https://advertising.example";

        /// <summary>
        /// The static media server's address, without a trailing slash: ADVERTISING_STATIC_SERVER
        /// where it is set.
        /// </summary>
        public static string advertisingStaticServer = Environment.GetEnvironmentVariable("ADVERTISING_STATIC_SERVER") ?? "https://static.advertising.example";
    }
}
