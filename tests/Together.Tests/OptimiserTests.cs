/*
 * Each test checks one optimiser or evidence behaviour in the game that TestGame.Boot sets up per
 * test: the choice prompt's skin, TextMeshPro and Resources logging, Verbose read from a config
 * file by a separate HostProcess, wall-hole activation by distance, the body's cached component
 * lookups, and the ten-second evidence summary. Log checks go through Lines, which counts matching
 * lines in the shared TestGame.Log under its lock. Counts cover the whole log, so the tests
 * compare totals across phases. The Probe/FindTheBug entry and Multiplayer.verbose are switched
 * inside try, and finally puts them back.
 */
using System.Linq;
using BepInEx.Configuration;
using Host;
using TMPro;
using UnityEngine;
using Xunit;

namespace Together.Tests
{
    public class OptimiserTests
    {
        public OptimiserTests() => TestGame.Boot();

        [Fact]
        public void ChoicePromptDrawsWithThePromptSkinAndRestoresIt()
        {
            var prompt = new GameObject("prompt").AddComponent<UIChoicePrompt>();
            // Progress 1 makes the prompt draw in the stepped frame. It is reset to 0 afterwards
            // so later tests do not show it.
            UIChoicePrompt.prompt_show_progress = 1f;
            Frames.Step();
            UIChoicePrompt.prompt_show_progress = 0f;
            Object.Destroy(prompt.gameObject);
            // The prompt drew its button with the prompt texture, and the shared GUI skin's button
            // is back on the normal texture afterwards.
            Assert.Same(UIBullshit.promptButtonTexture, prompt.drawnButton);
            Assert.Same(UIBullshit.buttonTexture, GUI.skin.button.normal.background);
        }
    
        static int Lines(string part) { lock (TestGame.Log) return TestGame.Log.Count(l => l.Contains(part)); }

        [Fact]
        public void EvidenceLoggersWriteOnlyWhileTheirConfigOrVerboseIsOn()
        {
            Assert.True(Plugin.main.Config.TryGetEntry("Probe", "FindTheBug", out ConfigEntry<bool> probe));
            var label = new GameObject("evidence-label").AddComponent<TextMeshProUGUI>();
            Resources.Register("evidence/probe", new GameObject("probe-asset"));
            // Draw makes the label hold chars letters and rebuilds its mesh, which can grow its
            // buffer, then loads the registered asset.
            void Draw(int chars)
            {
                label.text = new string('a', chars);
                label.ForceMeshUpdate();
                Resources.Load<GameObject>("evidence/probe");
            }
            try
            {
                probe.Value = false;
                Multiplayer.verbose = false;
                // 200 characters are drawn with both switches off and nothing may be logged. The
                // buffer still grows, since the next line reports old=256.
                Draw(200);
                Assert.Equal(0, Lines("tmp grow path=evidence-label"));
                Assert.Equal(0, Lines("kind=Load path=evidence/probe"));

                probe.Value = true;
                Draw(300);
                // 300 characters grow 256 to 512, logged once now that the probe is on.
                Assert.Equal(1, Lines("tmp grow path=evidence-label old=256 new=512"));
                Assert.Equal(1, Lines("load enter depth=1 kind=Load path=evidence/probe type=GameObject"));

                probe.Value = false;
                Multiplayer.verbose = true;
                // With only verbose on, 600 characters grow 512 to 1024. The load line count
                // reaches 2 in all, one from each logging phase.
                Draw(600);
                Assert.Equal(1, Lines("tmp grow path=evidence-label old=512 new=1024"));
                Assert.Equal(2, Lines("load enter depth=1 kind=Load path=evidence/probe type=GameObject"));
            }
            finally
            {
                probe.Value = true;
                Multiplayer.verbose = false;
                Object.Destroy(label.gameObject);
            }
        }

        [Fact]
        public void VerboseInThePluginsConfigSwitchesBothLogsDetail()
        {
            string data = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "together-verbose-" + System.Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(System.IO.Path.Combine(data, "BepInEx", "config"));
            // The config file under data/BepInEx/config sets Verbose in its Debug section. The
            // process reads it through --data.
            System.IO.File.WriteAllText(System.IO.Path.Combine(data, "BepInEx", "config", "together.multiplayer.cfg"), "[Debug]\nVerbose = true\n");
            using (var game = new HostProcess("--data", data, "--world", "on", "--frames", "100"))
            {
                Assert.True(game.WaitForExit(60000), game.Output);
                // Both lines appear only with detailed logging, which shows the one setting
                // switched both logs.
                Assert.Contains("Body.Attack cantHit TRANSPILER replaced", game.Output);
                Assert.Contains("[ItemUpdateInator] dump empty side=offline", game.Output);
            }
            // The directory is deleted only after the using block has disposed the process.
            System.IO.Directory.Delete(data, true);
        }
    
