/*
 * Stores one LicenseInfo as JSON in a file under the user's roaming application data folder, and
 * Save, Load and Delete all use that same path. Each operation swallows exceptions, so Load
 * returns null both for a missing file and for a read or parse failure.
 */
using System;
using System.IO;
using System.Web.Script.Serialization;
namespace App.Licensing
{
    internal static class LicenseStorage
    {
        private const string AppFolderName = "KnxScanner";

        private const string LicenseFileName = "license_info.json";

        private static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer();

        /// <summary>
        /// Recomputed on each access, and it creates the subfolder first, so even Load and Delete
        /// create it.
        /// </summary>
        private static string LicenseFilePath
        {
            get
            {
                string folderPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                string text = Path.Combine(folderPath, a.Strings.apu());
                Directory.CreateDirectory(text);
                return Path.Combine(text, a.Strings.asx());
            }
        }

        public static void Save(LicenseInfo license)
        {
            try
            {
                string contents = Serializer.Serialize(license);
                File.WriteAllText(LicenseFilePath, contents);
            }
            catch
            {
            }
        }

        public static LicenseInfo Load()
        {
            try
            {
                string text = LicenseFilePath;
                if (!File.Exists(text))
                {
                    return null;
                }
                string input = File.ReadAllText(text);
                return Serializer.Deserialize<LicenseInfo>(input);
            }
            catch
            {
                return null;
            }
        }

        public static void Delete()
        {
            try
            {
                // File.Delete does not throw for a missing file, so repeated deletes are harmless.
                File.Delete(LicenseFilePath);
            }
            catch
            {
            }
        }
    }
}
