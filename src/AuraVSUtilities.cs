using System;
using System.IO;

namespace AuraVSCommunications
{
    public static class AuraVSUtilities
    {
        /// <summary>
        /// The Torranor folder under the user's application data folder, created when missing.
        /// </summary>
        public static string GetGeneralTorranorFolder()
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Torranor");
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static string GetApplicationName(AuraVSApplications application)
        {
            return application.ToString();
        }
    }
}
