/*
 * The tests drive the in-process game that TestGame.Boot sets up for each test. With Frames.Step,
 * Run and RunUntil they advance frames and check what the optimiser puts to sleep, wakes or keeps
 * simulating, and what its profiler and evidence loggers write to TestGame.Log. Several tests add
 * Harmony prefixes at low priority, so they see whether an earlier prefix skipped a method, and
 * remove them by id in finally. Tests that host call Game.Connect first and Net.ShutdownReset in
 * finally. InWorld and the finally blocks put back the camera, the world flag and destroyed
 * objects, and step one more frame so later tests start clean. The two Steam tests start separate
 * processes through HostProcess and read their Output.
 */
using System.Linq;
using Host;
using UnityEngine;
using UnityEngine.LowLevel;
using Xunit;

namespace Together.Tests
{
    /// <summary>Chunk sleep, bag sleep and the profiler, as the optimiser runs them.</summary>
    public class OptimiserClusterTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so TestGame.Boot runs before every test in
        /// this class.
        /// </summary>
        public OptimiserClusterTests() => TestGame.Boot();

        /// <summary>
        /// Counts the log lines that contain part, holding the lock on TestGame.Log while counting,
        /// since the log is shared. The tests take counts before and after and compare them.
        /// </summary>
        static int Lines(string part) { lock (TestGame.Log) return TestGame.Log.Count(l => l.Contains(part)); }

        /// <summary>A generated world with a new local body; the main camera goes back to its place afterwards.</summary>
        static void InWorld(System.Action<Body> test)
        {
            Body body = Game.EnterWorld();
            // A WorldGeneration is made only when none exists, so one left from an earlier test is
            // reused.
            if (WorldGeneration.world == null) new GameObject("World").AddComponent<WorldGeneration>();
            SharedMain.LocalWorldIsGenerated = true;
            Vector3 camera = Camera.main.transform.position;
            // The body starts at the camera's position, so "near" in the tests means near both the
            // body and the camera.
            body.transform.position = camera;
            try { test(body); }
            finally
            {
                // The flag and camera position are put back even when the test throws, since later
                // tests rely on them.
                SharedMain.LocalWorldIsGenerated = false;
                Camera.main.transform.position = camera;
            }
        }

        [Fact]
        public void FarBuildingsSleepAfterASecondAndWakeWhenTheBodyComesNear() => InWorld(body =>
        {
            var crate = new GameObject("crate").AddComponent<BuildingEntity>();
            // The crate starts 500 units away on both axes, far from body and camera.
            crate.transform.position = body.transform.position + new Vector3(500f, 500f, 0f);
            // After 30 frames it is still awake, and after 70 frames in all it sleeps. The sleep
            // delay falls between those two counts.
            Frames.Run(30);
            Assert.True(crate.gameObject.activeSelf);
            Frames.Run(40);
            Assert.False(crate.gameObject.activeSelf);

            // Body and camera are both moved onto the crate, and it must wake within 15 frames.
            body.transform.position = crate.transform.position;
            Camera.main.transform.position = crate.transform.position;
            Frames.Run(15);
            Assert.True(crate.gameObject.activeSelf);
            Object.Destroy(crate.gameObject);
        });

        [Fact]
        public void ItemsInAClosedBagSleepWithTheirDecayTickingAndWakeWhenItOpens() => InWorld(body =>
        {
            var bag = new GameObject("bag");
            // The "backpack" id on the bag's Item, together with its Container, is what makes this
            // a bag whose contents can sleep.
            bag.AddComponent<Item>().id = "backpack";
            Container box = bag.AddComponent<Container>();
            var apple = new GameObject("apple").AddComponent<Item>();
            apple.decayRate = 0.01f;
            box.LoadItem(apple);
            // One frame after loading, the apple in the closed bag is inactive.
            Frames.Step();
            Assert.False(apple.gameObject.activeSelf);
            float condition = apple.condition;
            // Ten frames later its condition must have dropped below the saved value, so decay
            // keeps running while the object sleeps.
            Frames.Run(10);
            Assert.True(apple.condition < condition);

            // Opening wakes the apple at once, before any frame. The step after shows the
            // optimiser does not put it back to sleep while the bag is open.
            PlayerCamera.main.OpenContainer(box);
            Assert.True(apple.gameObject.activeSelf);
            Frames.Step();
            Assert.True(apple.gameObject.activeSelf);
            // Closing takes one frame to put the apple back to sleep.
            PlayerCamera.main.CloseContainer();
            Frames.Step();
            Assert.False(apple.gameObject.activeSelf);
            Object.Destroy(bag);
        });
    
        sealed class SlowUpdate : MonoBehaviour
        {
            /// <summary>
            /// Each Update sleeps 2 ms, giving the script update phase a cost the profiler cannot
            /// miss.
            /// </summary>
            void Update() => System.Threading.Thread.Sleep(2);
        }

