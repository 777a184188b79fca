/*
 * Keeps prosthesis patching in step across multiplayer machines. A prefix on
 * Item.TryProsthesisRepair records the hole count for each item sync id. On a client, a prefix and
 * postfix around the minigame Update compare the open limb before and after the frame in which the
 * hand stops clicking. The client then sends a "prosthesis_patch" text command carrying the item
 * id, body id, limb index and a bitmask (1 muscle, 2 bone). The server handler registered in Init
 * checks the request, needs a recorded hole count for that item, applies the healing and wear,
 * then resends the item, the body's health and a sound.
 */
using System.Collections.Generic;

using HarmonyLib;
using LiteNetLib;
using LiteNetLib.Utils;
using UnityEngine;
using CasualtiesTogetherUtils;


namespace Together
{
    // 1. Serwer pamięta liczbę dziur podaną przy naprawie protezy dla danego przedmiotu.
    [HarmonyPatch(typeof(Item), nameof(Item.TryProsthesisRepair))]
    public static class ProsthesisRepair_RememberPatchCount
    {
        /// <summary>
        /// Keyed by item sync id and read by the server command handler, which drops requests for
        /// items that have no entry.
        /// </summary>
        public static readonly Dictionary<ushort, int> PatchCount = new Dictionary<ushort, int>();

        static void Prefix(Item item, int holeCount)
        {
            // Counts below 1 are skipped, because SpendPatch divides by the stored count.
            if (item == null || holeCount < 1)
                return;

            if (!NetObjectRegistry.TryGetSyncInfo(item.gameObject, out var raw) || raw == null)
                return;

            // A later repair call on the same item replaces the earlier count.
            PatchCount[raw.syncId.id] = holeCount;
        }
    }

    // 2. Klient wysyła prośbę o zastosowanie patcha wykrytego w minigrze.
    [HarmonyPatch(typeof(ProsthesisRepairMinigame), "Update")]
    public static class ProsthesisRepairMinigame_Update_MultiplayerPatch
    {
        /// <summary>
        /// Limb values captured before Update runs, handed from prefix to postfix through Harmony's
        /// __state.
        /// </summary>
        struct Before
        {
            public bool Ok;
            public float Muscle;
            public float Bone;
            public bool Broken;
        }

        /// <summary>
        /// The snapshot is taken only in the frame the hand stops clicking.
        /// Ok tells the postfix whether to compare.
        /// </summary>
        static void Prefix(out Before __state)
        {
            // The default leaves Ok false, so the postfix does nothing whenever a check below
            // fails.
            __state = default;

            if (!Net.IsRunning)
                return;

            if (Minigame.game == null || !Minigame.game.handStoppedClicking)
                return;

            var minigame = Minigame.game.currentMinigame as ProsthesisRepairMinigame;
            if (minigame == null)
                return;

            // The limb field is read by name through Traverse, both here and in the postfix.
            var limb = Traverse.Create(minigame).Field("limb").GetValue<Limb>();
            if (limb == null)
                return;

            __state.Ok = true;
            __state.Muscle = limb.muscleHealth;
            __state.Bone = limb.boneHealTimer;
            __state.Broken = limb.broken;
        }

        static void Postfix(Before __state)
        {
            if (!__state.Ok)
                return;

            if (Minigame.game == null || Minigame.game.currentItem == null)
                return;

            var minigame = Minigame.game.currentMinigame as ProsthesisRepairMinigame;
            if (minigame == null)
                return;

            var limb = Traverse.Create(minigame).Field("limb").GetValue<Limb>();
            if (limb == null || limb.body == null)
                return;

            // Prośba musi dotyczyć bieżącego narzędzia i tej samej kończyny,
            // która jest otwarta w minigrze.
            int mask = 0;
            // Bit 1 is set when muscle rose by more than 0.01 in this frame, e.g. 40 to 65; a
            // change from 40 to 40.005 is ignored.
            if (limb.muscleHealth > __state.Muscle + 0.01f)
                mask |= 1;

            // Bit 2 needs a bone that was broken before Update and is now either mended or has a
            // heal timer more than 0.01 lower.
            if (__state.Broken && (!limb.broken || limb.boneHealTimer < __state.Bone - 0.01f))
                mask |= 2;

            if (mask == 0)
                return;

            // The host patched another machine's body itself: its owner gets the body back.
            if (Net.IsServer)
            {
                // The host has already changed the limb locally, so for a body owned by another
                // machine it only pushes the health state.
                if (!limb.IsBodyLocal() && limb.body.TryGetNetBody(out var patched))
                    MedicalSync.Server_QueueSendCharacterHealth(patched, true);
                return;
            }

            if (!NetObjectRegistry.TryGetSyncInfo(Minigame.game.currentItem.gameObject, out var sync) || sync == null)
                return;

            if (!limb.body.TryGetNetBody(out var body))
                return;

            sync.SetIgnoreTimeForRoundTrip(0.3f);

            // The server splits this text on spaces, so args[0] is the command name and args[1..4]
            // are the four values.
            var writer = Multiplayer.CreateNamedWriter("CustomCommand");
            writer.Put(
                "prosthesis_patch " +
                sync.syncId.id + " " +
                body.netId.id + " " +
                CasualtiesTogetherUtils.Util.GetLimbIndex(limb) + " " +
                mask);
            DeliveryMethod method = DeliveryMethod.ReliableOrdered;
            Net.Client_Send(in method, in writer);
        }

