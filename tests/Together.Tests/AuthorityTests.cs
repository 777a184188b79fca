/*
 * Tests that the hosting game, not a joined player's game, decides world events: traps, crystals,
 * traders, guards, turrets, drones, crystal enemies, spiders and host telekinesis. In-process
 * tests boot the test game, enter the world and run inside Hosted, which opens a session on a free
 * port and always leaves it. Inside, Local and Remote build linked player/body pairs, the test
 * drives Unity objects directly or with Frames and Input, and a finally block resets global flags
 * and calls Forget. Two-process tests instead start a host HostProcess, wait until it is hosting,
 * start a joining client, and compare the lines both print, picked out with Lines.
 */
using System;
using System.Linq;
using CasualtiesTogetherUtils;
using Host;
using UnityEngine;
using Xunit;

namespace Together.Tests
{
    /// <summary>Host authority in the world: traders, traps, crystals, enemies, host telekinesis.</summary>
    public class AuthorityTests
    {
        /// <summary>
        /// xUnit makes a new instance of the class for each Fact, so the game is booted again
        /// before every test.
        /// </summary>
        public AuthorityTests() => TestGame.Boot();

        /// <summary>Hosts a game in this process for the duration of the action (the local player is the host).</summary>
        static void Hosted(Action action)
        {
            // The session must open before the action runs. The finally block calls Game.Leave
            // even when an assertion inside the action throws, so a failed test does not leave the
            // next one inside a live session.
            Assert.True(Game.Connect("Alice", "0.0.0.0:" + HostProcess.FreePort(), true));
            try { action(); }
            finally { Game.Leave(); }
        }

        /// <summary>Another player of the session, with a body of its own.</summary>
        static NetBody Remote(string name, ushort id)
        {
            // The player and its body are separate GameObjects, linked both ways through nb.plr
            // and plr.body. The id sets this player apart from the local one, and the body's name
            // "Body Bob" is what the turret log lines are matched against.
            var plr = new GameObject("Player " + name).AddComponent<ScavPlayer>();
            plr.playerId = id;
            Body body = new GameObject("Body " + name).AddComponent<Body>();
            NetBody nb = body.gameObject.AddComponent<NetBody>();
            nb.plr = plr;
            plr.body = body;
            return nb;
        }

        /// <summary>
        /// Reuses the camera's body, the one the game entered the world with, and gives it a new
        /// player flagged both local and host. An existing NetBody is reused if one is found, so
        /// calling this in several tests does not stack components.
        /// </summary>
        static NetBody Local()
        {
            Body body = PlayerCamera.main.body;
            var plr = new GameObject("Player Alice").AddComponent<ScavPlayer>();
            plr.IsLocal = true;
            plr.IsHost = true;
            NetBody nb = body.GetComponent<NetBody>() ?? body.gameObject.AddComponent<NetBody>();
            nb.plr = plr;
            plr.body = body;
            return nb;
        }

        /// <summary>
        /// Player objects are always destroyed. A body is destroyed only if it is not the local
        /// one, because the local body belongs to the camera and is reused by later tests.
        /// </summary>
        static void Forget(params NetBody[] bodies)
        {
            foreach (NetBody nb in bodies)
            {
                UnityEngine.Object.DestroyImmediate(nb.plr.gameObject);
                if (!nb.body.IsBodyLocal()) UnityEngine.Object.DestroyImmediate(nb.body.gameObject);
            }
        }

        /// <summary>
        /// Adds up muscleHealth over all non-null limbs, so a hit on any limb lowers one number.
        /// For example, limbs at 50 and 30 give 80, and a 5-point hit on either gives 75.
        /// </summary>
        static float Muscle(Body body) => body.limbs.Where(l => l != null).Sum(l => l.muscleHealth);

