using System;
using System.Linq;
using System.Reflection;
using Host;
using LiteNetLib.Utils;
using UnityEngine;
using Xunit;

namespace Together.Tests
{
    /// <summary>Host authority over traders and traps: two host/ processes, and the claim rules they rest on.</summary>
    public class AuthorityTradersTests
    {
        public AuthorityTradersTests() => TestGame.Boot();

        static string Last(HostProcess p, string prefix) => p.Output.Split('\n').Last(l => l.StartsWith(prefix));

        /// <summary>Bob's body was hurt, the same on both sides (as the host decided), and Alice's was not.</summary>
        static void OnlyBobIsHurtAsTheHostDecided(HostProcess host, HostProcess client)
        {
            Assert.Equal(Last(host, "muscle: Bob"), Last(client, "muscle: Bob"));
            Assert.NotEqual("muscle: Bob 1500", Last(host, "muscle: Bob"));
            Assert.Contains("muscle: Alice 1500", host.Output);
        }

        /// <summary>
        /// The host places a trader; the client sees the stock and reputation the host rolled, hugs, sells, buys, threatens
        /// it hostile, takes its blow and rests: the host applies each and both end with the same trader and the same body.
        /// </summary>
        [Fact]
        public void TheClientsTradesAreAppliedByTheHostAndTheTradersBlowHurtsOnlyTheClient()
        {
            int port = HostProcess.FreePort();
            using var host = new HostProcess("--host", port.ToString(), "--name", "Alice", "--world", "on", "--frames", "760", "--trader", "60", "--drop", "70", "--report-trader", "70", "--report-trader", "700", "--report-muscle", "700", "--report-health", "700");
            Assert.True(host.WaitFor("trader: placed True", 20000), host.Output);
            using var client = new HostProcess("--join", port.ToString(), "--address", "127.0.0.1", "--name", "Bob", "--world", "on", "--frames", "1000",
                "--trade", "80", "--report-trader", "100", "--hug", "110", "--sell", "120", "--buy", "130", "--threaten", "140", "--threaten", "150",
                "--threaten", "160", "--threaten", "170", "--trader-swing", "230", "--rest", "250", "--report-trader", "330", "--report-muscle", "330", "--report-health", "330");
            Assert.True(client.WaitFor("health: Bob", 30000), client.Output);
            Assert.True(host.WaitFor("health: Bob", 20000), host.Output);

            string First(HostProcess p) => p.Output.Split('\n').First(l => l.StartsWith("trader: character"));
            Assert.Equal(First(host), First(client));
            string after = Last(host, "trader: character");
            Assert.Equal(after, Last(client, "trader: character"));
            Assert.Contains("hostility 100.0 hug True given ", after);
            Assert.Contains(":bought", after);
            Assert.Contains("rope:10:offered", after);

            OnlyBobIsHurtAsTheHostDecided(host, client);
            Assert.Contains(" sleep 1 ", Last(host, "health: Bob"));
            Assert.Contains(" sleep 1 ", Last(client, "health: Bob"));
            Assert.Contains("muscle: Alice 1500", client.Output);
        }

        /// <summary>Two host/ processes: the host threatens its trader hostile before the client joins; the client gets its state and takes its blow.</summary>
        [Fact]
        public void AClientThatJoinsLaterGetsTheTradersStateFromTheHost()
        {
            int port = HostProcess.FreePort();
            using var host = new HostProcess("--host", port.ToString(), "--name", "Alice", "--world", "on", "--frames", "500", "--trader", "20", "--threaten", "30",
                "--threaten", "40", "--threaten", "50", "--threaten", "60", "--report-trader", "100");
            Assert.True(host.WaitFor("trader: character", 20000), host.Output);
            using var client = new HostProcess("--join", port.ToString(), "--address", "127.0.0.1", "--name", "Bob", "--world", "on", "--frames", "300", "--report-trader", "200", "--trader-swing", "210");
            Assert.True(client.WaitFor("trader: swung", 30000), client.Output);
            Assert.Equal(Last(host, "trader: character"), Last(client, "trader: character"));
            Assert.Contains("swing site=client-local", client.Output);
        }

