using System.IO;
using Util;
using Xunit;

namespace Security.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void SavedSettingsLoadBackAndAreNotPlainText()
        {
            var path = Path.GetTempFileName();
            var settings = new Settings(path);
            settings.Set("ScanArchives", true, saveLater: true);
            settings.Set("Language", "fr");

            var loaded = new Settings(path);
            loaded.Load();

            Assert.Equal("True", loaded.Get("ScanArchives"));
            Assert.Equal("fr", loaded.Get("Language"));
            Assert.DoesNotContain("Language", File.ReadAllText(path));
        }
    }
}
