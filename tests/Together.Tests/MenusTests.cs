/*
 * Tests the in-game multiplayer interface: skin choices written to the settings JSON, the teammate
 * list with vitals, paging and a collapse key, chat passed on under the host's rules, status icons
 * and name tags. Most tests run inside InHostedGame, which hosts a game on a free port, adds
 * made-up teammates with bodies, runs the checks, then shuts the network down and destroys what it
 * made. Two tests instead start separate host and client processes through HostProcess and read
 * what they print, with Screens splitting that output into blocks of shown texts. Several tests
 * put back the rules or the list's collapsed state they changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Host;
using System.Linq;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace Together.Tests
{
    public class MenusTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so the game is booted before each one.
        /// </summary>
        public MenusTests() => TestGame.Boot();

        /// <summary>
        /// The file is read and parsed again on every call, so assertions see what was written to
        /// disk; MenusTextTests uses this as well, and File.ReadAllText throws if the file does not
        /// exist yet.
        /// </summary>
        internal static JObject SavedSettings() => JObject.Parse(File.ReadAllText(Path.Combine(Application.persistentDataPath, "mp_settings.json")));

        [Fact]
        public void SkinChoiceIsSavedToTheSettingsFileAndUnknownFoldersAreIgnored()
        {
            // With 1 as the first argument the choice lands in milkySkin: "slot3" becomes 3, both
            // in memory and in the saved file.
            SkinSettings.Remember(1, "slot3");
            Assert.Equal(3, SkinSettings.milkySkin);
            Assert.Equal(3, (int)SavedSettings()["setting_skins_milky"]);

            // An unknown folder name leaves the earlier choice of 3 in place rather than clearing
            // it.
            SkinSettings.Remember(1, "no such folder");
            Assert.Equal(3, SkinSettings.milkySkin);

            // "default" is saved as 0.
            SkinSettings.Remember(1, "default");
            Assert.Equal(0, (int)SavedSettings()["setting_skins_milky"]);
        }

        /// <summary>Hosts a game in this process with teammates who joined (their players and bodies), runs the body, then leaves.</summary>
        static void InHostedGame(int teammates, Action<List<ScavPlayer>> body)
        {
            // The host listens on all interfaces at a port HostProcess reports free, and the test
            // stops here if Connect returns false.
            Assert.True(Game.Connect("Alice", "0.0.0.0:" + HostProcess.FreePort(), true));
            Game.EnterWorld();
            // Both lists live outside the try so that finally can destroy whatever was made, even
            // if creating a later teammate throws.
            var mates = new List<ScavPlayer>();
            var bodies = new List<NetBody>();
            try
            {
                for (int i = 1; i <= teammates; i++)
                {
                    var plr = new GameObject("Mate" + i).AddComponent<ScavPlayer>();
                    // Teammate i gets id 100 + i, so five teammates are 101 to 105.
                    plr.playerId = (knetid)(100 + i);
                    plr.ApplyNameAndColor("Mate" + i, new Color24(0, 255, 0));
                    // The returned NetBody is kept so that finally can destroy its body object as
                    // well as the player.
                    bodies.Add(NetBody.CreateNewPlayerCharacter(plr, null));
                    mates.Add(plr);
                }
                body(mates);
            }
            finally
            {
                // finally runs even when an assertion inside body throws, so a failed test does
                // not leave a hosted game or stray objects for the next test.
                Net.ShutdownReset();
                foreach (NetBody nb in bodies) Object.Destroy(nb.body.gameObject);
                foreach (ScavPlayer plr in mates) Object.Destroy(plr.gameObject);
            }
        }

        [Fact]
        public void TeammateListShowsTeammatesVitalsAndLastLinePagesAndCollapses()
        {
            // With five teammates the list needs two pages: the first reads "1/2" and reaches
            // Mate4 but not Mate5.
            InHostedGame(5, mates =>
            {
                // Far off screen, so the names shown are the list's, not the name tags over the bodies.
                foreach (ScavPlayer mate in mates) mate.body.transform.position = new Vector3(5000f, 0f, 0f);
                // Mate1's body gets a Talker so it has a line to say, and the list is expected to
                // show that last line under the name.
                mates[0].body.talker = mates[0].body.gameObject.AddComponent<Talker>();
                mates[0].body.talker.Talk("anyone got bandages");
                Frames.Run(200);
                IReadOnlyList<string> shown = GUI.Shown;
                foreach (string text in new[] { "1/2", "Mate1", "Mate4", "Blood: 5L/5L", "Consciousness: 100%", "Mood: 0%", "anyone got bandages" })
                    Assert.Contains(text, shown);
                Assert.DoesNotContain("Mate5", shown);

                // The wheel over the list turns to the second page.
                Input.mousePosition = new Vector3(1700f, 580f);
                // A negative y delta scrolls down one notch. It is set for one frame and then
                // zeroed, so it counts as a single turn instead of one every frame.
                Input.mouseScrollDelta = new Vector2(0f, -1f);
                Frames.Step();
                Input.mouseScrollDelta = Vector2.zero;
                Frames.Step();
                // The second page shows "2/2" and the fifth teammate.
                Assert.Contains("2/2", GUI.Shown);
                Assert.Contains("Mate5", GUI.Shown);

                // Its key hides it, and the choice is kept for the next game.
                Input.Press(KeyCode.LeftAlt);
                Input.Release(KeyCode.LeftAlt);
                // As with the scroll, two frames pass before the list is checked.
                Frames.Step();
                Frames.Step();
                Assert.DoesNotContain(GUI.Shown, t => t.StartsWith("Blood:"));
                // The collapsed state is stored in PlayerPrefs as 1; the 0 passed in is only the
                // value returned when the key is missing.
                Assert.Equal(1, PlayerPrefs.GetInt("Together_TeammateListCollapsed", 0));
                // Pressing the key again opens the list, so the next game starts with it shown.
                Input.Press(KeyCode.LeftAlt);
                Input.Release(KeyCode.LeftAlt);
                Frames.Step();
                Frames.Step();
                Assert.Contains("Mate5", GUI.Shown);
            });
        }

        /// <summary>The texts of each "screen@N: text" block a host/ process printed, in order.</summary>
        static string[][] Screens(string output) => output.Split('\n').Where(l => l.StartsWith("screen@"))
            .GroupBy(l => l.Substring(0, l.IndexOf(':'))).Select(g => g.Select(l => l.Substring(l.IndexOf(':') + 2)).ToArray()).ToArray();

        [Fact]
        public void InATwoPlayerGameEachSeesTheOtherInTheListWithIconsAndNameOverTheBody()
        {
            int port = HostProcess.FreePort();
            // The screen and icon report taken at 440 come before --hide-teammates at 480, and the
            // screen at 500 comes after it. That is why seen[0] holds the open list and seen[1]
            // does not.
            using var host = new HostProcess("--host", port.ToString(), "--name", "Alice", "--frames", "560", "--open-inventory", "100",
                "--screen", "440", "--report-icons", "440", "--hide-teammates", "480", "--screen", "500");
            // The client starts only after the host says it is hosting, so the join cannot come
            // before the host is listening.
            Assert.True(host.WaitFor("Hosting as Alice", 20000), host.Output);
            using var client = new HostProcess("--join", port.ToString(), "--address", "127.0.0.1", "--name", "Bob", "--frames", "500",
                "--open-inventory", "60", "--chat", "60", "--screen", "200", "--report-icons", "200");
            // The client runs 500 frames against the host's 560, so it is expected to finish
            // first.
            Assert.True(client.WaitForExit(40000), client.Output);
            Assert.True(host.WaitForExit(40000), host.Output);

            // Each lists the other with their vitals and shows the icons of what the other has open.
            string[][] seen = Screens(host.Output), clientSeen = Screens(client.Output);
            foreach (string text in new[] { "Bob", "Blood: 5L/5L", "Consciousness: 100%", "Mood: 0%" }) Assert.Contains(text, seen[0]);
            foreach (string text in new[] { "Alice", "Blood: 5L/5L", "Consciousness: 100%", "Mood: 0%" }) Assert.Contains(text, clientSeen[0]);
            // Bob opened both his inventory and the chat, so the host shows two icons for him.
            // Alice only opened her inventory, so the client shows one.
            Assert.Contains("icons: Bob Textchat Inventory", host.Output);
            Assert.Contains("icons: Alice Inventory", client.Output);

            // The list's key hides it; the name over Bob's body stays.
            Assert.DoesNotContain(seen[1], t => t.StartsWith("Blood:"));
            Assert.Contains("Bob", seen[1]);
        }

        [Fact]
        public void AChatLineTypedByEitherPlayerReachesBothThroughTheHost()
        {
            int port = HostProcess.FreePort();
            using var host = new HostProcess("--host", port.ToString(), "--name", "Alice", "--frames", "300", "--players", "2", "--say", "100", "hi Bob");
            Assert.True(host.WaitFor("Hosting as Alice", 20000), host.Output);
            using var client = new HostProcess("--join", port.ToString(), "--address", "127.0.0.1", "--name", "Bob", "--frames", "400", "--say", "60", "hello all");
            // The client must see its own line come back through the host, as well as Alice's
            // line.
            Assert.True(client.WaitFor("[chat] Bob: hello all", 20000) && client.WaitFor("[chat] Alice: hi Bob", 20000), client.Output);
            // By the time the client has seen its own line echoed, the host has already handled
            // it, so a short wait is enough.
            Assert.True(host.WaitFor("[chat] Bob: hello all", 5000), host.Output);
        }

        [Fact]
        public void TheHostPassesOnNoChatWithoutTheChatBoxAndADeadPlayersLineOnlyToTheDead()
        {
            InHostedGame(1, mates =>
            {
                MultiplayerGameRules rules = Multiplayer.rules;
                // This counts exact "Mate1: psst" lines, so each copy passed on adds one.
                int Heard() => Chat.lines.Count(l => l == "Mate1: psst");
                try
                {
                    // With the chat box on and the sender alive, the line is passed on: the count
                    // goes to 1.
                    Chat.Server_Relay(mates[0], "psst");
                    Assert.Equal(1, Heard());
                    // With the chat box off, the same line is not passed on, and the count stays
                    // 1.
                    Multiplayer.rules.EnableChatbox = false;
                    Chat.Server_Relay(mates[0], "psst");
                    Assert.Equal(1, Heard());
                    Multiplayer.rules.EnableChatbox = true;
                    // A dead sender's line is not passed on until DeadTextchat is switched on.
                    // Then it is, and the count reaches 2.
                    mates[0].body.alive = false;
                    Chat.Server_Relay(mates[0], "psst");
                    Assert.Equal(1, Heard());
                    Multiplayer.rules.DeadTextchat = true;
                    Chat.Server_Relay(mates[0], "psst");
                    Assert.Equal(2, Heard());
                }
                finally { Multiplayer.rules = rules; }
            });
        }

        [Fact]
        public void StatusIconsShowOverAPlayerInTheirInventoryOrChat()
        {
            InHostedGame(1, mates =>
            {
                ScavPlayer bob = mates[0];
                // An icon that is missing and an icon that is inactive both come back as null, so
                // the checks below test visibility rather than existence.
                Transform Icon(string kind) { Transform t = bob.body.transform.Find("MP_StatusIcon_" + kind); return t != null && t.gameObject.activeSelf ? t : null; }
                // With 30 of 40 carried, the inventory icon must use the fifth sprite of
                // CoopModAssets.inventory.
                bob.body.totalEncumberance = 30f;
                bob.body.maxEncumberance = 40f;
                bob.IsInInventory = true;
                Frames.Step();
                Assert.Same(CoopModAssets.inventory[4], Icon("Inventory").GetComponent<SpriteRenderer>().sprite);

                bob.IsChatFocused = true;
                Frames.Step();
                Assert.NotNull(Icon("Textchat"));
                // When Bob is in his inventory and in the chat at once, the two icons are expected
                // at different positions.
                Assert.NotEqual(Icon("Textchat").position, Icon("Inventory").position);

                bob.IsInInventory = false;
                Frames.Step();
                Assert.Null(Icon("Inventory"));

                // One frame with the rule off hides the chat icon. No frame runs after the rule is
                // switched back on, so the icon is still hidden when checked.
                Multiplayer.rules.EnableStatusIcons = false;
                Frames.Step();
                Multiplayer.rules.EnableStatusIcons = true;
                Assert.Null(Icon("Textchat"));
            });
        }

        [Fact]
        public void NamesShowOverOtherPlayersOnScreen()
        {
            InHostedGame(1, mates =>
            {
                // With the teammate list hidden, only the name tag shows the name.
                Input.Press(KeyCode.LeftAlt);
                Input.Release(KeyCode.LeftAlt);
                // Two frames let the key take effect before the checks.
                Frames.Run(2);
                try
                {
                    Assert.DoesNotContain(GUI.Shown, t => t.StartsWith("Blood:"));
                    // With the list hidden, the only place Mate1 can appear is the name tag over
                    // the body.
                    Assert.Contains("Mate1", GUI.Shown);
                    // Moving the body far off screen removes its tag, so the name disappears.
                    mates[0].body.transform.position = new Vector3(5000f, 0f, 0f);
                    Frames.Step();
                    Assert.DoesNotContain("Mate1", GUI.Shown);
                }
                finally
                {
                    // The list is opened again even if an assertion failed, so later tests find it
                    // shown.
                    Input.Press(KeyCode.LeftAlt);
                    Input.Release(KeyCode.LeftAlt);
                    Frames.Step();
                }
            });
        }
    }
}
