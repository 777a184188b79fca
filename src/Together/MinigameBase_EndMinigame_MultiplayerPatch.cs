using CasualtiesTogetherUtils;
using HarmonyLib;
using LiteNetLib;
using UnityEngine;

namespace Together
{
    /// <summary>
    /// Rules for minigames played on other players' limbs. An amputation finished on a body another machine
    /// simulates counts for everyone: a client asks the host to cut the limb off, the host sends the body's
    /// health to all, its owner too.
    /// </summary>
    [HarmonyPatch(typeof(MinigameBase), nameof(MinigameBase.EndMinigame))]
    public static class MinigameBase_EndMinigame_MultiplayerPatch
    {
        /// <summary>
        /// A limb can be cut off when it is still attached to a living body; a player's limb with nothing wrong with it (not
        /// broken, out of joint, infected or torn) only when the rule AmputateHealthyPlayers allows it.
        /// </summary>
        public static bool CanAmputate(Limb limb) => limb != null && !limb.dismembered && limb.body != null && limb.body.alive
            && (Multiplayer.rules.AmputateHealthyPlayers || !ScavPlayer.BodyToPlayerDict.ContainsKey(limb.body)
                || limb.broken || limb.dislocated || limb.infectionAmount > 0f || limb.muscleHealth < 100f || limb.skinHealth < 100f);

        private static void Prefix(MinigameBase __instance)
        {
            if (!Net.IsRunning || !(__instance.currentMinigame is AmputationMinigame am) || am.limb == null || !am.limb.dismembered) return;
            if (am.limb.body.IsBodyLocal() || !am.limb.body.TryGetNetBody(out NetBody nb)) return;
            if (Net.IsServer)
            {
                MedicalSync.Server_QueueSendCharacterHealth(nb, true);
                return;
            }
            var writer = Multiplayer.CreateNamedWriter("CustomCommand");
            writer.Put("amputate " + nb.netId.id + " " + Util.GetLimbIndex(am.limb));
            Net.Client_Send(DeliveryMethod.ReliableOrdered, writer);
        }

        [CTPostInit]
        private static void Init()
        {
            // args: command, body net id, limb index. The healer must be alive and near the body.
            ServerMain.ServerCustomCommandsDict["amputate"] = (plr, cmd, args) =>
            {
                if (plr == null || plr.body == null || !plr.body.alive || args == null || args.Length < 3) return;
                if (!ushort.TryParse(args[1], out ushort id) || !byte.TryParse(args[2], out byte index)) return;
                if (!NetBody.TryGetNetBodyFromId(id, out NetBody nb) || nb.body == null || index >= nb.body.limbs.Length) return;
                Limb limb = nb.body.limbs[index];
                if (!CanAmputate(limb) || Vector2.Distance(plr.body.transform.position, nb.body.transform.position) > SharedMain.max_player_interaction_distance) return;
                limb.Dismember();
                MedicalSync.Server_QueueSendCharacterHealth(nb, true);
            };
        }
    }
}
