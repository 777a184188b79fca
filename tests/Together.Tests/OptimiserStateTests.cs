using System;
using System.Collections.Generic;
using System.Linq;
using LiteEntitySystem;
using LiteEntitySystem.Transport;
using Xunit;

namespace Together.Tests
{
    /// <summary>The client's state catch-up (StateCatchUp, armed by the optimiser) on the entity library.</summary>
    public class OptimiserStateTests
    {
        public OptimiserStateTests() => TestGame.Boot();

        sealed class Meter : EntityLogic
        {
            public SyncVar<int> reading;
            public readonly List<int> seen = new List<int>();
            public Meter(EntityParams p) : base(p) { }
            protected override void RegisterRPC(ref RPCRegistrator r) => r.BindOnChange(this, ref reading, old => seen.Add(reading.Value));
        }

        sealed class MeterTypes : EntityTypesMap
        {
            public MeterTypes()
            {
                RegisteredTypes.Add(typeof(Meter), new RegisteredTypeInfo(1, "Meter", p => new Meter(p)));
                EntityClassInfo<Meter>.ClassId = 1;
            }
        }

        sealed class Mailbox : AbstractNetPeer
        {
            public readonly List<byte[]> sent = new List<byte[]>();
            public override void SendReliableOrdered(ReadOnlySpan<byte> data) => sent.Add(data.ToArray());
            public override void SendUnreliable(ReadOnlySpan<byte> data) { }
            public override void TriggerSend() { }
            public override int GetMaxUnreliablePacketSize() => 1200;
        }

        [Fact]
        public void ClientWithMoreThanTwoStatesCommitsTheOlderInOrderAndEndsOnTheNewest()
        {
            var types = new MeterTypes();
            var server = ServerEntityManager.Create(types, 30, 1);
            var box = new Mailbox();
            server.AddPlayer(box);
            var meter = server.AddEntity<Meter>();
            for (int value = 1; value <= 4; value++)
            {
                meter.reading.Value = value;
                ushort tick = server.Tick;
                while (server.Tick == tick) server.Update();
            }
            Assert.Equal(4, box.sent.Count);

            var client = ClientEntityManager.Create(types, null, 1);
            foreach (byte[] state in box.sent) client.Deserialize(state);
            // The catch-up logs what it applied, at most once every two seconds of the game's real clock.
            while (UnityEngine.Time.realtimeSinceStartup <= 2.1f) System.Threading.Thread.Sleep(20);
            client.Update();

            var shown = client.GetEntityById<Meter>(meter.Id);
            Assert.Equal(new[] { 2, 3, 4 }, shown.seen);
            Assert.Equal(4, shown.reading.Value);
            Assert.Equal(server.Tick, client.ServerTick);
            lock (TestGame.Log) Assert.Contains(TestGame.Log, l => l.Contains("state catch-up applied 3"));
        }

        /// <summary>The entity records a player's state packets hold for one entity.</summary>
        static int Records(List<byte[]> packets, ushort id)
        {
            int n = 0;
            foreach (byte[] p in packets)
                // Past the 4-byte header: kind 1 (id, class, version, owner, parent, length, state) or kind 2 (id).
                for (int i = 4; i + 3 <= p.Length; i += p[i] == 2 ? 3 : 11 + (p[i + 9] | p[i + 10] << 8))
                    if (p[i] == 1 && (p[i + 1] | p[i + 2] << 8) == id) n++;
            return n;
        }

        [Fact]
        public void TheHostSendsAFarLooseItemsChangesOnOneTickInFourAndANearOnesEveryTick()
        {
            Assert.True(Host.Game.Connect("Alice", "0.0.0.0:" + HostProcess.FreePort(), true));
            UnityEngine.Vector2 at = Host.Game.EnterWorld().transform.position;
            SharedMain.LocalWorldIsGenerated = true;
            var box = new Mailbox();
            Net.ServerEntityManager.AddPlayer(box);
            Item near = Utils.Create("rock", at + new UnityEngine.Vector2(2f, 0f), 0f).GetComponent<Item>();
            Item far = Utils.Create("rock", at + new UnityEngine.Vector2(20f, 0f), 0f).GetComponent<Item>();
            try
            {
                for (int i = 0; i < 40; i++)
                {
                    near.condition -= 0.01f;
                    far.condition -= 0.01f;
                    UnityEngine.Frames.Step();
                    System.Threading.Thread.Sleep(35);
                }
                Assert.True(NetObjectRegistry.TryGetSyncInfo(near.gameObject, out SyncInfo n));
                Assert.True(NetObjectRegistry.TryGetSyncInfo(far.gameObject, out SyncInfo f));
                int nearSent = Records(box.sent, n.Id), farSent = Records(box.sent, f.Id);
                Assert.True(nearSent >= 30 && farSent > 0 && farSent * 2 < nearSent, $"near {nearSent} far {farSent}");
            }
            finally
            {
                SharedMain.LocalWorldIsGenerated = false;
                Net.ShutdownReset();
                UnityEngine.Object.Destroy(near.gameObject);
                UnityEngine.Object.Destroy(far.gameObject);
                UnityEngine.Frames.Step();
            }
        }
    }
}
