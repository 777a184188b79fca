using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using LiteNetLib;
using LiteNetLib.Utils;
using UnityEngine;

// who decides how much a block loses to a blow, on a connected server.
//
// a client sums the block damage its own swing dealt and sends that figure with the swing. the
// host keeps the client's figure when it is plausible - a finite positive number, no more than
// MaxBlockDamage and no more than MaxClientToHostRatio times the host's own calculation - and
// deals its own calculation otherwise.
namespace Together
{
    internal static class BlockDamageAuthority
    {
        // how far a client's own figure may exceed the server's.
        const float MaxClientToHostRatio = 3f;
        /// <summary>
        /// an upper bound on a client's figure, however large the host's own calculation is.
        /// </summary>
        const float MaxBlockDamage = 2000f;

        // below this a difference is rounding, not disagreement worth a line.
        const float LogDifferenceFraction = 0.01f;

        // true while the host is applying a figure the client already worked out, so those hits
        // are not counted again as local damage.
        public static bool ApplyingRelayedDamage;

        // the block damage the current swing dealt on this client so far, summed over every block
        // it hit. it goes back to zero once it is taken for the swing message.
        static float localBlockDamageThisSwing;

        // adds one block hit to the current swing's total on a client.
        public static void RecordLocalDamage(float damage)
        {
            // a host never counts here, and neither does a relayed figure being applied.
            if (Net.IsClient && !ApplyingRelayedDamage)
            {
                localBlockDamageThisSwing += damage;
            }
        }

        // called before a swing's first tile is hit, so a count left over from the last
        // swing is not carried into this one.
        public static void BeginLocalSwing()
        {
            localBlockDamageThisSwing = 0f;
        }

        // the figure to put in the swing about to be sent, and start this one's count again.
        public static float TakeLocalBlockDamage()
        {
            var damage = localBlockDamageThisSwing;
            // cleared on take, so a second take before the next hit returns 0.
            localBlockDamageThisSwing = 0f;
            return damage;
        }

        // which figure the host deals, from the one it calculated itself and the one the client
        // reported. the client's is kept whenever it is plausible; a rejected figure, or one that
        // differs noticeably from the host's, is logged.
        public static float ChooseBlockDamage(float hostOwnDamage, float clientReportedDamage, knetid clientId)
        {
            // with the host at 100, a client figure of 250 is kept and 350 is rejected. If the
            // host's own figure is 0, every client figure fails the ratio and 0 is dealt. Zero and
            // negative figures are always rejected.
            var plausible = !float.IsNaN(clientReportedDamage)
                && !float.IsInfinity(clientReportedDamage)
                && clientReportedDamage > 0f
                && clientReportedDamage <= MaxBlockDamage
                && clientReportedDamage <= hostOwnDamage * MaxClientToHostRatio;

            var used = plausible ? clientReportedDamage : hostOwnDamage;

            // with the host at 100, a difference above 1 is logged. A rejected figure is always
            // logged.
            if (!plausible || Mathf.Abs(clientReportedDamage - hostOwnDamage) > hostOwnDamage * LogDifferenceFraction)
            {
                log.l($"BLOCKDMG client={clientId} hostOwn={Format(hostOwnDamage)} clientReported={Format(clientReportedDamage)}" +
                      $" used={Format(used)} {(plausible ? "client figure used" : "client figure rejected")}", false);
            }

            return used;
        }

        // the blocks a swing run only for its attack info would have hit, and how hard.
        internal static readonly List<(Vector2Int pos, float dmg)> RetrievedHits = new List<(Vector2Int pos, float dmg)>();

        // a client's swing: where it aimed and the damage its blocks took here.
        public static void SendLocalSwing(Body body)
        {
            NetDataWriter w = Multiplayer.CreateNamedWriter(Multiplayer.CustomCommand);
            w.Put(string.Format(CultureInfo.InvariantCulture, "swing {0:R} {1:R} {2:R}", body.targetLookPos.x, body.targetLookPos.y, TakeLocalBlockDamage()));
            Net.Client_Send(DeliveryMethod.ReliableOrdered, w);
        }

        // the host runs the client's swing for its own figure, then deals the chosen one to the blocks it hit.
        [CTPostInit]
        static void Init() => ServerMain.ServerCustomCommandsDict["swing"] = (plr, cmd, args) =>
        {
            Body body = plr?.body;
            WorldGeneration world = WorldGeneration.world;
            if (body == null || world == null || args.Length < 4) return;
            body.targetLookPos = new Vector2(float.Parse(args[1], CultureInfo.InvariantCulture), float.Parse(args[2], CultureInfo.InvariantCulture));
            RetrievedHits.Clear();
            Body_Attack_CantHitPatch.ForceOnlyRetrieveAttackInfo = true;
            body.Attack();
            float hostOwn = 0f;
            foreach (var hit in RetrievedHits) hostOwn += hit.dmg;
            if (hostOwn <= 0f) return;
            float used = ChooseBlockDamage(hostOwn, float.Parse(args[3], CultureInfo.InvariantCulture), plr.playerId);
            ApplyingRelayedDamage = true;
            WorldGenerationDamageBlockAnnouncePatch.cur_damaging_netbody = plr.netBody;
            foreach (var hit in RetrievedHits) world.DamageBlock(hit.pos, hit.dmg * used / hostOwn);
            WorldGenerationDamageBlockAnnouncePatch.cur_damaging_netbody = null;
            ApplyingRelayedDamage = false;
        };

        /// <summary>
        /// the invariant culture always prints a dot as the decimal point. At most four decimals
        /// are shown and trailing zeros are dropped.
        /// </summary>
        static string Format(float value) => value.ToString("0.####", CultureInfo.InvariantCulture);
    }

    // adds each block hit dealt on this machine to the current swing's total.
    [HarmonyPatch(typeof(WorldGeneration), nameof(WorldGeneration.DamageBlock), typeof(Vector2Int), typeof(float), typeof(bool), typeof(bool), typeof(bool))]
    public static class WorldGenerationDamageBlockAuthorityPatch
    {
        // a swing run only for its attack info notes the hit and leaves the block.
        public static bool Prefix(Vector2Int pos, float dmg)
        {
            if (!Body_Attack_CantHitPatch.ForceOnlyRetrieveAttackInfo) return true;
            BlockDamageAuthority.RetrievedHits.Add((pos, dmg));
            return false;
        }

        /// <summary>
        /// Harmony fills dmg by matching the patched method's parameter name. Outside a running
        /// session nothing is counted.
        /// </summary>
        public static void Postfix(float dmg)
        {
            if (Net.IsRunning)
            {
                BlockDamageAuthority.RecordLocalDamage(dmg);
            }
        }
    }
}
