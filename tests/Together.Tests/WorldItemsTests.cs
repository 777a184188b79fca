using System.Collections.Generic;
using System.Linq;
using Host;
using UnityEngine;
using Xunit;

namespace Together.Tests
{
    /// <summary>
    /// Items between host and client: a drop on the host reaches the client, the client's item moves go through
    /// the host, a move the host refuses comes back and the client's view returns.
    /// </summary>
    public class WorldItemsTests
    {
        public WorldItemsTests() => TestGame.Boot();

        /// <summary>
        /// The host with its own actions (and an item report every 25 frames while the client plays), then, once it
        /// hosts, the client Bob with his.
        /// </summary>
        static (HostProcess host, HostProcess client) Play(string[] hostActions, params string[] clientActions)
        {
            int port = HostProcess.FreePort();
            var args = new List<string> { "--host", port.ToString(), "--name", "Alice", "--world", "on", "--frames", "1000" };
            args.AddRange(hostActions);
            for (int f = 100; f < 1000; f += 25) args.AddRange(new[] { "--report-items", f.ToString() });
            var host = new HostProcess(args.ToArray());
            Assert.True(host.WaitFor("Hosting as Alice", 20000), host.Output);
            return (host, new HostProcess(new[] { "--join", port.ToString(), "--address", "127.0.0.1", "--name", "Bob", "--world", "on", "--frames", "450" }.Concat(clientActions).ToArray()));
        }

        /// <summary>
        /// A rock the host drops lies at the client in its place; the client picks it up, drags it into a backpack and
        /// drags the backpack onto itself: the host commits each move and shows the rock in the bag Bob wears.
        /// </summary>
        [Fact]
        public void ADropReachesTheClientAndTheClientsPickUpBagAndWearAreCommittedByTheHost()
        {
            var (host, client) = Play(new[] { "--drop-item", "10", "--drop-bag", "12" }, "--report-items", "150", "--pick-up", "160", "--to-bag", "190", "--wear", "220", "--report-items", "250");
            using var _ = host;
            using var __ = client;
            Assert.True(client.WaitFor("items@155: rock on the ground at 0", 20000), client.Output);
            Assert.True(client.WaitFor("items@155: backpack on the ground at 4", 1000), client.Output);
            Assert.True(host.WaitFor("rock held by Bob", 20000), host.Output);
            Assert.True(host.WaitFor("backpack worn by Bob", 20000), host.Output);
            Assert.Contains("rock in backpack", host.Output);
            Assert.True(client.WaitFor("backpack worn by Bob", 5000), client.Output);
        }

        /// <summary>The client marks the rock it holds favourite and throws it: the host marks it and throws it from Bob's hand.</summary>
        [Fact]
        public void TheClientsFavouriteMarkAndThrowReachTheHost()
        {
            var (host, client) = Play(new[] { "--drop-item", "10" }, "--pick-up", "160", "--favourite", "190", "--throw", "290");
            using var _ = host;
            using var __ = client;
            Assert.True(host.WaitFor("rock held by Bob favourite", 20000), host.Output);
            Assert.True(host.WaitFor("rock on the ground at 0 flying favourite", 20000), host.Output);
        }

        /// <summary>The client presses the favourite key over its rock's slot in the inventory: the host marks the rock favourite.</summary>
        [Fact]
        public void TheClientsFavouriteKeyOverAnInventorySlotReachesTheHost()
        {
            var (host, client) = Play(new[] { "--drop-item", "10" }, "--pick-up", "160", "--favourite-key", "190");
            using var _ = host;
            using var __ = client;
            Assert.True(host.WaitFor("rock held by Bob favourite", 20000), host.Output);
        }

        /// <summary>
        /// The client picks up a rock lying 40 units away, out of its reach at the host: the host refuses, its receipt
        /// puts the rock back on the ground at the client.
        /// </summary>
        [Fact]
        public void APickUpTheHostRefusesComesBackAndTheRockLiesWhereItWas()
        {
            var (host, client) = Play(new[] { "--drop-far", "10" }, "--pick-up", "160", "--report-items", "161", "--report-items", "290");
            using var _ = host;
            using var __ = client;
            Assert.True(client.WaitFor("items@166: rock held by Bob", 20000), client.Output);
            Assert.True(client.WaitFor("items@295: rock on the ground at 40", 20000), client.Output);
            Assert.DoesNotContain("rock held by Bob", host.Output);
        }

        /// <summary>
        /// The client picks up that rock and uses it at once: the host refuses both and acknowledges the use, so 0.8 s later,
        /// before an unacknowledged use's 1.5 s, the client's rock lies where the host has it, unworn.
        /// </summary>
        [Fact]
        public void AUseTheHostRefusesIsAcknowledgedAndTheClientFollowsTheHostAgainAfterARoundTrip()
        {
            var (host, client) = Play(new[] { "--drop-far", "10" }, "--pick-up", "160", "--use-item", "161", "--report-items", "200");
            using var _ = host;
            using var __ = client;
            Assert.True(client.WaitFor("items@205: rock on the ground at 40", 20000), client.Output);
            Assert.DoesNotContain("items@205: rock on the ground at 40 worn", client.Output);
        }
    
        /// <summary>
        /// The host's checks of a client's move, through its receiver: a rock Alice holds, or one asked into a spent bag,
        /// stays where it is (the two-process tests above reach the move out of reach and the one committed).
        /// </summary>
        [Fact]
        public void TheHostRefusesAMoveOutOfReachOfAHeldItemOrIntoASpentBagAndCommitsOneInReach()
        {
            Body alice = Game.EnterWorld();
            Assert.True(Game.Connect("Alice", "0.0.0.0:" + HostProcess.FreePort(), true));
            var bob = new GameObject("Player Bob").AddComponent<ScavPlayer>();
            Body bobBody = new GameObject("Body Bob").AddComponent<Body>();
            try
            {
                bob.playerId = 7;
                bobBody.gameObject.AddComponent<NetBody>();
                bob.body = bobBody;
                bob.ApplyNameAndColor("Bob", new Color24(0, 0, 255));
                Item held = Make("rock", 0f), near = Make("rock", 2f), bag = Make("backpack", 3f), spent = Make("backpack", 4f);
                alice.PickUpItem(held, 0);
                spent.condition = 0f;
                uint attempt = 0;
                void Ask(Item item, Item into)
                {
                    var w = Net.CreateWriter(NetmsgId.SERVER_ItemMove);
                    w.Put(1u);
                    w.Put(++attempt);
                    w.Put((byte)1);
                    w.Put(NetObjectRegistry.SafeNewGO(item.gameObject).syncId.id);
                    w.Put((byte)MoveKind.Bag);
                    w.Put(NetObjectRegistry.SafeNewGO(into.gameObject).syncId.id);
                    w.Put((byte)0);
                    Net.ServerReceive(bob.playerId, w.Data, 0, w.Length);
                }

                Ask(held, bag);
                Assert.True(alice.HoldingItem(held));
                Ask(near, spent);
                Assert.Null(near.container);
            }
            finally
            {
                Game.Leave();
                foreach (Item item in Object.FindObjectsOfType<Item>()) Object.DestroyImmediate(item.gameObject);
                Object.DestroyImmediate(bobBody.gameObject);
                Object.DestroyImmediate(bob.gameObject);
            }
        }

        static Item Make(string id, float x) => Utils.Create(id, new Vector2(x, 0f), 0f).GetComponent<Item>();
}
}