        [Fact]
        public void HostTelekinesisPullsTheHeldPropAndWhatItHitsIsHurt()
        {
            // The prop starts 5 units left of the camera, with the mouse at the screen centre.
            Game.EnterWorld();
            Hosted(() =>
            {
                NetBody me = Local(), bob = Remote("Bob", 1);
                var prop = new GameObject("crate");
                Rigidbody2D rb = prop.AddComponent<Rigidbody2D>();
                Collider2D box = prop.AddComponent<BoxCollider2D>();
                Camera cam = Camera.main;
                prop.transform.position = cam.transform.position + new Vector3(-5f, 0f, 0f);
                Input.mousePosition = new Vector3(cam.pixelWidth / 2f, cam.pixelHeight / 2f, 0f);
                try
                {
                    // The developer, whose game allows cheats, turns telekinesis on in the console and presses the mouse on the prop.
                    Multiplayer.rules.sv_cheats = true;
                    ConsoleScript.instance.RunCommand("telekinesis");
                    // The mouse is placed on the prop and pressed, and one frame lets telekinesis
                    // grab it, which shows as the grabbed object.
                    Input.mousePosition = cam.WorldToScreenPoint(prop.transform.position);
                    Input.Press(KeyCode.Mouse0);
                    Frames.Step();
                    Assert.Same(prop, Con._DEV_TELEKINESIS_OBJECT);
                    // The screen centre lies 5 units to the right of the prop, so after one frame
                    // with the mouse back there, a pull shows as positive x velocity.
                    Input.mousePosition = new Vector3(cam.pixelWidth / 2f, cam.pixelHeight / 2f, 0f);
                    Frames.Step();
                    Assert.True(rb.velocity.x > 0f, "the prop is pulled toward the cursor");

                    // The collision is built by hand, with the prop's collider as the other
                    // collider and a relative speed of 20 along x. Damage shows as lower
                    // muscleHealth on Bob's limb.
                    Limb arm = bob.body.limbs.First(l => l != null);
                    float before = arm.muscleHealth;
                    arm.OnCollisionEnter2D(new Collision2D { collider = box, otherCollider = arm.GetComponent<Collider2D>(), relativeVelocity = new Vector2(20f, 0f) });
                    Assert.True(arm.muscleHealth < before, "the body the flung prop hits is hurt");
                }
                finally
                {
                    // Every telekinesis, cheat and achievement flag is reset so later tests do not
                    // start with cheats on. One more frame then runs with the button released
                    // before the prop and the bodies are destroyed.
                    Input.Release(KeyCode.Mouse0);
                    Con._DEV_TELEKINESIS = false;
                    Con._DEV_TELEKINESIS_OBJECT = null;
                    Multiplayer.rules.sv_cheats = false;
                    ConsoleScript.instance.usedCheats = false;
                    SteamManager.disableAchievements = false;
                    Frames.Step();
                    UnityEngine.Object.DestroyImmediate(prop);
                    Forget(me, bob);
                }
            });
        }

        [Fact]
        public void ABearTrapHurtsOnlyTheBodyOfThePlayerWhoseGameItSprangIn()
        {
            Game.EnterWorld();
            Hosted(() =>
            {
                NetBody me = Local(), bob = Remote("Bob", 1);
                var trap = new GameObject("beartrap").AddComponent<BearTrap>();
                try
                {
                    // Uses the named leg if the body has one, otherwise the last non-null limb.
                    Limb hisLeg = bob.body.LimbByName("DownLegLeft") ?? bob.body.limbs.Last(l => l != null);
                    float his = hisLeg.muscleHealth;
                    // A collider is added if the limb has none, because the trigger needs one to
                    // be passed. Both checks expect the host's game to neither hurt Bob's leg nor
                    // spring the trap.
                    trap.OnTriggerEnter2D(hisLeg.GetComponent<Collider2D>() ?? hisLeg.gameObject.AddComponent<BoxCollider2D>());
                    Assert.Equal(his, hisLeg.muscleHealth);
                    Assert.False(trap.activated, "another player's leg springs the trap in his own game");
                }
                finally
                {
                    UnityEngine.Object.DestroyImmediate(trap.gameObject);
                    Forget(me, bob);
                }
            });
        }

        [Fact]
        public void AHealingCrystalHealsTheBodyThatTouchesItOnce()
        {
            Body body = Game.EnterWorld();
            Hosted(() =>
            {
                NetBody me = Local();
                var crystal = new GameObject("crystal").AddComponent<CrystalBehaviour>();
                // The healing effect points back at its crystal and is the crystal's only effect.
                var healing = new CrystalHealing { crystal = crystal };
                crystal.effects = new System.Collections.Generic.List<CrystalEffect> { healing };
                try
                {
                    Limb limb = body.limbs.First(l => l != null);
                    // The flag is set before the touch and cleared in finally. Setting the health
                    // to 20 first makes any healing show as a value above 20.
                    SharedMain.LocalWorldIsGenerated = true;
                    limb.muscleHealth = 20f;
                    crystal.OnCollisionEnter2D(new Collision2D { collider = limb.GetComponent<Collider2D>() ?? limb.gameObject.AddComponent<BoxCollider2D>() });
                    Assert.True(limb.muscleHealth > 20f);

                    // A second touch from the same limb starts again from 20 and must leave it at
                    // exactly 20, so the crystal heals only once. The collider added on the first
                    // touch is already there, so no fallback is needed here.
                    limb.muscleHealth = 20f;
                    crystal.OnCollisionEnter2D(new Collision2D { collider = limb.GetComponent<Collider2D>() });
                    Assert.Equal(20f, limb.muscleHealth);
                }
                finally
                {
                    SharedMain.LocalWorldIsGenerated = false;
                    UnityEngine.Object.DestroyImmediate(crystal.gameObject);
                    Forget(me);
                }
            });
        }

