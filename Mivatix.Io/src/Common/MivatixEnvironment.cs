using System;
using System.IO;
using System.Linq;

namespace Mivatix.Common
{
    /// <summary>
    /// Settings and data folders of the Mivatix programs, all under one root folder.
    /// The environment variable MIVATIX_HOME points the root elsewhere.
    /// </summary>
    public static class MivatixEnvironment
    {
        public const string HOME_VARIABLE = "MIVATIX_HOME";

        public enum SettingsFolder
        {
            Common,
            Loader
        }

        public enum DataFolder
        {
            Common,
            TaskData,
            Overlap,
            Coverage,
            configuration,
            documentation
        }

        public static string RootFolder
        {
            get
            {
                // An unset or empty MIVATIX_HOME falls back to LocalApplicationData\Mivatix. The
                // variable is read on every access, so changing it moves all later paths.
                string root = Environment.GetEnvironmentVariable(HOME_VARIABLE);
                if (string.IsNullOrEmpty(root))
                    root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Mivatix");
                return root;
            }
        }

        public static string GetFolderPath(SettingsFolder folder)
        {
            // The folder name is the enum member name as written, so renaming a member renames the
            // folder on disk. The folder is created if it is missing.
            return CreateFolder(Path.Combine(RootFolder, "Settings", folder.ToString()));
        }

        public static string GetFolderPath(DataFolder folder)
        {
            return CreateFolder(Path.Combine(RootFolder, "Data", folder.ToString()));
        }

        /// <summary>
        /// The name without the characters that a file name may not hold (on Windows or here)
        /// </summary>
        public static string GetCleanFileName(string name)
        {
            // Union drops duplicates. The fixed list adds the characters Windows forbids, because
            // other platforms report fewer invalid characters. A null name throws.
            char[] invalid = Path.GetInvalidFileNameChars().Union("\\/:*?\"<>|").ToArray();
            return new string(name.Where(c => !invalid.Contains(c)).ToArray());
        }

        private static string CreateFolder(string path)
        {
            // CreateDirectory also creates any missing parent folders, such as Settings or Data
            // under the root.
            if (!Directory.Exists(path))
                Directory.CreateDirectory(path);
            return path;
        }
    }

    public enum KeyboardAlphabet
    {
    }

    public enum KeyboardType
    {
    }
}
