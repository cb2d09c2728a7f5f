/*
 * Checks that Settings survives a save and load, and that a malformed settings file falls back to
 * defaults. Before any test runs, the static constructor points XDG_CONFIG_HOME at a temporary
 * folder.
 */
using Xunit;

namespace FoGa
{
    public class SettingsTests
    {
        /// <summary>
        /// The process id makes the folder unique per test run.
        /// </summary>
        private static readonly string ConfigFolder = Path.Combine(Path.GetTempPath(), "FoGa.Tests." + Environment.ProcessId);

        // Папка настроек указывает во временную, чтобы тесты не трогали настоящий settings.xml
        static SettingsTests()
        {
            Directory.CreateDirectory(ConfigFolder);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigFolder);
        }

        private static string SettingsFile => Path.Combine(ConfigFolder, "FoGa", "settings.xml");

        [Fact]
        public void SavedFolderIsLoadedBack()
        {
            var settings = Settings.Load();
            settings.AlbumStoragePath = Path.Combine(ConfigFolder, "Альбом");
            settings.Save();

            Assert.True(File.Exists(SettingsFile));
            Assert.Equal(Path.Combine(ConfigFolder, "Альбом"), Settings.Load().AlbumStoragePath);
        }

        [Fact]
        public void InvalidXmlLoadsDefaultFolder()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile)!);
            // The XML is cut off partway, so Load must recover from the parse failure instead of
            // throwing.
            File.WriteAllText(SettingsFile, "<Settings><AlbumStoragePath>");

            // The expected value is whatever a freshly constructed Settings holds, so the test
            // does not depend on the default path itself.
            Assert.Equal(new Settings().AlbumStoragePath, Settings.Load().AlbumStoragePath);
        }
    }
}
