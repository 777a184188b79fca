using System.Collections.Generic;
using HarmonyLib;
using LiteNetLib.Utils;
using UnityEngine;

namespace Together
{
    /// <summary>
    /// Crafting while online goes through the host: the craft button asks CraftCommit (which claims the
    /// ingredients and sends the attempt), the host checks and commits the attempt, and its receipt comes
    /// back to the crafter. The host's spawn of a result and its check of the ingredients are here.
    /// </summary>
    [HarmonyPatch(typeof(PlayerCamera), "TryCraft")]
    public static class PlayerCamera_TryCraft_MultiplayerPatch
    {
        static bool Prefix(PlayerCamera __instance)
        {
            if (!Net.IsRunning) return true;
            CraftCommit.TryClick(__instance);
            return false;
        }

        /// <summary>For each ingredient in order, one item of the list that fits it (each used once); null when one is missing.</summary>
        public static List<Item> CheckIfTheseItemsAreEnoughForTheRecipe(Recipe recipe, List<Item> items)
        {
            if (recipe == null || items == null) return null;
            var used = new List<Item>();
            foreach (RecipeItem ingredient in recipe.items)
            {
                Item found = ingredient.GetMatchingItem(items, used);
                if (found == null) return null;
                used.Add(found);
            }
            return used;
        }

        /// <summary>The host makes the result at the crafter and registers it, so it appears at every client.</summary>
        internal static CraftSpawn RecipeResult_SpawnResult(int intelligence, string result, Body crafter)
        {
            if (string.IsNullOrEmpty(result)) return CraftSpawn.None();
            if (crafter == null) return CraftSpawn.Fail(null);
            GameObject go = Utils.Create(result, crafter.transform.position, 0f);
            if (go == null || !go.TryGetComponent(out Item item)) return CraftSpawn.Fail(go != null ? new List<GameObject> { go } : null);
            NetObjectRegistry.SafeNewGO(go);
            return CraftSpawn.Made(item);
        }

        [ServerReceiver(NetmsgId.SERVER_PlayerCamera_TryCraft)]
        static void Server_TryCraft(knetid clientId, NetDataReader reader)
        {
            uint session = reader.GetUInt();
            uint attempt = reader.GetUInt();
            ushort recipe = reader.GetUShort();
            ushort[] ids = reader.GetUShortArray();
            CraftCommit.HandleServer(clientId, session, attempt, recipe, ids);
        }

        [ClientReceiver(NetmsgId.CLIENT_CraftReceipt, writeSenderId: false)]
        static void Client_CraftReceipt(knetid _, NetDataReader reader) => CraftCommit.OnReceipt(reader);
    }
}