        // 3. Serwer przyjmuje patch i aplikuje efekt lekarski.
        [CTPostInit]
        static void Init()
        {
            ServerMain.ServerCustomCommandsDict["prosthesis_patch"] = (plr, cmd, args) =>
            {
                if (plr == null || args == null || args.Length < 5)
                    return;

                if (!ushort.TryParse(args[1], out ushort syncId) ||
                    !ushort.TryParse(args[2], out ushort bodyId) ||
                    !byte.TryParse(args[3], out byte limbIndex) ||
                    !int.TryParse(args[4], out int mask))
                    return;

                // A mask with neither bit set is ignored.
                if ((mask & 3) == 0)
                    return;

                if (!MedicalSync.Server_CheckCanHealerUseItemForLimb(
                    plr.playerId,
                    (knetid)bodyId,
                    limbIndex,
                    (knetid)syncId,
                    out var healer,
                    out var body,
                    out var sync))
                    return;

                // Requests from the host's own player are rejected, since the host's postfix
                // handles its own patches.
                if (healer == null || healer.IsLocal || body == null || body.body == null || sync == null || sync.item == null)
                    return;

                if (limbIndex >= body.body.limbs.Length)
                    return;

                var limb = body.body.limbs[limbIndex];
                if (limb == null || limb.dismembered || limb.dislocated || !limb.HasProsthetic())
                    return;

                if (!ProsthesisRepair_RememberPatchCount.PatchCount.TryGetValue(syncId, out int patchCount))
                    return;

                if (patchCount < 1)
                    return;

                bool changed = false;
                // The effect is based on the prosthetic's maxHoles, while the wear in SpendPatch
                // uses the recorded count.
                int holeCount = limb.prostheticInfo.maxHoles;

                if (holeCount < 1)
                    return;

                // Each hole is worth an equal share of 100; with 4 holes, a patch heals 25.
                float holeEffect = 100f / holeCount;

                if ((mask & 1) != 0 && limb.muscleHealth < 99.9f && sync.item.condition > 0.0001f)
                {
                    limb.muscleHealth += holeEffect;
                    SpendPatch(sync.item, patchCount);
                    changed = true;
                }

                if ((mask & 2) != 0 && sync.item.condition > 0.0001f)
                {
                    // An unbroken limb is marked broken and given a timer of 100 if its timer is
                    // below 1. With 4 holes, a timer of 0 becomes 100 and then 75.
                    if (!limb.broken)
                    {
                        limb.broken = true;
                        if (limb.boneHealTimer < 1f)
                            limb.boneHealTimer = 100f;
                    }

                    limb.boneHealTimer -= holeEffect;
                    // Once the timer drops below 5, the bone is mended.
                    if (limb.boneHealTimer < 5f)
                        limb.MendBone();

                    // Each applied bit spends a patch, so a request with both bits costs the item
                    // two patches.
                    SpendPatch(sync.item, patchCount);
                    changed = true;
                }

                if (!changed)
                    return;

                sync.WriteObjectIntoPacket();
                MedicalSync.Server_QueueSendCharacterHealth(body, true);

                // The requester is left out of the sound announcement.
                ServerMain.Server_AnnounceSound(
                    body.pos,
                    "prosthesisrepair",
                    ServerMain.GetListOfClientIdsExceptThis(plr.playerId));
            };
        }

        static void SpendPatch(Item item, int holeCount)
        {
            // Each patch takes 1/holeCount minus 0.0015. With 4 holes, starting from 1.0, four
            // patches leave 0.006, which is snapped to 0. The condition > 0.0001 checks then
            // refuse further patches.
            item.condition -= 1f / holeCount - 0.0015f;
            if (item.condition < 0.01f)
                item.condition = 0f;
        }
    }
}
