using System;
using System.IO;
using Xunit;

namespace D2D.Tests
{
    /// <summary>
    /// Points AppData at a temp folder before Utils or SimpleLogger first read it; the tests that
    /// use it share one collection, so they don't run at the same time.
    /// </summary>
    public static class AppDataFolder
    {
        public static readonly string Path = Create();

        private static string Create()
        {
            string path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "d2d-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            Environment.SetEnvironmentVariable("AppData", path);
            return path;
        }
    }

    [CollectionDefinition("AppData")]
    public class AppDataCollection
    {
    }
}