        [Fact]
        public void ProfilerWrapsThePlayerLoopAndReportsEveryTenSeconds()
        {
            // The profiler's wrapping is checked in the player loop itself: FindTheBugInator is
            // first at the top level and FrameEnd is last.
            PlayerLoopSystem[] top = PlayerLoop.GetCurrentPlayerLoop().subSystemList;
            Assert.Equal("FindTheBugInator", top[0].type.Name);
            Assert.Equal("FrameEnd", top[top.Length - 1].type.Name);
            PlayerLoopSystem update = top.First(s => s.type == typeof(UnityEngine.PlayerLoop.Update));
            // Inside Update, PhaseBegin and PhaseEnd bracket ScriptRunBehaviourUpdate as its first
            // three subsystems, so script time is measured apart.
            Assert.Equal(new[] { "PhaseBegin", "ScriptRunBehaviourUpdate", "PhaseEnd" }, update.subSystemList.Take(3).Select(s => s.type.Name));

            var slow = new GameObject("slow").AddComponent<SlowUpdate>();
            try
            {
                // Waits up to 8000 frames for a report containing a line that starts with "phase
                // Update.ScriptRunBehaviourUpdate ". Reports span several lines, hence the "\n".
                Assert.True(Frames.RunUntil(() => Lines("\nphase Update.ScriptRunBehaviourUpdate ") > 0, 8000));
            }
            finally { Object.Destroy(slow.gameObject); }
            string report;
            // Takes the latest report. Last throws if there is none, which fails the test. The
            // report must hold both an "opt" and a "game" section line.
            lock (TestGame.Log) report = TestGame.Log.Last(l => l.Contains("[findthebuginator] ") && l.Contains(" frames="));
            Assert.Contains("\nopt ", report);
            Assert.Contains("\ngame ", report);
        }

