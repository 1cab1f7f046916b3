/*
 * Lazily creates one temporary folder per test process, a settings file pointing its root
 * directory there, and an environment variable naming that file. Init runs the setup only once
 * under a lock, and Root triggers it on first use. The assembly attribute makes tests run one at a
 * time, because the settings and database are shared.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TalvaVex.Tests
{
    /// <summary>Points the settings file and the root directory of every test run at a folder of its own.</summary>
    internal static class TestEnvironment
    {
        private static readonly object _lock = new object();
        private static string _root;

        public static string Root
        {
            get
            {
                Init();
                return _root;
            }
        }

        public static void Init()
        {
            lock (_lock)
            {
                // Later calls return at once, and the lock keeps two threads from both creating
                // the folder.
                if (_root != null)
                {
                    return;
                }
                // The process id keeps separate runs apart. A leftover folder with the same id is
                // deleted first. The trailing separator makes the RootDirectory value end with
                // one.
                var root = Path.Combine(Path.GetTempPath(), "talvavex-tests-" + Process.GetCurrentProcess().Id) + Path.DirectorySeparatorChar;
                if (Directory.Exists(root))
                {
                    Directory.Delete(root, true);
                }
                Directory.CreateDirectory(root);
                var settingsFile = Path.Combine(root, "ElbeZo.settings");
                File.WriteAllText(settingsFile, "RootDirectory=" + root + Environment.NewLine);
                Environment.SetEnvironmentVariable("ELBEZO_SETTINGS", settingsFile);
                _root = root;
            }
        }
    }
}