        [Fact]
        public void ATradersSwingAtAnotherPlayerIsLeftToThatPlayersGame()
        {
            Game.EnterWorld();
            Hosted(() =>
            {
                NetBody me = Local(), bob = Remote("Bob", 1);
                var shop = new GameObject("trader");
                shop.AddComponent<BuildingEntity>();
                var trader = shop.AddComponent<TraderScript>();
                // One frame lets the trader set up its items and its TrackerTrader, which the next
                // assertions check for.
                Frames.Step();
                try
                {
                    Assert.NotNull(trader.items);
                    Assert.NotEmpty(trader.items);
                    TrackerTrader tracker = trader.GetComponent<TrackerTrader>();
                    Assert.NotNull(tracker);

                    // The swing is aimed at Bob, and neither Bob's nor the host's muscle total may
                    // change.
                    tracker.focused_body = bob.body;
                    float his = Muscle(bob.body), mine = Muscle(me.body);
                    trader.Swing();
                    Assert.Equal(his, Muscle(bob.body));
                    Assert.Equal(mine, Muscle(me.body));
                }
                finally
                {
                    UnityEngine.Object.DestroyImmediate(trader.gameObject);
                    Forget(me, bob);
                }
            });
        }

        [Fact]
        public void TheHostSpawnsTheEscapeGuardsForThePlayerInRange()
        {
            Body body = Game.EnterWorld();
            Hosted(() =>
            {
                NetBody me = Local();
                var lab = new GameObject("lab").AddComponent<EndLabScript>();
                var spawner = new GameObject("guardspawner").AddComponent<GuardSpawner>();
                // The spawner stands 10 units to the right of the host's body.
                spawner.transform.position = body.transform.position + new Vector3(10f, 0f, 0f);
                Frames.Step();
                try
                {
                    // Without an escape running, a frame must leave the guard count unchanged.
                    int guards = spawner.guardsToSpawn;
                    Frames.Step();
                    Assert.Equal(guards, spawner.guardsToSpawn);

                    // Turning the escape on and setting openProgress to minTimeBetweenSpawn makes
                    // the next frame spawn exactly one guard. The count drops by one and a
                    // GuardScript appears.
                    lab.doingEscape = true;
                    spawner.openProgress = spawner.minTimeBetweenSpawn;
                    Frames.Step();
                    Assert.Equal(guards - 1, spawner.guardsToSpawn);
                    Assert.NotNull(UnityEngine.Object.FindObjectOfType<GuardScript>());
                }
                finally
                {
                    // Every guard found is destroyed, not only the one spawned here.
                    foreach (GuardScript g in UnityEngine.Object.FindObjectsOfType<GuardScript>()) UnityEngine.Object.DestroyImmediate(g.gameObject);
                    UnityEngine.Object.DestroyImmediate(spawner.gameObject);
                    UnityEngine.Object.DestroyImmediate(lab.gameObject);
                    Forget(me);
                }
            });
        }

        [Fact]
        public void TheHostTeleportsAnotherPlayersBodyThatTouchesATeleportCrystalOntoGround()
        {
            Game.EnterWorld();
            // The ground is a 400 by 2 box on the Ground layer, centred at y = -80, so its top is
            // at -79.
            var world = new GameObject("World").AddComponent<WorldGeneration>();
            var ground = new GameObject("ground") { layer = LayerMask.NameToLayer("Ground") };
            ground.transform.position = new Vector3(0f, -80f, 0f);
            ground.AddComponent<BoxCollider2D>().size = new Vector2(400f, 2f);
            Hosted(() =>
            {
                NetBody me = Local(), bob = Remote("Bob", 1);
                var crystal = new GameObject("crystal").AddComponent<CrystalBehaviour>();
                var teleport = new CrystalTeleport { crystal = crystal };
                try
                {
                    Limb hand = bob.body.limbs.First(l => l != null);
                    teleport.Touched(hand.gameObject);
                    // Bob's body is expected at the ground top plus 3, that is -79 + 3 = -76, to
                    // one decimal place, and standing.
                    Assert.Equal(-79f + 3f, bob.body.transform.position.y, 1);
                    Assert.True(bob.body.standing);
                }
                finally
                {
                    UnityEngine.Object.DestroyImmediate(crystal.gameObject);
                    Forget(me, bob);
                }
            });
            // The ground and the world were made outside Hosted, so they are destroyed after the
            // session has ended.
            UnityEngine.Object.DestroyImmediate(ground);
            UnityEngine.Object.DestroyImmediate(world.gameObject);
        }

