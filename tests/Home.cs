using System;
using System.IO;
using Xunit;

// The tests share settings.ini and the environment, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NordeVan
{
    /// <summary>A fresh settings folder for the test run, and temporary folders.</summary>
    internal static class Home
    {
        static readonly string Config = NewDir();

        public static string NewDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "nordevan-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>Points Settings (under Mono) at the test run's own folder.</summary>
        public static void Use()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Config);
        }
    }
}
