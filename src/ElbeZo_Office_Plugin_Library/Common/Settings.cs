/*
 * Reads the settings file again on every lookup, with no caching, so edits on disk take effect at
 * the next read. The derived properties (root folder, server URL, connection string and flags) are
 * all built on GetSettingItem. Reads and writes share one lock, so within this process a write's
 * read-modify-write cannot interleave with another.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ElbeZo_Office_Plugin_Library.Common
{
    /// <summary>
    /// The add-in's settings: lines "Key=Value" in one plain text file (ELBEZO_SETTINGS, else ElbeZo.settings
    /// beside the library); lines starting with # are comments. A missing file or key gives the default.
    /// </summary>
    public static class Settings
    {
        private static readonly object _fileLock = new object();

        /// <summary>
        /// Keys are compared ignoring case. Defaults apply only when the file has no line for the
        /// key, and any other absent key gives "".
        /// </summary>
        private static readonly Dictionary<string, string> _defaults = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "ServerUrl", "http://127.0.0.1:5080/" },
            { "OfflineMode", "false" },
            { "rtsyncenabled", "true" },
            { "EnableAlphaFeatures", "false" }
        };

        private static string FilePath
        {
            get
            {
                var path = Environment.GetEnvironmentVariable("ELBEZO_SETTINGS");
                // An unset or empty ELBEZO_SETTINGS falls back to the file beside the assembly.
                return string.IsNullOrEmpty(path)
                    ? Path.Combine(Path.GetDirectoryName(typeof(Settings).Assembly.Location), "ElbeZo.settings")
                    : path;
            }
        }

        public static string RootDirectory
        {
            get
            {
                var root = GetSettingItem("RootDirectory");
                if (root.Length == 0)
                {
                    root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ElbeZo");
                }
                // Appends a separator so ConnectionString can add the file name directly:
                // "C:\Data" becomes "C:\Data\".
                if (!root.EndsWith("/") && !root.EndsWith("\\"))
                {
                    root += Path.DirectorySeparatorChar;
                }
                // Creates the folder on every read; CreateDirectory does nothing when it already
                // exists.
                Directory.CreateDirectory(root);
                return root;
            }
        }

        public static string ServerUrl
        {
            get
            {
                var url = GetSettingItem("ServerUrl");
                // Adds a trailing slash so callers can append paths such as "ping".
                return url.EndsWith("/") ? url : url + "/";
            }
        }

        public static string ConnectionString => "Data Source=" + RootDirectory + "ElbeZo.sdf";

        public static bool IsRTSyncEnabled => Utils.ConvertToBoolean(GetSettingItem("rtsyncenabled"));

        public static bool IsEnableAlphaFeatures => Utils.ConvertToBoolean(GetSettingItem("EnableAlphaFeatures"));

        public static string GetConfigValue(string key)
        {
            return GetSettingItem(key);
        }

        public static string GetSettingItem(string key)
        {
            foreach (var line in ReadLines())
            {
                var pair = Split(line);
                // The first matching line wins and later duplicates are ignored. A line "Key="
                // returns "" rather than the default.
                if (pair != null && pair[0].Equals(key, StringComparison.OrdinalIgnoreCase))
                {
                    return pair[1];
                }
            }
            return _defaults.TryGetValue(key, out var value) ? value : "";
        }

        public static void SetSettingItem(string key, string value)
        {
            // Line breaks are removed so the value stays on one line and cannot add extra entries.
            var entry = key + "=" + (value ?? "").Replace("\r", "").Replace("\n", "");
            lock (_fileLock)
            {
                var lines = ReadLines();
                // Replaces only the first matching line, keeping comments, other lines and their
                // order.
                var index = lines.FindIndex(l => Split(l)?[0].Equals(key, StringComparison.OrdinalIgnoreCase) == true);
                if (index < 0)
                {
                    lines.Add(entry);
                }
                else
                {
                    lines[index] = entry;
                }
                // Rewrites the whole file, creating it when it did not exist.
                File.WriteAllLines(FilePath, lines);
            }
        }

        private static List<string> ReadLines()
        {
            lock (_fileLock)
            {
                var path = FilePath;
                return File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>();
            }
        }

        private static string[] Split(string line)
        {
            var trimmed = line.Trim();
            var at = trimmed.IndexOf('=');
            // Skips comments, lines without "=", and lines that start with "=" (empty key).
            // Splitting at the first "=" turns "Key=a=b" into key "Key" and value "a=b".
            if (trimmed.StartsWith("#") || at <= 0)
            {
                return null;
            }
            return new[] { trimmed.Substring(0, at).Trim(), trimmed.Substring(at + 1).Trim() };
        }
    }
}