        /// <summary>Two host/ processes: the host types telekinesis into its console and drags the client's body up with the mouse.</summary>
        [Fact]
        public void TheHostTypesTelekinesisAndDragsTheClientsBody()
        {
            // The client is started only after the host prints that it is hosting, so there is
            // something for it to join. The host is then waited on for up to 30 s until it reports
            // letting go.
            int port = HostProcess.FreePort();
            using var host = new HostProcess("--host", port.ToString(), "--name", "Alice", "--world", "on", "--frames", "300", "--players", "2", "--rule", "sv_cheats", "--command", "telekinesis", "--cheat", "50", "--drag", "100");
            Assert.True(host.WaitFor("Hosting as Alice", 20000), host.Output);
            using var client = new HostProcess("--join", port.ToString(), "--address", "127.0.0.1", "--name", "Bob", "--world", "on", "--frames", "300", "--players", "2");
            Assert.True(host.WaitFor("drag: let go", 30000), host.Output);
            // First throws if no drag line for Bob has this exact prefix. The last space-separated
            // field, parsed with the invariant culture so the decimal point reads the same
            // everywhere, must be positive.
            string line = host.Output.Split('\n').First(l => l.StartsWith("drag: Bob standing False shock 100 pulled 0.0 "));
            Assert.True(float.Parse(line.Split(' ').Last(), System.Globalization.CultureInfo.InvariantCulture) > 0f, line);
        }

        [Fact]
        public void AKineticCrystalShakesOnlyTheScreenOfThePlayerItKnocksBack()
        {
            Game.EnterWorld();
            Hosted(() =>
            {
                NetBody me = Local(), bob = Remote("Bob", 1);
                var crystal = new GameObject("crystal").AddComponent<CrystalBehaviour>();
                var kinetic = new CrystalKinetic { crystal = crystal };
                // The crystal is 3 units to the left of the bodies, so a knockback pushes Bob in
                // +x.
                crystal.transform.position = new Vector3(-3f, 0f, 0f);
                // The overrider sets which body counts as the one touching, and it is switched
                // from Bob to the host between the two touches.
                var who = crystal.gameObject.AddComponent<BodyGetterOverrider>();
                Shaker shaker = PlayerCamera.main.shaker;
                try
                {
                    int shakes = shaker.shakes;
                    who.body = bob.body;
                    kinetic.Touched(bob.body.limbs.First(l => l != null).gameObject);
                    Assert.True(bob.body.rb.velocity.x > 0f, "the host knocks the other player back");
                    // Knocking Bob back must not shake the host's screen. The host's own touch
                    // must add exactly one shake.
                    Assert.Equal(shakes, shaker.shakes);

                    who.body = me.body;
                    kinetic.Touched(me.body.limbs.First(l => l != null).gameObject);
                    Assert.Equal(shakes + 1, shaker.shakes);
                }
                finally
                {
                    UnityEngine.Object.DestroyImmediate(crystal.gameObject);
                    Forget(me, bob);
                }
            });
        }

        [Fact]
        public void TheHostsCrystalEnemyHuntsTheNearestPlayerNotTheHost()
        {
            Body body = Game.EnterWorld();
            Hosted(() =>
            {
                NetBody me = Local(), bob = Remote("Bob", 1);
                // The host is 50 units from the enemy and Bob is 3 units away, so the nearest
                // player is Bob.
                body.transform.position = new Vector3(1050f, 0f, 0f);
                bob.body.transform.position = new Vector3(1003f, 0f, 0f);
                var spot = new GameObject("crystalenemy");
                spot.transform.position = new Vector3(1000f, 0f, 0f);
                var enemy = spot.AddComponent<CrystalEnemy>();
                try
                {
                    Frames.Step();
                    Assert.NotNull(enemy.GetComponent<BodyGetterUpdater>());
                    Assert.Same(bob.body, enemy.body);
                }
                finally
                {
                    UnityEngine.Object.DestroyImmediate(enemy.gameObject);
                    // The host's body is reused by later tests, so it is put back at the origin.
                    body.transform.position = Vector3.zero;
                    Forget(me, bob);
                }
            });
        }
    
        /// <summary>
        /// Cuts each output line down to start at the first occurrence of the prefix and keeps the
        /// lines that then start with it. For example, "[12] crystals: a" becomes "crystals: a". A
        /// line without the prefix gets IndexOf -1, which Math.Max turns into 0, so the whole line
        /// is kept, fails StartsWith and is dropped.
        /// </summary>
        static string[] Lines(HostProcess p, string prefix) => p.Output.Split('\n').Select(l => l.Substring(Math.Max(0, l.IndexOf(prefix)))).Where(l => l.StartsWith(prefix)).ToArray();

