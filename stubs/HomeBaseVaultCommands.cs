// Stand-in for the host's document-vault commands (not in the repository): every answer is
// computed from static state that the program playing the host sets.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Inventor.HomeBaseVaultCommandsNS
{
    /// <summary>A file that the vault holds.</summary>
    public class VaultFile
    {
        public string FullFileName { get; set; }
        public string StatusIconPath { get; set; }
        public string Version { get; set; }
        public Dictionary<string, string> Properties { get; } = new Dictionary<string, string>();
    }

    public static class HomeBaseVaultCommands
    {
        // Host side: the state that the answers are computed from.
        public static bool LoggedIn { get; set; }
        public static bool BulkDataReady { get; set; }
        public static List<VaultFile> Files { get; } = new List<VaultFile>();
        /// <summary>Property columns: name, display name.</summary>
        public static List<KeyValuePair<string, string>> PropertyColumns { get; } = new List<KeyValuePair<string, string>>();

        private static VaultFile Find(string fullFileName)
        {
            return Files.FirstOrDefault(f => string.Equals(f.FullFileName, fullFileName, StringComparison.OrdinalIgnoreCase));
        }

        public static bool LoggedIntoVaultServer()
        {
            return LoggedIn;
        }

        public static bool HaveVaultBulkData()
        {
            return LoggedIn && BulkDataReady;
        }

        public static void ResetHaveVaultBulkData()
        {
            BulkDataReady = false;
        }

        public static int GetVaultIconsCount()
        {
            return LoggedIn ? Files.Select(f => f.StatusIconPath).Distinct().Count() : 0;
        }

        public static bool GetVaultStatusBulkData(List<string> vaultIconsPaths, List<string> fileVersions, List<string> fullFileNames)
        {
            if (!HaveVaultBulkData()) return false;
            foreach (VaultFile file in Files)
            {
                vaultIconsPaths.Add(file.StatusIconPath);
                fileVersions.Add(file.Version);
                fullFileNames.Add(file.FullFileName);
            }
            return true;
        }

        /// <summary>One entry per requested file in each list: its icon path, its version.</summary>
        public static bool GetVaultStatusOfFiles(List<string> fullFileNames, List<string> vaultIconsPaths, List<string> fileVersions)
        {
            if (!LoggedIn) return false;
            foreach (string name in fullFileNames)
            {
                VaultFile file = Find(name);
                vaultIconsPaths.Add(file?.StatusIconPath ?? string.Empty);
                fileVersions.Add(file?.Version ?? string.Empty);
            }
            return true;
        }

        public static int GetVaultPropertyColumnCount()
        {
            return LoggedIn ? PropertyColumns.Count : -1;
        }

        public static int GetVaultPropertyColumns(List<string> propertyNames, List<string> propertyDisplayNames)
        {
            if (!LoggedIn) return -1;
            foreach (KeyValuePair<string, string> column in PropertyColumns)
            {
                propertyNames.Add(column.Key);
                propertyDisplayNames.Add(column.Value);
            }
            return PropertyColumns.Count;
        }

        public static bool GetPropertyValues(string fullFileName, ref Dictionary<string, string> propertyValues)
        {
            VaultFile file = LoggedIn ? Find(fullFileName) : null;
            if (file == null) return false;
            foreach (KeyValuePair<string, string> property in file.Properties)
            {
                propertyValues[property.Key] = property.Value;
            }
            return true;
        }
    }
}