        /// <summary>Two host/ processes: the client haggles, threatens and recruits the host's trader; the host applies each.</summary>
        [Fact]
        public void TheClientsHaggleAndRecruitAreAppliedByTheHost()
        {
            int port = HostProcess.FreePort();
            using var host = new HostProcess(new[] { "--host", port.ToString(), "--name", "Alice", "--world", "on", "--frames", "3000", "--players", "2", "--trader", "10" }
                .Concat(HostProcess.Every("--report-trader", 200, 2900, 25)).ToArray());
            Assert.True(host.WaitFor("Hosting as Alice", 20000), host.Output);
            using var client = new HostProcess("--join", port.ToString(), "--address", "127.0.0.1", "--name", "Bob", "--world", "on", "--frames", "3000", "--players", "2",
                "--trade", "80", "--report-trader", "100", "--haggle", "110", "--threaten", "120", "--recruit", "160");
            Assert.True(client.WaitFor("trader: character", 30000), client.Output);
            // "trader: character C reputation R hostility H ...": the field at that index.
            float Field(string line, int index) => float.Parse(line.Split(' ')[index], System.Globalization.CultureInfo.InvariantCulture);
            float before = Field(Last(client, "trader: character"), 4);
            // The host reports its trader until the client's haggle and threat (15 reputation down) and the recruit that ends the threat's
            // hostility (25) are applied there; a trader below 30 reputation grows hostile again at 5 a second while a body is near.
            Assert.True(HostProcess.Until(() => host.Output.Contains("trader: character") && Math.Abs(before - 15f - Field(Last(host, "trader: character"), 4)) < 0.05f
                && Field(Last(host, "trader: character"), 6) < 25f, 60000), host.Output);
        }

        /// <summary>
        /// The client's foot springs the host's bear trap and its hand brushes a coil: each is claimed to the host, only the
        /// client's body is hurt, as the host decided, and the trap is shut and the coil cooling on both.
        /// </summary>
        [Fact]
        public void TrapsTheClientSetsOffAreClaimedToTheHostWhichPublishesTheHurt()
        {
            int port = HostProcess.FreePort();
            using var host = new HostProcess("--host", port.ToString(), "--name", "Alice", "--world", "on", "--frames", "560", "--trap", "60", "--report-trap", "500", "--report-muscle", "500");
            Assert.True(host.WaitFor("trap: placed True", 20000), host.Output);
            using var client = new HostProcess("--join", port.ToString(), "--address", "127.0.0.1", "--name", "Bob", "--world", "on", "--frames", "1000",
                "--report-trap", "80", "--step-trap", "120", "--touch-coil", "160", "--report-trap", "300", "--report-muscle", "300");
            Assert.True(client.WaitFor("trap: stepped", 30000), client.Output);
            Assert.True(host.WaitFor("muscle: Bob", 20000), host.Output);
            Assert.True(client.WaitFor("muscle: Bob", 20000), client.Output);

            Assert.Contains("trap: activated False coil cooling False", client.Output);
            Assert.Equal("trap: activated True coil cooling True", Last(host, "trap: activated"));
            Assert.Equal("trap: activated True coil cooling True", Last(client, "trap: activated"));
            OnlyBobIsHurtAsTheHostDecided(host, client);
        }