        /// <summary>
        /// Two host/ processes: the host's world generator places a healing, an unstable and a rolled crystal; the client sees the
        /// same colours, light and effects; its body rubs along the two beside it: it is healed once, the healing crystal goes dark
        /// and the unstable one's fuse is armed on both.
        /// </summary>
        [Fact]
        public void CrystalsRolledOnTheHostLookTheSameAtTheClientAndATouchActsOnce()
        {
            // The host places the three crystals at its own frame counts and repeats its crystal
            // and muscle reports through HostProcess.Every. The client joins, reports, and touches
            // a crystal at its own frame count.
            int port = HostProcess.FreePort();
            using var host = new HostProcess(new[] { "--host", port.ToString(), "--name", "Alice", "--world", "on", "--frames", "3000",
                "--healing-crystal", "50", "--crystal", "51", "--unstable-crystal", "52", "--report-crystals", "60" }
                .Concat(HostProcess.Every("--report-crystals", 300, 2900, 25)).Concat(HostProcess.Every("--report-muscle", 300, 2900, 25)).ToArray());
            Assert.True(host.WaitFor("Hosting as Alice", 20000), host.Output);
            using var client = new HostProcess(new[] { "--join", port.ToString(), "--address", "127.0.0.1", "--name", "Bob", "--world", "on", "--frames", "3000", "--players", "2",
                "--report-crystals", "200", "--report-muscle", "200", "--touch-crystal", "220" }
                .Concat(HostProcess.Every("--report-crystals", 250, 2900, 25)).Concat(HostProcess.Every("--report-muscle", 250, 2900, 25)).ToArray());
            // Each side's latest crystals, as it reports them until the touch has reached both.
            string[] Latest(HostProcess p) => Lines(p, "crystals: ").TakeLast(3).OrderBy(l => l).ToArray();
            // A side counts as touched when its latest reports show both the healing and the
            // unstable crystal ending in the * marker, and Bob's last muscle report is 1875.
            bool Touched(HostProcess p) => Latest(p).Any(l => l.EndsWith("effects CrystalHealing*")) && Latest(p).Any(l => l.EndsWith("effects CrystalUnstable*"))
                && Lines(p, "muscle: Bob").LastOrDefault() == "muscle: Bob 1875";
            // Polls for up to 60 s until both sides are touched and their latest three sorted
            // crystal lines are identical. Both outputs go into the failure message.
            Assert.True(HostProcess.Until(() => Touched(host) && Touched(client) && Latest(host).SequenceEqual(Latest(client)), 60000), host.Output + "\n---\n" + client.Output);

            string[] hosts = Lines(host, "crystals: ");
            // The first host report is the healing crystal, and it is not black yet.
            Assert.EndsWith("effects CrystalHealing", hosts[0]);
            Assert.DoesNotContain("colour 000000", hosts[0]);
            // The far crystal's entity may reach the client a few ticks later (the rate cap), so it may be listed later there.
            Assert.Equal(hosts.Take(3).OrderBy(l => l), Lines(client, "crystals: ").Take(3).OrderBy(l => l));
            // Afterwards the healing crystal is black in both colour and light, and marked.
            Assert.Contains(Latest(host), l => l.Contains("colour 000000 light 000000") && l.EndsWith("effects CrystalHealing*"));

            // Bob's muscle starts at 1500 on both players, and Bob's distinct values are exactly
            // 1500 then 1875. That is one rise of 375, so the touch healed once, while Alice's
            // reports never leave 1500.
            Assert.Contains("crystal: touched 2", client.Output);
            Assert.Equal(new[] { "muscle: Alice 1500", "muscle: Bob 1500" }, Lines(client, "muscle: ").Take(2));
            Assert.Equal(new[] { "muscle: Bob 1500", "muscle: Bob 1875" }, Lines(client, "muscle: Bob").Distinct());
            Assert.DoesNotContain(Lines(client, "muscle: Alice"), l => l != "muscle: Alice 1500");
        }