        [Fact]
        public void OnlyWallHolesNearTheLocalBodyAreActive()
        {
            Body body = Game.EnterWorld();
            if (WorldGeneration.world == null) new GameObject("World").AddComponent<WorldGeneration>();
            var map = new GameObject("walls").AddComponent<UnityEngine.Tilemaps.Tilemap>();
            var prefab = new GameObject("wallholes_small");
            // The two holes are children of a Tilemap, one at (10,10) near the body and one at
            // (500,500).
            GameObject near = Object.Instantiate(prefab, new Vector3(10f, 10f, 0f), Quaternion.identity, map.transform);
            GameObject far = Object.Instantiate(prefab, new Vector3(500f, 500f, 0f), Quaternion.identity, map.transform);
            Frames.Step();
            Assert.True(near.activeSelf);
            Assert.False(far.activeSelf);

            // Moving the body to the far hole swaps the two states after one frame.
            body.transform.position = new Vector3(500f, 500f, 0f);
            Frames.Step();
            Assert.False(near.activeSelf);
            Assert.True(far.activeSelf);
            Object.Destroy(map.gameObject);
        }
    
        [Fact]
        public void BodyUpdateReadsPainkillersAndMindwipeThroughTheCache()
        {
            Body body = Game.EnterWorld();
            // No cache miss may be logged before the test adds its components.
            Assert.DoesNotContain(TestGame.Log, l => l.Contains("body cache missed"));
            body.gameObject.AddComponent<Painkillers>().strength = 0.7f;
            body.gameObject.AddComponent<MindwipeScript>().active = true;
            // The lookups of the body's first update missed: they are tried again 45 frames later.
            Frames.Step();
            // The first frame's lookups missed, so the cached values are still 0 and false.
            Assert.Equal(0f, body.painRelief);
            Assert.False(body.mindwiped);
            // By 45 frames later the cache has been refreshed and reads 0.7 and true.
            Frames.Run(45);
            Assert.Equal(0.7f, body.painRelief);
            Assert.True(body.mindwiped);

            // The destroy takes effect at the end of the frame, so one step brings pain relief
            // back to 0.
            Object.Destroy(body.GetComponent<Painkillers>());
            Frames.Step();
            Assert.Equal(0f, body.painRelief);
        }
    
        [Fact]
        public void EvidenceSummaryComesEveryTenSecondsWhileOnWithEachWindowsPours()
        {
            Assert.True(Plugin.main.Config.TryGetEntry("Probe", "FindTheBug", out ConfigEntry<bool> probe));
            const string summary = "[findthebuginator] evidence guiHud=";
            // Next waits up to 1100 frames for a summary line beyond the current count. Last
            // returns the newest summary, and throws if there is none.
            bool Next() { int n = Lines(summary); return Frames.RunUntil(() => Lines(summary) > n, 1100); }
            string Last() { lock (TestGame.Log) return TestGame.Log.Last(l => l.Contains(summary)); }
            try
            {
                probe.Value = false;
                int before = Lines(summary);
                // With the probe off, 600 frames pass without a new summary.
                Frames.Run(600);
                Assert.Equal(before, Lines(summary));
                probe.Value = true;
                Assert.True(Next());

                Game.EnterWorld();
                var flask = new GameObject("flask").AddComponent<WaterContainerItem>();
                // A single pour (flask to itself) lands in the current window.
                PlayerCamera.main.StartLiquidTransfer(flask, flask);
                Assert.True(Next());
                // The summary ending that window ends " pours=1", and the following one ends "
                // pours=0", so the count restarts with each window.
                Assert.EndsWith(" pours=1", Last());
                Assert.True(Next());
                Assert.EndsWith(" pours=0", Last());
                Object.Destroy(flask.gameObject);
            }
            finally { probe.Value = true; }
        }
    }
}
