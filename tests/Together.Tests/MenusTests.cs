using System.IO;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace Together.Tests
{
    public class MenusTests
    {
        public MenusTests() => TestGame.Boot();

        static JObject SavedSettings() => JObject.Parse(File.ReadAllText(Path.Combine(Application.persistentDataPath, "mp_settings.json")));

        [Fact]
        public void SkinChoiceIsSavedToTheSettingsFileAndUnknownFoldersAreIgnored()
        {
            SkinSettings.Remember(1, "slot3");
            Assert.Equal(3, SkinSettings.milkySkin);
            Assert.Equal(3, (int)SavedSettings()["setting_skins_milky"]);

            SkinSettings.Remember(1, "no such folder");
            Assert.Equal(3, SkinSettings.milkySkin);

            SkinSettings.Remember(1, "default");
            Assert.Equal(0, (int)SavedSettings()["setting_skins_milky"]);
        }
    }
}