        /// <summary>
        /// The client steps on the host's landmine: the host blows it once, announcing the blast, and takes the client's
        /// claim; only the client's body is hurt, as the host decided, and the mine shows pressed and exploded on both.
        /// </summary>
        [Fact]
        public void AMineTheClientStepsOnIsClaimedToTheHostWhichBlowsItOnce()
        {
            int port = HostProcess.FreePort();
            using var host = new HostProcess(new[] { "--host", port.ToString(), "--name", "Alice", "--world", "on", "--frames", "3000", "--players", "2", "--mine", "60" }
                .Concat(HostProcess.Every("--report-mine", 250, 2900, 25)).Concat(HostProcess.Every("--report-muscle", 250, 2900, 25)).ToArray());
            Assert.True(host.WaitFor("Hosting as Alice", 20000), host.Output);
            using var client = new HostProcess(new[] { "--join", port.ToString(), "--address", "127.0.0.1", "--name", "Bob", "--world", "on", "--frames", "3000",
                "--step-mine", "200" }.Concat(HostProcess.Every("--report-mine", 250, 2900, 25)).Concat(HostProcess.Every("--report-muscle", 250, 2900, 25)).ToArray());
            Assert.True(client.WaitFor("mine: stepped", 30000), client.Output);
            // Both report until the blast the host decided has reached each side.
            bool Blown(HostProcess p) => p.Output.Contains("mine: pressed True sprite pressed exploded True") && p.Output.Contains("muscle: Bob")
                && Last(p, "muscle: Bob") != "muscle: Bob 1500";
            Assert.True(HostProcess.Until(() => Blown(host) && Blown(client) && Last(host, "muscle: Bob") == Last(client, "muscle: Bob"), 60000), host.Output + "\n---\n" + client.Output);

            Assert.Equal("mine: pressed True sprite pressed exploded True blasts 1", Last(host, "mine: "));
            Assert.StartsWith("mine: pressed True sprite pressed exploded True", Last(client, "mine: pressed"));
            OnlyBobIsHurtAsTheHostDecided(host, client);
        }

        /// <summary>The host's fan trap breaks and the client's copy follows; the client walks past the host's radioactive barrel and takes the dose the host gives.</summary>
        [Fact]
        public void TheFanTrapsStateAndTheRadiationDoseFollowTheHost()
        {
            int port = HostProcess.FreePort();
            using var host = new HostProcess("--host", port.ToString(), "--name", "Alice", "--world", "on", "--frames", "650", "--hazards", "60", "--break-fan", "400", "--report-hazards", "600");
            Assert.True(host.WaitFor("hazards: placed True", 20000), host.Output);
            using var client = new HostProcess("--join", port.ToString(), "--address", "127.0.0.1", "--name", "Bob", "--world", "on", "--frames", "1000",
                "--report-hazards", "40", "--walk", "60", "--report-hazards", "400");
            Assert.True(host.WaitFor("radiation: Bob", 30000), host.Output);
            Assert.True(client.WaitFor("radiation: Bob dosed", 20000), client.Output);

            Assert.Contains("fan: desired 1.00 mult 1.00 blade1 whole blade2 whole", client.Output);
            Assert.Equal(Last(host, "fan: "), Last(client, "fan: "));
            Assert.Contains("blade1 broken", Last(host, "fan: "));
            Assert.Contains("radiation: Bob none", client.Output);
            Assert.Contains("radiation: Bob dosed", host.Output);
            Assert.Contains("radiation: Alice none", Last(host, "radiation: Alice"));
        }

        /// <summary>In this process: a hosted game with another player, Bob (id 1), and a building of the game's placed and synced.</summary>
        static void HostedWithBob(string building, Action<ScavPlayer, GameObject, SyncInfo> action)
        {
            Game.EnterWorld();
            Assert.True(Game.Connect("Alice", "0.0.0.0:" + HostProcess.FreePort(), true));
            var bob = new GameObject("Player Bob").AddComponent<ScavPlayer>();
            bob.playerId = (knetid)1;
            Body body = new GameObject("Body Bob").AddComponent<Body>();
            body.gameObject.AddComponent<NetBody>().plr = bob;
            bob.body = body;
            bob.ApplyNameAndColor("Bob", new Color24(0, 0, 255));
            GameObject go = Utils.Create(building, new Vector2(5f, 0f), 0f);
            Frames.Step();
            try { action(bob, go, NetObjectRegistry.NewGO(go)); }
            finally
            {
                Game.Leave();
                UnityEngine.Object.DestroyImmediate(go);
                UnityEngine.Object.DestroyImmediate(body.gameObject);
                UnityEngine.Object.DestroyImmediate(bob.gameObject);
            }
        }

