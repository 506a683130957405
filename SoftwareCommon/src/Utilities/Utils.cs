/*
 * Finds the running program's directory, and records licence acceptance as a marker file under the
 * user's local application data, in a folder named after the entry assembly.
 */
using System;
using System.IO;
using System.Reflection;

namespace SoftwareCommon.Utilities
{
    public static class Utils
    {
        /// <summary>
        /// The directory of the started program.
        /// </summary>
        public static string GetExecutableDirectory()
        {
            var assembly = Assembly.GetEntryAssembly();
            return assembly != null ? Path.GetDirectoryName(assembly.Location) : AppContext.BaseDirectory;
        }
    }

    /// <summary>
    /// Remembers, per user and program, that the end-user licence agreement was accepted.
    /// </summary>
    public static class EULAUtils
    {
        private static string AcceptedFile
        {
            get
            {
                var name = Assembly.GetEntryAssembly()?.GetName().Name ?? "Application";
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), name,
                                    "EULAAccepted");
            }
        }

        public static bool IsEULAAccepted()
        {
            return File.Exists(AcceptedFile);
        }

        public static void RememberEULAAccepted()
        {
            // WriteAllText does not create folders, so the directory is made first.
            Directory.CreateDirectory(Path.GetDirectoryName(AcceptedFile));
            // Only the file's existence is checked; the round-trip timestamp written here is not
            // read back.
            File.WriteAllText(AcceptedFile, DateTime.Now.ToString("o"));
        }
    }
}
