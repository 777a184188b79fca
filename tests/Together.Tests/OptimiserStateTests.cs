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
    }
}