        /// <summary>What a client's message brings to the host's receiver (the message's own id already read).</summary>
        static void Receive(Type type, string receiver, ScavPlayer from, Action<NetDataWriter> payload)
        {
            var w = new NetDataWriter();
            payload(w);
            type.GetMethod(receiver, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { from.playerId, new NetDataReader(w.CopyData()) });
        }

        static float Muscle(Body body) => body.limbs.Where(l => l != null).Sum(l => l.muscleHealth);

        /// <summary>The host takes a bear trap claim only from a body in reach, once per player in the trap's window, and a shut trap opens no new window.</summary>
        [Fact]
        public void ATrapClaimIsTakenInReachOncePerWindowAndNotForAShutTrap()
        {
            HostedWithBob("beartrap", (bob, go, si) =>
            {
                var trap = go.GetComponent<BearTrap>();
                void Claim() => Receive(typeof(TrapClaim), "Recv", bob, w => { w.Put((byte)1); w.Put((ushort)si.syncId); w.Put((ushort)(1 << 14)); w.Put(0f); });
                Body body = bob.body;

                body.transform.position = new Vector3(100f, 0f, 0f);
                float whole = Muscle(body);
                Claim();
                Assert.Equal(whole, Muscle(body));
                Assert.False(trap.activated);

                body.transform.position = go.transform.position;
                Claim();
                float caught = Muscle(body);
                Assert.True(caught < whole);
                Assert.True(trap.activated);

                Claim();
                Assert.Equal(caught, Muscle(body));
                Frames.Run(50);
                Claim();
                Assert.Equal(caught, Muscle(body));
            });
        }

        /// <summary>A laser drone's cryo hit that the client claims hurts its body on the host too, so the state the host sends back keeps the hurt.</summary>
        [Fact]
        public void ACryoClaimHurtsTheClientsBodyOnTheHost()
        {
            HostedWithBob("laserdrone", (bob, go, si) =>
            {
                bob.body.transform.position = go.transform.position;
                float whole = Muscle(bob.body);
                Receive(typeof(TrapClaim), "Recv", bob, w => { w.Put((byte)9); w.Put((ushort)si.syncId); w.Put((ushort)0); w.Put(0f); });
                Assert.True(Muscle(bob.body) < whole);
            });
        }

        /// <summary>
        /// The host refuses a trader request from a player out of reach or knocked out, and a purchase whose offer no longer
        /// matches or is already bought; the same requests in order are applied.
        /// </summary>
        [Fact]
        public void TheHostRefusesTraderRequestsOutOfReachKnockedOutOrStale()
        {
            HostedWithBob("trader", (bob, go, si) =>
            {
                var trader = go.GetComponent<TraderScript>();
                void Threaten() => Receive(typeof(TraderScript_Threaten_MultiplayerPatch), "Server_TraderThreaten", bob, w => w.Put((ushort)si.syncId));
                void Buy(string id, int value) => Receive(typeof(TraderScript_TryPurchase_MultiplayerPatch), "Server_TraderBuy", bob, w =>
                {
                    w.Put((ushort)si.syncId); w.Put((byte)0); MyLiteNetLibExtensions.Put(w, id, true); w.Put((ushort)value);
                });
                Body body = bob.body;
                float hostility = trader.hostility;

                body.transform.position = new Vector3(60f, 0f, 0f);
                Threaten();
                body.transform.position = Vector3.zero;
                body.conscious = false;
                Threaten();
                Assert.Equal(hostility, trader.hostility);
                body.conscious = true;
                Threaten();
                Assert.Equal(hostility + 25f, trader.hostility);

                TraderItem offer = trader.items[0];
                trader.valueGiven = 100;
                Buy(offer.id, offer.value + 1);
                Buy("stick", offer.value);
                Assert.False(offer.bought);
                Assert.Equal(100, trader.valueGiven);
                Buy(offer.id, offer.value);
                Assert.True(offer.bought);
                Buy(offer.id, offer.value);
                Assert.Equal(100 - offer.value, trader.valueGiven);
            });
        }
    }
}