        /// <summary>
        /// Two host/ processes: a ceiling turret and a laser drone are placed in the host's world; the host aims and fires the
        /// turret and opens the drone for the player near it, the client's copies only follow what the host sends.
        /// </summary>
        [Fact]
        public void TheHostSimulatesATurretAndADroneAndTheClientFollowsThem()
        {
            // The client runs 400 frames against the host's 700, and each reports enemies once at
            // its own frame count.
            int port = HostProcess.FreePort();
            using var host = new HostProcess("--host", port.ToString(), "--name", "Alice", "--world", "on", "--frames", "700",
                "--turret", "50", "--drone", "50", "--report-enemies", "600");
            Assert.True(host.WaitFor("Hosting as Alice", 20000), host.Output);
            using var client = new HostProcess("--join", port.ToString(), "--address", "127.0.0.1", "--name", "Bob", "--world", "on", "--frames", "400",
                "--report-enemies", "350");
            // Both sides must print "host: ran" before their outputs are read, the client first.
            Assert.True(client.WaitFor("host: ran", 40000), client.Output);
            Assert.True(host.WaitFor("host: ran", 30000), host.Output);

            string[] hosts = Lines(host, "enemies: turret "), clients = Lines(client, "enemies: turret ");
            // Each side reports the turret exactly once, and Aim parses the last field of that
            // line.
            Assert.Single(hosts);
            Assert.Single(clients);
            float Aim(string line) => float.Parse(line.Substring(line.LastIndexOf(' ') + 1), System.Globalization.CultureInfo.InvariantCulture);
            // The host's aim must be more than 5 away from zero, and the client's within 6 of the
            // host's. Only the host logs FIRE, while the client logs the bang.
            Assert.True(Math.Abs(Aim(hosts[0])) > 5f, hosts[0]);
            Assert.True(Math.Abs(Aim(hosts[0]) - Aim(clients[0])) < 6f, hosts[0] + " / " + clients[0]);
            Assert.Contains("[turret] FIRE", host.Output);
            Assert.DoesNotContain("[turret] FIRE", client.Output);
            Assert.Contains("turret bang", client.Output);
            // The drone lines must match line for line on both sides, including an open drone at
            // 6.0 1.0.
            Assert.Equal(Lines(host, "enemies: drone "), Lines(client, "enemies: drone "));
            Assert.Contains("enemies: drone 6.0 1.0 open 1", client.Output);
        }

        /// <summary>
        /// Two host/ processes: once Bob is in, a piston is set into the host's floor, the lab's escape sends a guard and a crystal
        /// enemy is placed; the host pushes the piston up and retracts it, walks the guard to a player and floats the crystal enemy
        /// to one until it lunges and lodges; the client's copies go up and down, come to rest and lodge with them.
        /// </summary>
        [Fact]
        public void TheHostMovesAPistonAGuardAndACrystalEnemyAndTheClientFollowsThem()
        {
            int port = HostProcess.FreePort();
            using var host = new HostProcess("--host", port.ToString(), "--name", "Alice", "--world", "on", "--frames", "3000", "--players", "2",
                "--piston", "10", "--guard", "10", "--crystal-enemy", "10", "--report-enemies", "10");
            Assert.True(host.WaitFor("Hosting as Alice", 20000), host.Output);
            using var client = new HostProcess("--join", port.ToString(), "--address", "127.0.0.1", "--name", "Bob", "--world", "on", "--frames", "3000",
                "--report-enemies", "1");

            // The two piston lines differ only in the final up flag.
            string down = "enemies: piston 3.0 -1.0 up 0", up = "enemies: piston 3.0 -1.0 up 1";
            // The result of the wait is not checked, but the next assertion fails if fewer than
            // three piston lines arrived. Both sides must show down, then up, then down.
            HostProcess.Until(() => Lines(client, "enemies: piston ").Length >= 3, 90000);
            Assert.Equal(new[] { down, up, down }, Lines(client, "enemies: piston ").Take(3));
            Assert.Equal(new[] { down, up, down }, Lines(host, "enemies: piston ").Take(3));

            // The host's last guard line must differ from the one at 12.0 0.0, and the client's
            // last guard line must eventually equal it.
            Assert.True(host.WaitFor("enemies: guard ", 60000), host.Output);
            string guard = Lines(host, "enemies: guard ").Last();
            Assert.NotEqual("enemies: guard 12.0 0.0", guard);
            Assert.True(HostProcess.Until(() => Lines(client, "enemies: guard ").LastOrDefault() == guard, 90000), guard + " / " + client.Output);

            // Once the host prints "stuck 1", its last crystal-enemy line must not contain 15.0
            // 3.0, and the client's last line must eventually match it exactly.
            Assert.True(host.WaitFor("stuck 1", 60000), host.Output);
            string crystal = Lines(host, "enemies: crystal enemy ").Last();
            Assert.DoesNotContain("15.0 3.0", crystal);
            Assert.True(HostProcess.Until(() => Lines(client, "enemies: crystal enemy ").LastOrDefault() == crystal, 90000), crystal + " / " + client.Output);
        }

