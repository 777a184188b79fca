/*
 * Tests the text the menus show: the multiplayer button and window on the main menu, the game
 * rules panel grouped by category, the multiplayer settings tab, language choice with English
 * fallback, and the expansion of tagged messages and disconnect reasons. Most tests drive the game
 * in this process, stepping frames and reading GUI.Shown or the built UI components. One test runs
 * two HostProcess starts in turn against the same temporary data folder to check that a setting
 * survives a restart. Locale, rules, menu state and objects a test created are set back or
 * destroyed in finally blocks.
 */
using System.IO;
using System.Linq;
using Host;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace Together.Tests
{
    /// <summary>The menus' tests of the parts that show the mod's text (Lang).</summary>
    public class MenusTextTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so the game is booted before each one.
        /// </summary>
        public MenusTextTests() => TestGame.Boot();

        [Fact]
        public void MainMenuShowsTheMultiplayerButtonWhichOpensTheMenuAndItsRules()
        {
            // Back on the main menu, the menu button is made again for the new menu.
            Game.MainMenu();
            Frames.Step();
            // The button may take several frames to appear; the test fails if it is not there
            // within 100.
            Assert.True(Frames.RunUntil(() => UIManager.MP_MENU_BUTTON != null, 100));
            Frames.Step();
            GameObject button = UIManager.MP_MENU_BUTTON;
            // The mod's launcher shows on the main menu until the menu window opens.
            Assert.Contains("联机", GUI.Shown);
            // The button's label is the English "Multiplayer".
            Assert.Equal("Multiplayer", button.GetComponentInChildren<TextMeshProUGUI>(true).text);
            Assert.True(button.GetComponent<Button>().interactable);
            try
            {
                // Click finds the button by name and must report that it clicked something.
                Assert.True(Game.Click(button.name));
                Frames.Step();
                // Opening the window shows its direct connect text and hides the main-menu
                // launcher.
                Assert.True(UIMainMenu.IsOpen());
                Assert.Contains("Direct connect", GUI.Shown);
                Assert.DoesNotContain("联机", GUI.Shown);

                // The host's rules, by category: a title opens its rules, a click switches an on/off rule.
                GUI.Press("Game rules");
                Frames.Run(2);
                // A category title is pressed with its "+" marker, exactly as it is shown.
                GUI.Press("+ Nametags and HUD");
                Frames.Run(2);
                // The rule's row text carries its current value. After one press the rule is false
                // and the row reads "EnableStatusIcons: False *".
                GUI.Press("EnableStatusIcons: True");
                Frames.Run(2);
                Assert.False(Multiplayer.rules.EnableStatusIcons);
                Assert.Contains("EnableStatusIcons: False *", GUI.Shown);
            }
            finally
            {
                // The rule, the selected tab and the open window are restored here. The second
                // click closes the window, which is checked just after the finally block.
                Multiplayer.rules.EnableStatusIcons = true;
                UIMainMenu.current_tab = UIMainMenu.menutab_directconnect;
                Game.Click(button.name);
            }
            Assert.False(UIMainMenu.IsOpen());
        }

        /// <summary>Each name of the panel's tables is a rule, shown in its category; no rule is left for "Other".</summary>
        [Fact]
        public void TheGameRulesPanelShowsEveryListedRuleInItsCategoryAndNoOther()
        {
            // GetFields returns the public fields of MultiplayerGameRules, and Group sorts them
            // into categories.
            var groups = RuleCategories.Group(typeof(MultiplayerGameRules).GetFields());
            // Each category is turned into one string, for example "id: nameA nameB", and the two
            // sequences must match in order. A missing name, a reordered name, or a leftover group
            // of unlisted fields makes the comparison fail.
            Assert.Equal(RuleCategories.All.Select(c => c.id + ": " + string.Join(" ", c.ruleNames)),
                groups.Select(g => g.category.id + ": " + string.Join(" ", g.fields.Select(f => f.Name))));
        }

        [Fact]
        public void MultiplayerSettingsTabBuildsRowsFromTheDeclaredSettingsSavesThemAndResetsThem()
        {
            // Steps one frame after adding the component so that it builds its tabs and buttons
            // before they are read.
            var menu = new GameObject("SettingsMenu").AddComponent<SettingsMenu>();
            Frames.Step();
            try
            {
                // The multiplayer tab is expected to be the last button the menu built.
                Button tab = menu.buttons.Last();
                Assert.Equal("CasualtiesMP_SettingsTab", tab.name);
                Assert.Equal("Multiplayer", tab.GetComponentInChildren<TextMeshProUGUI>(true).text);
                // Clicking the tab builds its rows into spawnedSettings.
                tab.onClick.Invoke();
                // Destroyed entries compare equal to null in Unity and are skipped. If several
                // rows share a name, the last one wins.
                GameObject Row(string name) => menu.spawnedSettings.Last(g => g != null && g.name == name);

                // Each row holds the label at child 0 and the control at child 1. A slider row
                // also holds its value text at child 2.
                Toggle skins = Row("setting_skins_enable").transform.GetChild(1).GetComponent<Toggle>();
                Assert.Equal("Custom skins", Row("setting_skins_enable").transform.GetChild(0).GetComponent<TextMeshProUGUI>().text);
                Assert.True(skins.isOn);
                // Setting isOn raises the toggle's change event, so the setting is applied and
                // written to the file straight away.
                skins.isOn = false;
                Assert.False(SkinSettings.skinsEnable);
                Assert.False((bool)MenusTests.SavedSettings()["setting_skins_enable"]);

                Slider showtime = Row("setting_chat_showtime").transform.GetChild(1).GetComponent<Slider>();
                // Setting the slider value fires its event in the same way: 20 reaches
                // CHAT_SHOW_SECONDS, the value label and the file.
                showtime.value = 20f;
                Assert.Equal(20f, Chat.CHAT_SHOW_SECONDS);
                Assert.Equal("20", Row("setting_chat_showtime").transform.GetChild(2).GetComponent<TextMeshProUGUI>().text);
                Assert.Equal(20f, (float)MenusTests.SavedSettings()["setting_chat_showtime"]);

                TMP_Dropdown dune = Row("setting_skins_dune").transform.GetChild(1).GetComponent<TMP_Dropdown>();
                // The dune skin dropdown's second option reads "Slot 1".
                Assert.Equal("Slot 1", dune.options[1].text);
                Assert.NotNull(Row("mmst_mike_test"));

                // The reset sets skins back on and the show time back to 8 seconds, and saves
                // them. The row is looked up again afterwards, and its toggle must read on.
                menu.ResetToDefault();
                Assert.True(SkinSettings.skinsEnable);
                Assert.Equal(8f, Chat.CHAT_SHOW_SECONDS);
                Assert.True((bool)MenusTests.SavedSettings()["setting_skins_enable"]);
                Assert.True(Row("setting_skins_enable").transform.GetChild(1).GetComponent<Toggle>().isOn);
            }
            finally
            {
                // The menu is destroyed even when an assertion fails, so its rows do not leak into
                // later tests.
                Object.Destroy(menu.gameObject);
            }
        }

        [Fact]
        public void TheSettingsTabOpenedInTheMenuShowsAChoiceSavedAtTheLastStart()
        {
            // A fresh folder name from a Guid keeps this run's saved settings apart from every
            // other run.
            string data = Path.Combine(Path.GetTempPath(), "together-settings-" + System.Guid.NewGuid().ToString("N"));
            try
            {
                // The first run toggles "Custom skins", and the second run reuses the same data
                // folder without toggling. The second run reading "off" shows that the first run's
                // choice was saved and loaded again at start.
                using var first = new HostProcess("--data", data, "--menu", "on", "--settings-tab", "Multiplayer", "--settings-toggle", "Custom skins", "--frames", "5");
                Assert.True(first.WaitForExit(30000), first.Output);
                Assert.Contains("settings: Custom skins | on", first.Output);
                using var second = new HostProcess("--data", data, "--menu", "on", "--settings-tab", "Multiplayer", "--frames", "5");
                Assert.True(second.WaitForExit(30000), second.Output);
                Assert.Contains("settings: Custom skins | off", second.Output);
            }
            finally { Directory.Delete(data, true); }
        }

        [Fact]
        public void TextComesFromTheConfiguredLanguageAndFallsBackToEnglish()
        {
            try
            {
                // German is chosen and saved; the saved value appears in the BepInEx config file
                // as "Language = DE".
                Lang.SetSelectedLocale("DE");
                Assert.True(Lang.SaveSelectedLocale());
                Assert.Contains("Language = DE", File.ReadAllText(Path.Combine(BepInEx.Paths.ConfigPath, "together.multiplayer.cfg")));
                Assert.Equal("Hosten", Lang.Get("mainmenu_host"));
                // A key German lacks falls back to the English text.
                Assert.Equal("Close", Lang.Get("mainmenu_close"));
                // A key no table has yields an error string naming the locale and the prefixed
                // key. Passing true returns null instead, and GetNoError returns the bare key.
                Assert.Equal("ERROR_NO_LOCALE_DE_casualtiestogether_no_such_key", Lang.Get("no_such_key"));
                Assert.Null(Lang.Get("no_such_key", true));
                Assert.Equal("no_such_key", Lang.GetNoError("no_such_key"));

                // An unknown locale is refused, and DE stays selected.
                Lang.SetSelectedLocale("XX");
                Assert.Equal("DE", Lang.CurrentLocale);

                // Following the game's language, the game's own table wins under the mod's prefix.
                Lang.SetSelectedLocale(null);
                // The game's entry under the "casualtiestogether_" prefix overrides the mod's own
                // text. A key the game lacks, such as mainmenu_join, still comes from the mod.
                Locale.currentLang.other["casualtiestogether_mainmenu_host"] = "Host (game)";
                Assert.Equal("Host (game)", Lang.Get("mainmenu_host"));
                Assert.Equal("Join", Lang.Get("mainmenu_join"));
            }
            finally
            {
                // The injected entry is removed and the locale set back to following the game,
                // then saved, so later tests read the default language.
                Locale.currentLang.other.Remove("casualtiestogether_mainmenu_host");
                Lang.SetSelectedLocale(null);
                Lang.SaveSelectedLocale();
            }
        }

        [Fact]
        public void RefusalsAndHostAlertsHaveTheirTextInEnglishAndGerman()
        {
            try
            {
                // Each refusal or alert key must have English text, and its German text must
                // differ from it.
                foreach (string key in new[] { "species_forced", "object_not_registered", "deny_name_length", "deny_wrong_password", "deny_server_full", "deny_late_join" })
                {
                    Lang.SetSelectedLocale("EN");
                    string en = Lang.Get(key, true);
                    Lang.SetSelectedLocale("DE");
                    Assert.NotNull(en);
                    Assert.NotEqual(en, Lang.Get(key, true));
                }
                // The "<key:...>" form is looked up as a locale key; German is still selected from
                // the loop, so the reason comes out in German.
                Assert.Equal("Das Spiel ist voll.", Lang.ParseDisconnectReason("<key:deny_server_full>"));
            }
            finally
            {
                Lang.SetSelectedLocale(null);
            }
        }

        [Fact]
        public void TaggedAndFormattedMessagesAreExpanded()
        {
            var bob = new GameObject("Bob").AddComponent<ScavPlayer>();
            bob.playerName = "Bob";
            bob.playerColor = new Color24(255, 0, 0);
            bob.playerId = (knetid)7;
            // Registering Bob under id 7 is what lets the <plr:7> tags below resolve to his name.
            ScavPlayer.ClientIdToPlayerDict[bob.playerId] = bob;
            try
            {
                // A player tag becomes the name, while other rich text such as <b> is kept.
                Assert.Equal("Bob waves at <b>you</b>", Lang.ParseTaggedString("<plr:7> waves at <b>you</b>"));
                // The colored form wraps the name in its color as hex: 255, 0, 0 gives #FF0000.
                Assert.Equal("<color=#FF0000>Bob</color> is here", Lang.ParseTaggedString("<plrc:7> is here"));
                // Tags before the <parsebreak> marker stay literal and tags after it are expanded;
                // the marker itself is removed.
                Assert.Equal("<plr:7> and Bob", Lang.ParseTaggedString("<plr:7> <parsebreak>and <plr:7>"));
                // An id with no registered player loses only its angle brackets.
                Assert.Equal("plr:99 left", Lang.ParseTaggedString("<plr:99> left"));
                // A color tag in the input is stripped, unlike the one the colored player tag
                // produces.
                Assert.Equal("ab", Lang.ParseTaggedString("a<color=#fff>b"));

                Assert.Equal("Together 2.0: play the game with friends.", Lang.ParseTaggedString(Lang.FormatMsg("mainmenu_about", "2.0")));
                // The nested, marked key "ok" is expanded to "OK" before it fills the about
                // message.
                Assert.Equal("Together OK: play the game with friends.",
                    Lang.ParseTaggedString(Lang.FormatMsg("mainmenu_about", Lang.NestedMsg(Lang.MarkMsgAsLocaleKey("ok")))));
                Assert.Equal("Join", Lang.ParseTaggedString(Lang.MarkMsgAsLocaleKey("mainmenu_join")));
                // A known plain reason is swapped for a readable sentence, and player tags are
                // expanded in reasons too.
                Assert.Equal("The host plays another version of the mod.", Lang.ParseDisconnectReason("Version mismatch."));
                Assert.Equal("Bob left", Lang.ParseDisconnectReason("<plr:7> left"));
            }
            finally
            {
                Object.Destroy(bob.gameObject);
            }
        }

        [Theory]
        [InlineData("Sh1t Hole", "Expedition Redacted", true)]
        [InlineData("Cozy Crew", "Cozy Crew", false)]
        public void LobbyNameWithABlockedWordIsReplacedAndThePlayerTold(string lobby, string listed, bool told)
        {
            // Clearing first means the check below only sees messages from this Host call.
            Multiplayer.StatusMessages.Clear();
            UIMainMenu.USERINPUT_NAME = "Alice";
            UIMainMenu.USERINPUT_IPPORT = "127.0.0.1:" + HostProcess.FreePort();
            UIMainMenu.USERINPUT_LOBBYNAME = lobby;
            try
            {
                // Host reads the name, address and lobby name from the USERINPUT fields set above.
                UIMainMenu.Host();
                Assert.True(Net.IsRunning);
                // The blocked name is listed as "Expedition Redacted", and an unblocked name is
                // listed unchanged.
                Assert.Equal(listed, Net.MyServerInfo.name);
                // The player is told only when the name was replaced.
                Assert.Equal(told, Multiplayer.StatusMessages.Contains(Lang.Get("nsfw_filter_blocked_alert")));
            }
            finally
            {
                // The network is shut down even on failure, so the port and host state do not
                // carry over into the other case.
                Net.ShutdownReset();
            }
        }
    }
}
