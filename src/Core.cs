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
    }
}
