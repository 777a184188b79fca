/*
 * Boots the test game in each test's constructor, then checks start-up: the three plugins load and
 * log that they patched the game, the defib estimate follows the local body's INT, the keypad's
 * easter egg stays off, and a freshly filled hand slot is skipped for a short while.
 */
using System.Linq;
using BepInEx.Bootstrap;
using Host;
using UnityEngine;
using Xunit;

namespace Together.Tests
{
    public class StartTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so the game is booted before each test in
        /// this class.
        /// </summary>
        public StartTests() => TestGame.Boot();

        [Fact]
        public void EachPluginLoadsAndPatchesTheGame()
        {
            Assert.Equal(3, Chainloader.PluginInfos.Count);
            foreach (string name in new[] { "Together", "Skin Replacer", "DraraVan Optimizer" })
                Assert.Contains(TestGame.Log, l => l.StartsWith(name + ": ") && l.Contains("patched the game"));
        }

        [Theory]
        [InlineData(20, 20f)]
        [InlineData(25, 5f)]
        public void DefibEstimateShrinksWithTheLocalBodysIntelligence(int intelligence, float range)
        {
            Body body = Game.EnterWorld();
            body.skills.INT = intelligence;
            var defib = new GameObject("defib").AddComponent<ManualDefibMinigame>();
            Assert.Equal(range, defib.GetEstimationRange());
        }

        [Fact]
        public void KeypadEasterEggNeverRuns()
        {
            var keypad = new GameObject("keypad").AddComponent<KeypadMinigame>();
            keypad.code = "0413";
            keypad.CheckForMegalovania();
            Assert.False(keypad.megalovaniaPlayed);
        }

        [Fact]
        public void AJustFilledHandIsNotOfferedAgainForAFifthOfASecond()
        {
            Body body = Game.EnterWorld();
            body.slots = new[] { Hand(body, "left"), Hand(body, "right") };
            Item item = new GameObject("item").AddComponent<Item>();

            // Picking up into slot 0 and then emptying it by hand leaves slot 0 counted as just
            // filled, so slot 1 is offered; after 250 ms, past a fifth of a second, slot 0 is
            // offered again.
            body.PickUpItem(item, 0);
            body.slots[0].item = null;
            Assert.Equal(1, body.FirstEmptySlot());

            System.Threading.Thread.Sleep(250);
            Assert.Equal(0, body.FirstEmptySlot());
        }

        static InventorySlot Hand(Body body, string name)
        {
            var hand = new GameObject(name).AddComponent<InventorySlot>();
            hand.transform.SetParent(body.transform);
            return hand;
        }
    }
}