        [Fact]
        public void ProfilerChargesTheCoresAreasAndSteamBytesOfAGameOverSteam()
        {
            string steam = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "together-steam-" + System.Guid.NewGuid().ToString("N"));
            // The host runs with a world for 1200 frames, and the client must finish its 700
            // frames and exit within a minute.
            using var host = new HostProcess("--steam", steam, "--steam-host", "AliceGame", "--name", "Alice", "--world", "on", "--frames", "1200");
            Assert.True(host.WaitFor("Hosting as Alice", 20000), host.Output);
            using var client = new HostProcess("--steam", steam, "--steam-join", "AliceGame", "--name", "Bobby", "--frames", "700");
            Assert.True(client.WaitForExit(60000), client.Output);
            // The host's first report with Steam bytes both ways: each area the core charges took time.
            string report = System.Text.RegularExpressions.Regex.Match(host.Output, @"steamOut=(?!0\.0KB)[^\n]* in=(?!0\.0KB)[^\n]*(\n[^\n]*){15}").Value;
            foreach (string area in new[] { "transport", "les", "chunks", "late" })
                Assert.Matches("\n" + area + @" (?!0\.00/0\.00ms)", report);
        }
    
        /// <summary>
        /// Counts calls to GetClosestChunkRenderer whose original was skipped, that is, answered by
        /// a prefix that ran before this low-priority one.
        /// </summary>
        static int cachedLookups;
        /// <summary>
        /// Harmony fills __runOriginal with false when an earlier prefix has already chosen to skip
        /// the original method.
        /// </summary>
        static void CountCached(bool __runOriginal) { if (!__runOriginal) cachedLookups++; }

        [Fact]
        public void HostedItemUpdatesSeeTheirChunkThroughTheCachedRenderer()
        {
            Assert.True(Game.Connect("Alice", "0.0.0.0:" + HostProcess.FreePort(), true));
            Game.EnterWorld();
            if (WorldGeneration.world == null) new GameObject("World").AddComponent<WorldGeneration>();
            var harmony = new HarmonyLib.Harmony("tests.optimiser.itemtick");
            // The counter goes in as a prefix at Priority.Low, so it runs after the optimiser's
            // own prefix and can see whether that prefix skipped the lookup.
            harmony.Patch(HarmonyLib.AccessTools.Method(typeof(WorldGeneration), "GetClosestChunkRenderer"),
                new HarmonyLib.HarmonyMethod(typeof(OptimiserClusterTests), nameof(CountCached)) { priority = HarmonyLib.Priority.Low });
            var apple = new GameObject("apple").AddComponent<Item>();
            apple.transform.position = Camera.main.transform.position;
            try
            {
                Frames.Step();
                // After one frame the apple at the camera's position is in a shown chunk.
                Assert.True(apple.inShownChunk);
                int cached = cachedLookups;
                Frames.Run(5);
                // Five frames must add at least five cached lookups, so every frame's update went
                // through the cache.
                Assert.True(cachedLookups >= cached + 5);
                Assert.True(apple.inShownChunk);

                // In another chunk the world is asked again: out of the camera's view.
                apple.transform.position += new Vector3(500f, 0f, 0f);
                Frames.Step();
                Assert.False(apple.inShownChunk);
            }
            finally
            {
                // The patch is removed by the same id, so only this test's prefix goes, and the
                // frame step lets the destroy take effect before the next test.
                harmony.UnpatchAll("tests.optimiser.itemtick");
                Net.ShutdownReset();
                Object.Destroy(apple.gameObject);
                Frames.Step();
            }
        }
    
        static int geyserUpdates;
        /// <summary>
        /// Unlike CountCached, this counts the updates that did run: a geyser update skipped by an
        /// earlier prefix was not simulated.
        /// </summary>
        static void CountGeyser(bool __runOriginal) { if (__runOriginal) geyserUpdates++; }

        [Fact]
        public void TheHostSimulatesTheChunksAroundItsPlayerAndAThrownRockUntilItsKeepExpires()
        {
            Assert.True(Game.Connect("Alice", "0.0.0.0:" + HostProcess.FreePort(), true));
            Body body = Game.EnterWorld();
            if (WorldGeneration.world == null) new GameObject("World").AddComponent<WorldGeneration>();
            var harmony = new HarmonyLib.Harmony("tests.optimiser.simkeep");
            harmony.Patch(HarmonyLib.AccessTools.Method(typeof(GeyserScript), "Update"),
                new HarmonyLib.HarmonyMethod(typeof(OptimiserClusterTests), nameof(CountGeyser)) { priority = HarmonyLib.Priority.Low });
            // 80 units away: in the players' range, but out of the chunks around Alice.
            var geyser = new GameObject("geyser").AddComponent<GeyserScript>();
            geyser.transform.position = body.transform.position + new Vector3(80f, 0f, 0f);
            // Steps one frame and reports whether the geyser's Update ran during it.
            bool Simulated() { int n = geyserUpdates; Frames.Step(); return geyserUpdates > n; }
            try
            {
                Frames.Step();
                // The first step lets the host settle. The geyser is then not simulated, being
                // outside the chunks kept around Alice.
                Assert.False(Simulated());
                Game.DropItem("rock", 0f);
                Game.PickUp("rock");
                // The picked-up rock is read from slot 0, or slot 1 if slot 0 is empty.
                Item rock = body.GetItem(0) ?? body.GetItem(1);
                Game.Throw();
                // Moving the thrown rock onto the geyser must bring the geyser's area into the
                // simulation.
                rock.transform.position = geyser.transform.position;
                Assert.True(Simulated());

                // After 520 frames the rock's SimKeep is gone, and the geyser stops being
                // simulated with it.
                Frames.Run(520);
                Assert.Null(rock.GetComponent<SimKeep>());
                Assert.False(Simulated());
                Object.Destroy(rock.gameObject);
            }
            finally
            {
                harmony.UnpatchAll("tests.optimiser.simkeep");
                Net.ShutdownReset();
                Object.Destroy(geyser.gameObject);
                Frames.Step();
            }
        }

        [Fact]
        public void BuildingAndPourEvidenceIsLoggedOnlyWhileOn()
        {
            // The Probe/FindTheBug entry must exist in the plugin's config. The test switches it
            // through probe.Value.
            Assert.True(Plugin.main.Config.TryGetEntry("Probe", "FindTheBug", out BepInEx.Configuration.ConfigEntry<bool> probe));
            Assert.True(Game.Connect("Alice", "0.0.0.0:" + HostProcess.FreePort(), true));
            Game.EnterWorld();
            var shed = new GameObject("shed").AddComponent<BuildingEntity>();
            shed.id = "shed";
            var jug = new GameObject("jug").AddComponent<WaterContainerItem>();
            var cup = new GameObject("cup").AddComponent<WaterContainerItem>();
            // Damage drops the shed's health from 1 to 0.3 across two frames, then starts a pour
            // from jug to cup, giving each logger one event.
            void Damage()
            {
                shed.health = 1f;
                Frames.Step();
                shed.health = 0.3f;
                Frames.Step();
                PlayerCamera.main.StartLiquidTransfer(jug, cup);
            }
            try
            {
                probe.Value = false;
                Damage();
                // With the probe off, none of the events may be logged.
                Assert.Equal(0, Lines("evidencebag update run host res=shed"));
                Assert.Equal(0, Lines("pour start from=jug@"));

                probe.Value = true;
                Damage();
                // Counts cover the whole log, and the off phase added nothing, so exactly one line
                // each must come from the on phase. The health line must show 0.3.
                Assert.Equal(1, Lines("evidencebag update run host res=shed health=0.3"));
                Assert.Equal(1, Lines("pour start from=jug@"));
            }
            finally
            {
                // The probe is left on whether or not the test passes.
                probe.Value = true;
                Net.ShutdownReset();
                Object.Destroy(shed.gameObject);
                Frames.Step();
            }
        }
    }
}
