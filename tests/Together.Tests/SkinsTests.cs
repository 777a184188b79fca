/*
 * Tests for the skin replacer. They build skin folders of small one-colour PNGs, then import them
 * into numbered slots through SkinImporter and wear them with SpriteReplacerPlugin.SelectSlot.
 * Each test checks the sprites on a body, face and wound view, the exported stock sprites, the
 * menus, and the multiplayer path. That path covers the hashed zip package, the rate limiter, the
 * host's player check and the skin lock. Some tests run in process on a booted TestGame and step
 * frames by hand. Others start separate HostProcess instances and match lines in their output.
 * Tests share slot folders under the game root, and Dispose puts the default slot back after each
 * one.
 */
using System;
using System.IO;
using System.Linq;
using Host;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Together.Tests
{
    /// <summary>The skin replacer, run from the plugins' start: import, load and wear, export, and its menus.</summary>
    public class SkinsTests : IDisposable
    {
        /// <summary>
        /// Each test gets its own instance, so every test boots the test game before it runs.
        /// </summary>
        public SkinsTests() => TestGame.Boot();

        public void Dispose()
        {
            // Wearing the default slot again takes off any skin a test put on, so the next test
            // starts from stock sprites.
            SpriteReplacerPlugin.SelectSlot("default");
        }

        /// <summary>
        /// Colours far enough apart that a pixel check cannot mistake one skin file for another.
        /// </summary>
        static readonly Color32 Red = new Color32(200, 10, 10, 255), Blue = new Color32(10, 10, 200, 255), Green = new Color32(10, 200, 10, 255);

        /// <summary>A PNG of one colour; the left column is black so that mirroring shows.</summary>
        static byte[] Png(int w, int h, Color32 c)
        {
            // The texture is made at the requested size, so the PNG's dimensions match w and h
            // exactly; the size-mismatch warning in the import test relies on this.
            var t = new Texture2D(w, h);
            // Pixels are laid out row by row, so an index that is a multiple of w is the first
            // pixel of its row; those pixels form the black column.
            t.SetPixels32(Enumerable.Range(0, w * h).Select(i => i % w == 0 ? new Color32(0, 0, 0, 255) : c).ToArray());
            return t.EncodeToPNG();
        }

        static string Folder(string name)
        {
            // The six-character Guid suffix gives every call a new folder, so tests that reuse a
            // name such as "bad" or "data" never see each other's files.
            string dir = Path.Combine(Game.Root, "made", name + "-" + Guid.NewGuid().ToString("N").Substring(0, 6));
            Directory.CreateDirectory(dir);
            return dir;
        }

        static void Write(string dir, string rel, byte[] bytes)
        {
            string path = Path.Combine(dir, rel);
            // Creates the subfolder (Body, Head, WoundView and so on) before writing, so callers
            // can pass nested relative paths.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, bytes);
        }

        /// <summary>
        /// Searches inactive children too. First throws if the body has no renderer of that name,
        /// which fails the test.
        /// </summary>
        static SpriteRenderer Part(Body body, string name) => body.GetComponentsInChildren<SpriteRenderer>(true).First(r => r.gameObject.name == name);
        /// <summary>
        /// GetPixels32 returns rows from the bottom up, so y counts from the bottom edge; in an 8x8
        /// sprite, index 3*8+3 is pixel (3,3).
        /// </summary>
        static Color32 Pixel(Sprite s, int x, int y) => s.texture.GetPixels32()[y * s.texture.width + x];

        static string SkinFolder()
        {
            // A skin that passes the checks: a torso with its own left view, a back of the head,
            // and a wound view sprite.
            string src = Folder("skin");
            Write(src, "Body/experimentUpTorso.png", Png(8, 8, Red));
            Write(src, "Body/experimentUpTorso_left.png", Png(8, 8, Blue));
            Write(src, "Head/experimentHeadBack.png", Png(8, 8, Green));
            Write(src, "WoundView/thoraxMiddle.png", Png(8, 8, Red));
            return src;
        }

        [Fact]
        public void ImportChecksTheSkinAndCopiesItIntoTheSlotWithABackup()
        {
            // The bad folder holds one problem of each kind: a wrong size and an unknown sprite
            // name are only warnings, and bytes that are not a PNG are an error.
            string bad = Folder("bad");
            Write(bad, "Body/experimentUpTorso.png", Png(16, 8, Red));
            Write(bad, "Body/notASprite.png", Png(8, 8, Red));
            Write(bad, "Head/experimentHeadBack.png", new byte[] { 1, 2, 3 });
            // The slot already holds an 8x8 torso, which gives the size check something to compare
            // against and the backup something to keep.
            string slot = SpriteReplacerPlugin.SlotDirectory("slot7", 0);
            Write(slot, "Body/experimentUpTorso.png", Png(8, 8, Blue));

            SkinCheckResult check = SkinImporter.Check(bad, "slot7", 0);
            Assert.Contains(check.Warnings, w => w.Contains("notASprite"));
            Assert.Contains(check.Warnings, w => w.Contains("Size differs for experimentUpTorso.png: 16x8, slot has 8x8"));
            Assert.Contains(check.Errors, e => e.Contains("Cannot decode PNG: experimentHeadBack.png"));
            // One error is enough for Import to refuse the whole folder and return the reason in
            // its error text.
            Assert.False(SkinImporter.Import(bad, "slot7", out _, out string refused, 0));
            Assert.Contains("Cannot decode", refused);

            string good = SkinFolder();
            Assert.True(SkinImporter.Check(good, "slot7", 0).Ok);
            Assert.True(SkinImporter.Import(good, "slot7", out string backup, out string error, 0), error);
            // The imported file must be copied byte for byte, not re-encoded.
            Assert.Equal(File.ReadAllBytes(Path.Combine(good, "Body/experimentUpTorso.png")), File.ReadAllBytes(Path.Combine(slot, "Body/experimentUpTorso.png")));
            Assert.True(File.Exists(Path.Combine(slot, "Body/experimentUpTorso_left.png")));
            Assert.StartsWith(SpriteReplacerPlugin.BackupRootFor(0), backup);
            // The backup holds the slot's previous blue torso, not the newly imported red one.
            Assert.Equal(Png(8, 8, Blue), File.ReadAllBytes(Path.Combine(backup, "Body/experimentUpTorso.png")));
        }

        [Fact]
        public void HostImportsAFolderChosenInTheFolderPickerAndShowsTheChecksMessageForABadOne()
        {
            string bad = Folder("bad");
            Write(bad, "Head/experimentHeadBack.png", new byte[] { 1, 2, 3 });
            // Both hosts are started before either is waited on, so they run side by side;
            // "--frames 1" lets each one exit after a single frame.
            using var good = new HostProcess("--menu", "on", "--import-skin", SkinFolder(), "--frames", "1");
            using var refused = new HostProcess("--menu", "on", "--import-skin", bad, "--frames", "1");
            // The refused import must show the checker's error line, while the good import reports
            // the slot it now wears.
            Assert.True(good.WaitFor("host: ran", 30000) && good.Output.Contains("skins: Wearing Slot 1."), good.Output);
            Assert.True(refused.WaitFor("host: ran", 30000) && refused.Output.Contains("skins: Cannot decode PNG: experimentHeadBack.png"), refused.Output);
        }

        [Fact]
        public void TheHostsOwnSkinReachesAClientOnTheHostsPlayer()
        {
            // The host's first slot is named "Slot 1" in the output lines that the client is
            // matched against.
            int port = HostProcess.FreePort();
            using var host = new HostProcess("--host", port.ToString(), "--name", "Alice", "--import-skin", SkinFolder(), "--frames", "600");
            Assert.True(host.WaitFor("skins: Wearing Slot 1.", 30000), host.Output);
            using var client = new HostProcess("--join", port.ToString(), "--address", "127.0.0.1", "--name", "Bob", "--world", "on", "--frames", "500");
            // "covered=" appears only when the client actually dressed the host's player with the
            // received skin.
            Assert.True(client.WaitFor("set=Slot 1 covered=", 40000), client.Output);
            // The client must apply the skin to player 0, the host, under a non-zero network id.
            Assert.Matches("recv-apply net=[1-9][0-9]* player=0 set=Slot 1", client.Output);
        }

        /// <summary>Custom skins switched off in the Multiplayer tab stay off at the next start: the host's skin arrives, its body shows the game's sprites.</summary>
        [Fact]
        public void CustomSkinsSwitchedOffAndSavedShowTheGamesSpritesFromTheNextStart()
        {
            // The settings run and the later client share this data folder, which is how the saved
            // switch reaches the client's next start.
            string data = Folder("data");
            using (var settings = new HostProcess("--data", data, "--menu", "on", "--settings-tab", "Multiplayer", "--settings-toggle", "Custom skins", "--frames", "1"))
                Assert.True(settings.WaitFor("settings: Custom skins switched off", 30000) && settings.WaitForExit(30000), settings.Output);
            int port = HostProcess.FreePort();
            using var host = new HostProcess("--host", port.ToString(), "--name", "Alice", "--import-skin", SkinFolder(), "--frames", "600");
            Assert.True(host.WaitFor("skins: Wearing Slot 1.", 30000), host.Output);
            // The host does not get the data folder, so only the client has custom skins switched
            // off.
            using var client = new HostProcess("--data", data, "--join", port.ToString(), "--address", "127.0.0.1", "--name", "Bob", "--world", "on", "--frames", "300");
            // The client still receives the host's skin set, but it must reset the body to stock
            // instead of covering it.
            Assert.True(client.WaitFor("set=Slot 1 species", 40000), client.Output);
            Assert.True(client.WaitFor("host: ran", 40000), client.Output);
            Assert.DoesNotContain("set=Slot 1 covered=", client.Output);
            Assert.Contains("reset-stock", client.Output);
        }

        /// <summary>Slot 1 chosen in the Experiment skin row of the Multiplayer tab is worn from the next start.</summary>
        [Fact]
        public void ASlotChosenInASpeciesSkinRowIsWornFromTheNextStart()
        {
            string data = Folder("data");
            // Slot 1 for the Experiment species holds one sprite, so the next start must log
            // loading exactly 1 sprite.
            Write(data, "BepInEx/plugins/SpriteReplacer/Experiment/slot1/Body/experimentUpTorso.png", Png(8, 8, Red));
            using (var settings = new HostProcess("--data", data, "--menu", "on", "--settings-tab", "Multiplayer", "--settings-choose", "Experiment skin", "Slot 1", "--frames", "1"))
                Assert.True(settings.WaitFor("settings: Experiment skin chose Slot 1", 30000) && settings.WaitForExit(30000), settings.Output);
            using var next = new HostProcess("--data", data, "--menu", "on", "--frames", "1");
            Assert.True(next.WaitFor("Loaded 1 sprites from Slot 1 (Experiment).", 30000), next.Output);
        }

        [Fact]
        public void AFailedImportPutsTheSlotBackFromItsBackup()
        {
            // A slot name of its own, so this test's broken slot cannot disturb the slots used by
            // other tests.
            string slot = SpriteReplacerPlugin.SlotDirectory("slot8", 0);
            Directory.CreateDirectory(slot);
            File.WriteAllText(Path.Combine(slot, "skin.json"), "{\"old\":1}");
            // A file where the Body folder goes makes the copy fail after the backup was taken.
            File.WriteAllText(Path.Combine(slot, "Body"), "in the way");
            // Import must report failure and still return both the backup folder it made and the
            // error.
            Assert.False(SkinImporter.Import(SkinFolder(), "slot8", out string backup, out string error, 0));
            Assert.NotNull(backup);
            Assert.NotNull(error);
            // The old skin.json must be back in the slot, restored from the backup.
            Assert.Equal("{\"old\":1}", File.ReadAllText(Path.Combine(slot, "skin.json")));
        }

        [Fact]
        public void ASlotsPngsDressTheBodyFaceAndWoundViewAndTheDefaultSlotUndressesThem()
        {
            Body body = Game.EnterWorld();
            // A minimal wound view tied to the body, with one limb image that starts out showing
            // the stock thorax sprite.
            var view = new GameObject("WoundView").AddComponent<WoundView>();
            view.body = body;
            var limb = new GameObject("thorax", typeof(RectTransform), typeof(Image));
            limb.transform.SetParent(view.transform, false);
            Image thorax = limb.GetComponent<Image>();
            thorax.sprite = CharacterParts.StockSprite("thoraxMiddle");
            Frames.Step();
            FacialExpression face = body.limbs[0].GetComponent<FacialExpression>();
            // Kept so the test can later check that the default slot restores this same sprite
            // instance.
            Sprite stockTorso = Part(body, "experimentUpTorso").sprite;

            Assert.True(SkinImporter.Import(SkinFolder(), "slot1", out _, out string error, 0), error);
            Assert.True(SpriteReplacerPlugin.SelectSlot("slot1"));

            Sprite torso = Part(body, "experimentUpTorso").sprite;
            // Replaced sprites keep the stock sprite's name.
            Assert.Equal("experimentUpTorso", torso.name);
            Assert.Equal(Red, Pixel(torso, 3, 3));
            // The head PNG reaches both the face's default head and the head renderer it is
            // showing now.
            Assert.Equal(Green, Pixel(face.defaultHead, 3, 3));
            Assert.Equal(Green, Pixel(face.head.sprite, 3, 3));
            Assert.Equal(Red, Pixel(thorax.sprite, 3, 3));
            // A wound view sprite from a skin is listed as coloured.
            Assert.Contains("thoraxMiddle", SpriteReplacerPlugin.ColoredWoundSprites);

            body.SwitchDir();
            Sprite left = Part(body, "experimentUpTorso").sprite;
            Assert.Equal("experimentUpTorso_left", left.name);
            // The left view is mirrored: its black column moved to the right edge.
            Assert.Equal(new Color32(0, 0, 0, 255), Pixel(left, 7, 3));
            // The blue pixel shows that the left view comes from the _left file, not from the
            // mirrored right view.
            Assert.Equal(Blue, Pixel(left, 0, 3));
            body.SwitchDir();
            // Turning back must give the same torso sprite instance, not a rebuilt one.
            Assert.Same(torso, Part(body, "experimentUpTorso").sprite);

            Assert.True(SpriteReplacerPlugin.SelectSlot("default"));
            Assert.Same(stockTorso, Part(body, "experimentUpTorso").sprite);
            // Undressing must put back the stock instances themselves, not copies of their pixels.
            Assert.Same(CharacterParts.StockSprite("experimentHeadBack"), face.defaultHead);
            Assert.Same(CharacterParts.StockSprite("thoraxMiddle"), thorax.sprite);
        }

        [Fact]
        public void ASkinJsonSlotIsReadWithItsLeftViews()
        {
            // Two rows of three colours; the last colour has an alpha byte of 0x80, so its pixel
            // must keep alpha 128.
            string rows = "[" + string.Join(",", Enumerable.Repeat("[\"#ff0000\",\"#ff0000\",\"#00ff0080\"]", 2)) + "]";
            // Index 0 of the expie array carries rows in its second entry, which the test reads
            // from the face's default head, and index 3 carries the torso. The left view sets only
            // two pixels by x, y and colour, and one colour is malformed on purpose.
            string json = "{\"skinProtocol\":\"2\",\"skins\":{\"expie\":[[null," + rows + "],[],[],[" + rows + "]]},"
                + "\"left\":{\"expie\":[[],[],[],[{\"w\":3,\"h\":2,\"c\":[[0,0,\"#0000ff\"],[2,1,\"bad\"]]}]]}}";
            string src = Folder("json");
            File.WriteAllText(Path.Combine(src, "skin.json"), json);
            Assert.True(SkinImporter.Import(src, "slot2", out _, out string error, 0), error);
            Body body = Game.EnterWorld();
            Frames.Step();
            Assert.True(SpriteReplacerPlugin.SelectSlot("slot2"));

            Sprite torso = Part(body, "experimentUpTorso").sprite;
            // Pixel (0,0) is bottom-left, the first colour of a row, which is red.
            Assert.Equal(new Color32(255, 0, 0, 255), Pixel(torso, 0, 0));
            // Pixel (2,1) is the third colour of a row, the green one, decoded with its alpha.
            Assert.Equal(new Color32(0, 255, 0, 128), Pixel(torso, 2, 1));
            Assert.Equal(new Color32(255, 0, 0, 255), Pixel(body.limbs[0].GetComponent<FacialExpression>().defaultHead, 0, 1));
            body.SwitchDir();
            Sprite left = Part(body, "experimentUpTorso").sprite;
            Assert.Equal("experimentUpTorso_left", left.name);
            // Top-left blue in the file, mirrored to the top-right; texture rows run bottom-up.
            Assert.Equal(new Color32(0, 0, 255, 255), Pixel(left, 2, 1));
            // The one malformed entry is counted and logged, and the import still succeeds.
            Assert.Contains(TestGame.Log, l => l.Contains("1 colors that are not #rrggbb"));
        }

        [Fact]
        public void EnteringAWorldExportsTheStockSpritesWithoutOverwriting()
        {
            // The export folder is cleared first, so any file in it afterwards was written by this
            // test or by the export.
            string root = Path.Combine(SpriteReplacerPlugin.SpeciesRoot(0), "default");
            if (Directory.Exists(root)) Directory.Delete(root, true);
            // A one-byte file stands where the stock torso would go, so the test can check the
            // export does not overwrite an existing file.
            Write(root, "Body/experimentUpTorso.png", new byte[] { 7 });
            // A worn skin's wound view sprite is no default.
            Assert.True(SkinImporter.Import(SkinFolder(), "slot3", out _, out string error, 0), error);
            Assert.True(SpriteReplacerPlugin.SelectSlot("slot3"));

            Game.EnterWorld();

            Assert.Equal(new byte[] { 7 }, File.ReadAllBytes(Path.Combine(root, "Body/experimentUpTorso.png")));
            var exported = new Texture2D(2, 2);
            // The 2x2 size is only a starting size; LoadImage resizes the texture to the PNG it
            // reads.
            Assert.True(exported.LoadImage(File.ReadAllBytes(Path.Combine(root, "Body/experimentDownTorso.png"))));
            Assert.Equal(CharacterParts.StockSprite("experimentDownTorso").texture.GetPixels32(), exported.GetPixels32());
            // Although slot3 is worn, the exported wound view must hold the stock pixels, not the
            // skin's.
            Assert.True(exported.LoadImage(File.ReadAllBytes(Path.Combine(root, "WoundView/thoraxMiddle.png"))));
            Assert.Equal(CharacterParts.StockSprite("thoraxMiddle").texture.GetPixels32(), exported.GetPixels32());
            Assert.True(File.Exists(Path.Combine(root, "Head/experimentHeadBack.png")));
            // Species index 2 gets its own default folder with its own sprite names.
            Assert.True(File.Exists(Path.Combine(SpriteReplacerPlugin.SpeciesRoot(2), "default/Body/duneUpTorso.png")));
        }

        [Fact]
        public void TheBugReportRowShowsOnTheSkinReplacerTabInTheGamesTheme()
        {
            Game.MainMenu();
            Frames.Step();
            SettingsMenu menu = SettingsMenu.instance;
            // The settings window's tab of the registered category, as a player clicks it.
            Game.OpenSettingsTab("Skin Replacer");

            // Single fails the test if the row is missing or shown twice.
            Transform row = menu.content.Cast<Transform>().Single(t => t.name == "SpriteReplacerBugReport");
            Button[] buttons = row.GetComponentsInChildren<Button>();
            Assert.Equal(2, buttons.Length);
            Assert.Equal("GameFont", row.GetComponentInChildren<TMPro.TextMeshProUGUI>().font.name);
            // Both checks confirm the row uses the game's own font and button frame.
            Assert.Equal("buttonFrame", buttons[0].GetComponent<Image>().sprite.texture.name);
            buttons[0].onClick.Invoke();
            Assert.Contains(Application.OpenedUrls, u => u.Contains("/issues"));

            Game.OpenSettingsTab("GENERAL");
            // The row belongs only to its own tab and is removed when another tab opens.
            Assert.DoesNotContain(menu.content.Cast<Transform>(), t => t.name == "SpriteReplacerBugReport");
        }

        [Fact]
        public void TheSkinsButtonShowsOnTheMainMenuAndItsPopupHoldsBackMenuClicks()
        {
            Game.MainMenu();
            // The menu gate needs the intro to have played before it shows the button.
            PreRunScript.didIntro = true;
            Frames.Step();
            Button skins = UnityEngine.Object.FindObjectsOfType<Button>(true).Single(b => b.gameObject.name == "Skins");
            // The menu gate shows the button on the main menu once the intro played, and not in a world.
            Assert.True(skins.gameObject.activeSelf);

            var start = new GameObject("Start").AddComponent<AdaptiveButton>();
            SkinMenuUI.OpenPopupForChoice();
            Assert.True(SkinMenuUI.IsPopupOpen);
            start.Clicked();
            // While the popup is open, a click on a menu button behind it is not counted.
            Assert.Equal(0, start.clicks);
            skins.onClick.Invoke();
            // Clicking the Skins button again closes the popup, and later clicks go through.
            Assert.False(SkinMenuUI.IsPopupOpen);
            start.Clicked();
            Assert.Equal(1, start.clicks);
            // The folder picker is Windows-only.
            Assert.False(NativeDialogs.TryPickFolder("pick", Game.Root, out _));
            // Reset before entering a world, so the intro flag set above does not carry on.
            PreRunScript.didIntro = false;
            Game.EnterWorld();
            GameObject mp = UIManager.MP_MENU_BUTTON;
            // Any multiplayer menu button is turned off for this step and turned back on at the
            // end.
            mp?.SetActive(false);
            Frames.Step();
            Assert.False(skins.gameObject.activeSelf);
            // In a world the button shows with the plain pause menu (the settings window closed).
            SettingsMenu settings = SettingsMenu.instance;
            // Clearing the settings instance makes the pause screen count as the plain pause menu,
            // not the settings window.
            SettingsMenu.instance = null;
            // Reuses the existing pause handler if there is one, and creates a minimal handler and
            // container only when they are missing.
            var pause = PauseHandler.main ?? new GameObject("Pause").AddComponent<PauseHandler>();
            pause.pauseContainer = pause.pauseContainer ?? new GameObject("PauseContainer");
            pause.pauseContainer.SetActive(true);
            pause.isPaused = true;
            Frames.Step();
            Assert.True(skins.gameObject.activeSelf);
            pause.isPaused = false;
            pause.pauseContainer.SetActive(false);
            // The shared settings instance and the paused state are put back for the tests that
            // follow.
            SettingsMenu.instance = settings;
            mp?.SetActive(true);
        }

        [Fact]
        public void UploadFloodsAreBlockedForLongerEachTime()
        {
            // With 8 uploads allowed per window, the ninth is the first flood.
            var limiter = new MpRateLimiter(8, 10f);
            for (int i = 0; i < 8; i++) Assert.True(limiter.Check(3, 0f).Allowed);
            MpRateLimiter.Result first = limiter.Check(3, 1f);
            // The first flood is accepted once and records strike 1 with a 10-second wait.
            Assert.True(first.AcceptOnce);
            Assert.Equal((10f, 1), (first.RetryIn, first.Strikes));
            // At 5 seconds the 10-second block still holds.
            Assert.False(limiter.Check(3, 5f).Allowed);
            for (int i = 0; i < 8; i++) limiter.Check(3, 11f);
            // Every Check call counts, including the two on this line; after another flood at 11
            // seconds the second strike blocks for 60 seconds.
            Assert.Equal((60f, 2), (limiter.Check(3, 11f).RetryIn, limiter.Check(3, 11f).Strikes));
            // Limits are kept per player, so player 4 is unaffected by player 3's strikes.
            Assert.True(limiter.Check(4, 11f).Allowed);
        }

        [Fact]
        public void ASharedSkinTravelsAsAZipNamedByItsHash()
        {
            string src = Folder("pack");
            Write(src, "Body/experimentUpTorso.png", Png(8, 8, Red));
            Write(src, "Body/experimentUpTorso_left.png", Png(8, 8, Blue));
            // A 4x4 wound view sprite checks that sizes other than 8x8 survive the round trip.
            Write(src, "WoundView/thoraxMiddle.png", Png(4, 4, Green));
            Assert.True(SkinImporter.Import(src, "slot9", out _, out string error, 0), error);
            MpSkinPackage package = MpSkinPackage.FromSlot("slot9");
            MpSkinPackage again = MpSkinPackage.FromZip(package.Zip, package.Hash, "Slot 9");

            // Packing the same slot twice gives the same hash, which is what lets the zip be named
            // by it.
            Assert.Equal(package.Hash, MpSkinPackage.FromSlot("slot9").Hash);
            Assert.Equal(package.ContentHash, again.ContentHash);
            // Only sprites with their own name come back as keys; the _left file does not appear
            // among them.
            Assert.Equal(new[] { "experimentUpTorso", "thoraxMiddle" }, again.Sprites.Keys.OrderBy(k => k));
            Assert.Contains("thoraxMiddle", again.ColoredWoundSprites);
            Assert.Equal(Red, Pixel(again.Sprites["experimentUpTorso"], 3, 3));
            // A hash other than the package's own makes FromZip return null instead of a package.
            Assert.Null(MpSkinPackage.FromZip(package.Zip, new string('0', 64), "Slot 9"));
            again.Dispose();
            package.Dispose();
        }

        [Theory]
        [InlineData("{\"skinProtocol\":\"9\",\"skins\":{\"expie\":[[null,[[\"#ffffff\"]]]]}}", "protocol '9'")]
        [InlineData("{\"skins\":{\"milky\":[[[[\"#ffffff\"]]]]}}", "no sprites for expie")]
        [InlineData("{\"skins\":", "not valid JSON")]
        public void ASkinJsonThatCannotBeWornIsRefusedWithTheReason(string json, string reason)
        {
            Assert.False(Casualties.Together.SkinJson.TryParse(json, 0, out _, out string error));
            Assert.Contains(reason, error);
        }

        /// <summary>A client's skin upload as its MpSkinSync sends it: the custom command line of the skin channel.</summary>
        static string Upload(MpSkinPackage package, uint player) =>
            "cucorelib spritereplacer.skin.full 1 " + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(new Newtonsoft.Json.Linq.JObject
            {
                ["clientId"] = player, ["playerId"] = player, ["setName"] = package.SetName, ["species"] = package.Species,
                ["hash"] = package.Hash, ["skinProtocol"] = package.Protocol, ["zip"] = Convert.ToBase64String(package.Zip),
            }.ToString(Newtonsoft.Json.Formatting.None)));

        [Fact]
        public void TheHostChecksStoresAndShowsAClientsSkinAndItsLockStopsTheClientsChange()
        {
            // Two slots differing only in torso colour, so the torso pixel shows which upload the
            // host accepted.
            foreach (string slot in new[] { "slot4", "slot5" })
            {
                string src = Folder(slot);
                Write(src, "Body/experimentUpTorso.png", Png(8, 8, slot == "slot4" ? Red : Green));
                Assert.True(SkinImporter.Import(src, slot, out _, out string error, 0), error);
            }
            MpSkinPackage red = MpSkinPackage.FromSlot("slot4"), green = MpSkinPackage.FromSlot("slot5");
            Game.EnterWorld();
            // This process hosts the game at a free port on all addresses.
            Assert.True(Game.Connect("Alice", "0.0.0.0:" + HostProcess.FreePort(), true));
            var bob = new GameObject("Player Bob").AddComponent<ScavPlayer>();
            try
            {
                // The fake joining player has id 1, which the host compares against the id claimed
                // in each upload.
                bob.playerId = 1;
                bob.body = new GameObject("Body Bob").AddComponent<Body>();
                bob.ApplyNameAndColor("Bob", new Color24(255, 255, 255));
                Frames.Step();
                // Two frames are stepped before the torso renderer is looked up.
                Frames.Step();
                SpriteRenderer torso = Part(bob.body, "experimentUpTorso");

                // A line claiming another player's id is refused; Bob's own is shown.
                ServerMain.Server_RunCustomCommand(bob, Upload(red, 2));
                Assert.Same(CharacterParts.StockSprite("experimentUpTorso"), torso.sprite);
                Assert.Contains(TestGame.Log, l => l.Contains("rejected skin: claimed player 2, sender 1"));
                // The upload with the player's own id is accepted, and its red torso is the skin
                // the lock later protects.
                ServerMain.Server_RunCustomCommand(bob, Upload(red, 1));

                // Under the host's lock the next skin is refused and Bob keeps his.
                Assert.True(Game.Click("Lock skins"));
                Assert.True(SkinLock.IsLocked);
                ServerMain.Server_RunCustomCommand(bob, Upload(green, 1));
                Assert.Contains(TestGame.Log, l => l.Contains("rejected locked skin from player 1"));
                // The locked change is rejected, so the torso keeps the red pixel from the
                // accepted upload.
                Assert.Equal(Red, Pixel(torso.sprite, 3, 3));
            }
            finally
            {
                // The lock and the fake player are cleared even when an assertion fails, so later
                // tests start unlocked and with no extra player.
                SkinLock.SetLocked(false);
                UnityEngine.Object.DestroyImmediate(bob.gameObject);
                Game.Leave();
                Frames.Step();
                red.Dispose();
                green.Dispose();
            }
        }
        /// <summary>Runs frames in real time until the condition holds (false at the time limit).</summary>
        static bool RunUntil(Func<bool> condition, int milliseconds)
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            // The condition is checked before every frame, so a condition that already holds
            // returns true at once without stepping.
            while (!condition())
            {
                // The limit is only checked after a false condition, so it can run over by up to
                // one frame step and sleep.
                if (clock.ElapsedMilliseconds > milliseconds) return false;
                Frames.Step();
                // Time.frameStep is in seconds, and the sleep keeps real time close to game time
                // so the other process can answer.
                System.Threading.Thread.Sleep((int)(Time.frameStep * 1000));
            }
            return true;
        }

        [Fact]
        public void AClientsSkinIsCheckedStoredAndShownAtTheHostWhoseLockStopsItsChanges()
        {
            // Three slots with three torso colours: the first worn on joining, the one allowed
            // change, and a last change that the lock refuses.
            foreach (string slot in new[] { "slot4", "slot5", "slot6" })
            {
                string src = Folder(slot);
                Write(src, "Body/experimentUpTorso.png", Png(8, 8, slot == "slot4" ? Red : slot == "slot5" ? Green : Blue));
                Assert.True(SkinImporter.Import(src, slot, out _, out string error, 0), error);
            }
            // Worn before connecting, so slot4 is the skin uploaded on joining.
            Assert.True(SpriteReplacerPlugin.SelectSlot("slot4"));
            int port = HostProcess.FreePort();
            // The host starts with the lock on and is waited on until it reports it, so the join
            // happens under the lock.
            using var host = new HostProcess("--host", port.ToString(), "--name", "Alice", "--skin-lock", "on", "--frames", "800");
            Assert.True(host.WaitFor("host set locked=True", 20000), host.Output);
            try
            {
                Game.EnterWorld();
                Assert.True(Game.Connect("Bob", "127.0.0.1:" + port, false));
                // The upload is checked (sender, rate, lock: a first skin under the lock is let in) and stored.
                Assert.True(RunUntil(() => SkinLock.IsLocked && SkinLock.CanChangeOnce, 20000),
                    string.Join("\n", TestGame.Log.Where(l => l.Contains("[skin]") || l.Contains("MP ")).TakeLast(30)) + "\n----\n" + host.Output);
                Assert.True(host.WaitFor("host-store", 5000), host.Output);
                // The host must have bound the stored Slot 4 skin and covered one sprite with it.
                Assert.Matches("bind-result [0-9]+ set=Slot 4 covered=1", host.Output);

                // The host grants one change under its lock; after it the lock holds the skin.
                Assert.True(SpriteReplacerPlugin.SelectSlot("slot5"));
                // Using the one granted change clears CanChangeOnce.
                Assert.True(RunUntil(() => !SkinLock.CanChangeOnce, 10000));
                Assert.True(host.WaitFor("set=Slot 5 covered=1", 10000), host.Output);
                // With no change left, selecting another slot is refused locally and the worn slot
                // stays slot5.
                Assert.False(SpriteReplacerPlugin.SelectSlot("slot6"));
                Assert.Equal("slot5", SpriteReplacerPlugin.ActiveSlot);
            }
            finally
            {
                Game.Leave();
                // After leaving, waits up to 2 seconds for the multiplayer body to shut down so
                // the next test does not find it still active.
                RunUntil(() => !MpBody.IsActive, 2000);
            }
        }
    }
}