        /// <summary>
        /// Two host/ processes: Bob walks a few steps, the host's world places a spider beside him and it leaps onto him; Bob's side
        /// does not shove it into his body at the host's pace, it eases onto him: its last moves there shrink one after another.
        /// </summary>
        [Fact]
        public void ASpiderLeapingOntoTheClientEasesOntoHimOnHisSide()
        {
            int port = HostProcess.FreePort();
            using var host = new HostProcess("--host", port.ToString(), "--name", "Alice", "--world", "on", "--frames", "400", "--players", "2",
                "--spider", "150");
            Assert.True(host.WaitFor("Hosting as Alice", 20000), host.Output);
            // The client walks from its frame 10 and stops at frame 40, before the host places the
            // spider at its frame 150.
            using var client = new HostProcess("--join", port.ToString(), "--address", "127.0.0.1", "--name", "Bob", "--world", "on", "--frames", "900",
                "--walk", "10", "--stop", "40", "--report-enemies", "1");
            Assert.True(host.WaitFor("spider: landed", 90000), host.Output);
            Assert.True(client.WaitFor("host: ran", 90000), client.Output);

            // Takes the third space-separated field, the x after "enemies: spider ".
            float[] xs = Lines(client, "enemies: spider ").Select(l => float.Parse(l.Split(' ')[2], System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            int run = 0, longest = 0;
            // The ratio is each step's length over the one before. For example, steps of 1.0 then
            // 0.8 give 0.8. A zero previous step gives infinity or NaN, which fails both bounds
            // and resets the run.
            for (int i = 2; i < xs.Length; i++)
            {
                float shrink = Math.Abs(xs[i] - xs[i - 1]) / Math.Abs(xs[i - 1] - xs[i - 2]);
                run = shrink > 0.75f && shrink < 0.85f ? run + 1 : 0;
                longest = Math.Max(longest, run);
            }
            // At least five ratios in a row between 0.75 and 0.85 mean the spider's moves kept
            // shrinking by about a fifth each time.
            Assert.True(longest >= 5, string.Join("\n", Lines(client, "enemies: spider ")));
        }

        /// <summary>In a world this process hosts, with Bob joined: the action gets the host's and Bob's bodies, and what it made to clean up.</summary>
        static void WithBob(Action<NetBody, NetBody, System.Collections.Generic.List<GameObject>> action)
        {
            // Objects in made are checked with Unity's null before being destroyed, so objects the
            // game already destroyed, such as a broken crystal, are skipped. The host's body and
            // the world flag are reset for the next test.
            Body body = Game.EnterWorld();
            Hosted(() =>
            {
                NetBody me = Local(), bob = Remote("Bob", 1);
                var made = new System.Collections.Generic.List<GameObject>();
                try { action(me, bob, made); }
                finally
                {
                    foreach (GameObject go in made) if (go != null) UnityEngine.Object.DestroyImmediate(go);
                    body.transform.position = Vector3.zero;
                    SharedMain.LocalWorldIsGenerated = false;
                    Forget(me, bob);
                }
            });
        }

        /// <summary>A crystal the world generator placed, with the given effect, registered by the host.</summary>
        static (CrystalBehaviour, SyncInfo) Crystal(CrystalEffect effect, Vector2 pos, System.Collections.Generic.List<GameObject> made)
        {
            // Wires the effect and the crystal to each other, finishes generation, and registers
            // the object. The returned SyncInfo's syncId.id is what client commands name the
            // crystal by.
            CrystalBehaviour crystal = Utils.Create("crystal", pos, 0f).GetComponent<CrystalBehaviour>();
            made.Add(crystal.gameObject);
            effect.crystal = crystal;
            crystal.effects = new System.Collections.Generic.List<CrystalEffect> { effect };
            crystal.GenerationFinished();
            return (crystal, NetObjectRegistry.NewGO(crystal.gameObject));
        }

        [Fact]
        public void AClientsRequestBreaksAFragileCrystalWithinReachOnlyOnce() => WithBob((me, bob, made) =>
        {
            // The crystal is at x = 20 and Bob starts at the origin, 20 away, so his first request
            // must not break it. At x = 14, 6 away, the same request drops its health to 0.
            var fragile = new CrystalFragile();
            var (crystal, si) = Crystal(fragile, new Vector2(20f, 0f), made);
            SharedMain.LocalWorldIsGenerated = true;
            ServerMain.Server_RunCustomCommand(bob.plr, "fragile_break " + si.syncId.id);
            Assert.Equal(100f, crystal.build.health);

            bob.body.transform.position = new Vector3(14f, 0f, 0f);
            ServerMain.Server_RunCustomCommand(bob.plr, "fragile_break " + si.syncId.id);
            Assert.Equal(0f, crystal.build.health);

            // The host's own body bumps it in the same frame: it is broken already.
            crystal.OnCollisionEnter2D(new Collision2D { collider = me.body.GetComponent<Collider2D>() ?? me.body.gameObject.AddComponent<BoxCollider2D>() });
            // The host's bump must not break it a second time. Unity's null check after one frame
            // shows the crystal object destroyed.
            Assert.False(fragile.broken);
            Frames.Step();
            Assert.True(crystal == null, "the broken crystal is gone");
        });

        [Fact]
        public void AClientsTouchArmsAnUnstableCrystalsFuseOnTheHostWhichBlowsItUpOnce() => WithBob((me, bob, made) =>
        {
            // The same reach rule holds for arming: from 20 away the fuse does not start, from 6
            // away it does, and the blast position is taken from origPos.
            var unstable = new CrystalUnstable();
            var (crystal, si) = Crystal(unstable, new Vector2(20f, 0f), made);
            int blasts = WorldGeneration.explosions.Count;
            ServerMain.Server_RunCustomCommand(bob.plr, "unstable_arm " + si.syncId.id);
            Assert.False(unstable.timerStarted);

            bob.body.transform.position = new Vector3(14f, 0f, 0f);
            ServerMain.Server_RunCustomCommand(bob.plr, "unstable_arm " + si.syncId.id);
            Assert.True(unstable.timerStarted);
            Assert.Equal(new Vector2(20f, 0f), unstable.origPos);

            // The host's chunk ticks the crystal until the fuse burns down (3 s), and on.
            for (int i = 0; i < 200; i++) { crystal.ChunkUpdate(); Frames.Step(); }
            // Exactly one new explosion, at the crystal's position.
            Assert.Equal(blasts + 1, WorldGeneration.explosions.Count);
            Assert.Equal(new Vector2(20f, 0f), WorldGeneration.explosions[^1].position);
        });

        [Fact]
        public void TheHostsCeilingTurretAimsAtThePlayerBelowAndShootsOnlyWhenTheyAreConscious() => WithBob((me, bob, made) =>
        {
            // Bob is 3 right of and 10 below the turret, so the expected angle is atan(3/10),
            // about 16.7 degrees, with 8 degrees of slack. Shots are counted from log lines naming
            // "Body Bob".
            bob.plr.ApplyNameAndColor("Bob", new Color24(255, 255, 255));
            bob.body.transform.position = new Vector3(33f, -10f, 0f);
            CeilingTurret turret = Utils.Create("ceilingturret", new Vector2(30f, 0f), 0f).GetComponent<CeilingTurret>();
            made.Add(turret.gameObject);
            int Shots() => TestGame.Log.Count(l => l.Contains("[turret] FIRE") && l.Contains("who=Body Bob"));
            int shots = Shots();

            // After 150 frames with Bob unconscious, the turret has aimed but fired no shot. One
            // frame after he is conscious again, it fires exactly one.
            bob.body.conscious = false;
            Frames.Run(150);
            Assert.InRange(Mathf.DeltaAngle(0f, turret.upperGun.eulerAngles.z), 16.7f - 8f, 16.7f + 8f);
            Assert.Equal(shots, Shots());

            bob.body.conscious = true;
            Frames.Step();
            Assert.Equal(shots + 1, Shots());
        });

        [Fact]
        public void TheHostOpensALaserDroneForTheNearestPlayerAndFiresItsOwnShot() => WithBob((me, bob, made) =>
        {
            // The drone is at x = 2000, Bob at 2005 and the host at 2050, so Bob is the nearest
            // player. The barrel is given as a child transform.
            me.body.transform.position = new Vector3(2050f, 0f, 0f);
            bob.body.transform.position = new Vector3(2005f, 0f, 0f);
            var drone = new GameObject("laserdrone").AddComponent<LaserDroneScript>();
            made.Add(drone.gameObject);
            drone.transform.position = new Vector3(2000f, 0f, 0f);
            drone.hidden = true;
            drone.barrel = new GameObject("barrel").transform;
            drone.barrel.SetParent(drone.transform, false);

            // After one frame the drone's chosen body is Bob and the drone is open.
            Frames.Step();
            Assert.Same(bob.body, drone.GetComponent<BodyGetterOverrider>().body);
            Assert.True(drone.open, "the host opens the drone for the player in reach");

            // One shot must leave the heat at exactly 30 and create a cryo line, which is added to
            // made so WithBob destroys it.
            drone.FireShot();
            Assert.Equal(30f, drone.heat);
            LaserDroneCryoLine line = UnityEngine.Object.FindObjectOfType<LaserDroneCryoLine>();
            Assert.NotNull(line);
            made.Add(line.gameObject);
        });
    }
}
