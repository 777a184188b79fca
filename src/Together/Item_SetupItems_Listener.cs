using System.Collections.Generic;
using System.Linq;
using HarmonyLib;

namespace Together
{
    /// <summary>
    /// When the game sets up its items, every liquid id gets a one-byte number (in id order, so host and
    /// clients agree) for the liquid lists items sync.
    /// </summary>
    [HarmonyPatch(typeof(Item), nameof(Item.SetupItems))]
    public static class Item_SetupItems_Listener
    {
        public static Dictionary<string, byte> LiquidIdRegistry = new Dictionary<string, byte>();
        public static string[] LiquidNetIdToId = new string[0];

        static void Postfix()
        {
            var ids = Liquids.Registry.Keys.OrderBy(k => k, System.StringComparer.Ordinal).Take(255).ToList();
            var reg = new Dictionary<string, byte>();
            for (int i = 0; i < ids.Count; i++) reg[ids[i]] = (byte)i;
            LiquidIdRegistry = reg;
            LiquidNetIdToId = ids.ToArray();
        }
    }
}
