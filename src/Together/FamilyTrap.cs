/*
 * Keeps the blood sucker trap host-driven in multiplayer while clients still see its grip. A
 * client whose own body touches a sucker sends a bloodsucker_touch command with the sucker's sync
 * id. The host checks range and state, picks a limb and calls BeginSucc. That call's postfix
 * relays sucker, body and limb to the other clients, who store the grip in the sucker's private
 * fields for DrawTentacle to draw and Tick to count down. Heater and cold puff hooks split work
 * the same way between host and clients.
 */
using CasualtiesTogetherUtils;
using HarmonyLib;
using LiteNetLib;
using LiteNetLib.Utils;
using UnityEngine;

namespace Together;

// Client-side drawing of the blood sucker's grip.
internal static class BloodSuckerClientVisual
{
    /// <summary>
    /// Counts the private suckTime down by frame time. It drops the grip (limb set to null) once
    /// suckTime goes below zero, the gripped body is gone, or the body is more than 12 units from
    /// the sucker. With the 1.25 written by Client_BloodSuckerSucc, a grip lasts about 1.25 seconds
    /// of calls.
    /// </summary>
    internal static void Tick(BloodSuckerScript sucker)
    {
        if(sucker == null) return;
        var t = Traverse.Create(sucker);
        Limb grip = t.Field("limb").GetValue<Limb>();
        if(grip == null) return;
        float time = t.Field("suckTime").GetValue<float>() - Time.deltaTime;
        t.Field("suckTime").SetValue(time);
        if(time < 0f || grip.body == null || Vector2.Distance(grip.body.transform.position, sucker.transform.position) > 12f)
            t.Field("limb").SetValue(null);
    }

    /// <summary>
    /// Rebuilds the tentacle line each render from the private limb and linePos fields. linePos
    /// persists between frames, so the tip eases toward its target rather than jumping.
    /// </summary>
    internal static void DrawTentacle(BloodSuckerScript sucker)
    {
        var t = Traverse.Create(sucker);
        LineRenderer line = t.Field("line").GetValue<LineRenderer>();
        if(line == null) return;
        Limb grip = t.Field("limb").GetValue<Limb>();
        Vector2 linePos = t.Field("linePos").GetValue<Vector2>();
        int segments = sucker.segments;
        Vector2 gripLocal = grip != null ? (Vector2)sucker.transform.InverseTransformPoint(grip.transform.position) : Vector2.zero;
        // The tip moves toward the gripped limb, in the sucker's local space, at rate deltaTime *
        // 17.5. Once released it returns to the origin at deltaTime * 5. At 60 fps that is about
        // 29% and 8% of the remaining gap per frame.
        linePos = Vector2.Lerp(linePos, gripLocal, Time.deltaTime * 5f * (grip != null ? 3.5f : 1f));
        t.Field("linePos").SetValue(linePos);
        for(int i = 0; i < segments; i++)
        {
            // Points are spread evenly from the sucker to the tip; with 5 segments, percent runs
            // 0, 0.25, 0.5, 0.75, 1.
            float percent = i / (float)(segments - 1);
            line.SetPosition(i, (Vector2.Lerp(Vector2.zero, linePos, percent)));
        }

        if(grip != null)
        {
            AnimationCurve curve = new();
            float timeOffset = Time.time * -sucker.waveSpeed;
            for(int i = 0; i < segments; i++)
            {
                float percent = i / (float)(segments - 1);
                float wave = Mathf.Sin(percent * Mathf.PI * 2f * sucker.waveFrequency - timeOffset);
                // Width is 0.6 * (1.6 + wave * pulseStrength); with pulseStrength 0.5 it swings
                // between 0.66 and 1.26, and the negative time offset makes the pattern travel
                // along the line.
                float widthMod = 1.6f + wave * sucker.pulseStrength;
                curve.AddKey(percent, 0.6f * widthMod);
            }
            line.widthCurve = curve;
        }
        else line.widthCurve = new AnimationCurve(new Keyframe(0, 0.6f), new Keyframe(0, 0.6f));
    }
}

[HarmonyPatch(typeof(BloodSuckerScript), nameof(BloodSuckerScript.OnTriggerEnter2D))]
internal static class BloodSuckerScript_OnTriggerEnter2D_HostSim_MultiplayerPatch
{
    private static bool Prefix(BloodSuckerScript __instance, Collider2D collision)
    {
        // Offline or on the host the original trigger logic runs; on a client it never runs and
        // the touch becomes a request to the host.
        if(!Net.IsRunning || Net.IsServer) return true;
        // Only the player whose own body touched the sucker sends, so one touch yields one request
        // rather than one per client.
        if(__instance == null || !Utils.GetBody(collision.gameObject, out Body otherBody) || !Util.IsBodyLocal(otherBody)) return false;

        if(!NetObjectRegistry.TryGetSyncInfo(__instance.gameObject, out SyncInfo si) || si == null)
            return false;
        var writer = Multiplayer.CreateNamedWriter("CustomCommand");
        // The sync id is the second space-separated token of the command text, which the host
        // handler reads as args[1].
        writer.Put("bloodsucker_touch " + si.syncId.id, 0);
        Net.Client_Send(DeliveryMethod.ReliableUnordered, in writer);
        return false;
    }

    [CTPostInit]
    private static void Init()
    {
        // args[1] = the sucker's sync id.
        ServerMain.ServerCustomCommandsDict["bloodsucker_touch"] = (plr, cmd, args) =>
        {
            if(!Net.IsServer || plr == null || plr.body == null || args == null || args.Length < 2) return;
            if(!ushort.TryParse(args[1], out ushort id)) return;
            if(!NetObjectRegistry.TryGetSyncInfo((knetid)id, out SyncInfo si) || si == null || si.go == null) return;
            if(!si.go.TryGetComponent(out BloodSuckerScript sucker) || sucker == null) return;
            // The request is ignored unless the host-side suckTime is below -10, and the
            // requesting body must then be within 6 units of the sucker.
            if(Traverse.Create(sucker).Field("suckTime").GetValue<float>() >= -10f) return;
            if(Vector2.Distance(plr.body.transform.position, sucker.transform.position) > 6f) return;

            // First limb still attached.
            Limb limb = null;
            if(plr.body.limbs != null)
                for(int j = 0; j < plr.body.limbs.Length; j++)
                {
                    Limb candidate = plr.body.limbs[j];
                    if(candidate != null && !candidate.dismembered) { limb = candidate; break; }
                }
            if(limb == null) return;
            // On the host this call also runs the BeginSucc postfix below, which relays the grip
            // to the other clients.
            sucker.BeginSucc(limb);
        };
    }
}

[HarmonyPatch(typeof(BloodSuckerScript), nameof(BloodSuckerScript.BeginSucc))]
internal static class BloodSuckerScript_BeginSucc_Relay_MultiplayerPatch
{
    private static void Postfix(BloodSuckerScript __instance, Limb lm)
    {
        // Only the host relays, and only for limbs whose body has a NetBody id that clients can
        // resolve.
        if(!Net.IsRunning || !Net.IsServer || lm == null || lm.body == null) return;
        if(!NetObjectRegistry.TryGetSyncInfo(__instance.gameObject, out SyncInfo si)) return;
        if(!Util_MPExtensions.TryGetNetBody(lm.body, out NetBody netBody)) return;

        // Fields go out as sucker sync id, body net id and limb index, and Client_BloodSuckerSucc
        // reads them back in that order and width; the host is left out because it already ran
        // BeginSucc.
        var writer = Net.CreateWriter(NetmsgId.CLIENT_BloodSuckerSucc);
        writer.Put((ushort)si.syncId);
        writer.Put((ushort)netBody.netId);
        writer.Put(Util.GetLimbIndex(lm));

        Net.Server_SendToClients(DeliveryMethod.ReliableUnordered, in writer, ServerMain.AllClientIdsExceptHost);
    }

    [ClientReceiver(NetmsgId.CLIENT_BloodSuckerSucc, false)]
    private static void Client_BloodSuckerSucc(knetid sender, NetDataReader reader)
    {
        reader.Get(out knetid suckerId);
        reader.Get(out knetid bodyId);
        reader.Get(out byte limbIndex);
        if(!NetObjectRegistry.TryGetSyncInfo(suckerId, out SyncInfo si) || si == null || si.go == null) return;
        if(!si.go.TryGetComponent<BloodSuckerScript>(out var sucker)) return;
        if(!NetBody.TryGetNetBodyFromId(bodyId, out NetBody netBody) || netBody.body == null || limbIndex >= netBody.body.limbs.Length) return;
        Limb limb = netBody.body.limbs[limbIndex];
        if(limb == null || limb.dismembered) return;
        // Writes the same private fields Tick and DrawTentacle use, then plays the scare, scream
        // and gore sound on the client.
        var t = Traverse.Create(sucker);
        t.Field("limb").SetValue(limb);
        t.Field("suckTime").SetValue(1.25f);
        limb.body.eyeScareTime = 2.5f;
        limb.body.Scream();
        limb.body.DoGoreSound();
    }
}

// Clients only draw the tentacle; the host runs the real one.
[HarmonyPatch(typeof(BloodSuckerScript), nameof(BloodSuckerScript.OnWillRenderObject))]
internal static class BloodSuckerScript_OnWillRenderObject_HostDrain_MultiplayerPatch
{
    private static bool Prefix(BloodSuckerScript __instance)
    {
        if(!Net.IsRunning || Net.IsServer) return true;
        BloodSuckerClientVisual.DrawTentacle(__instance);
        return false;
    }
}

#region heater count

[HarmonyPatch(typeof(Heater), nameof(Heater.OnWillRenderObject))]
internal static class Heater_OnWillRenderObject_AllBodies_MultiplayerPatch
{
    private static bool Prefix(Heater __instance)
    {
        // Offline the original runs; in multiplayer it never does, and only the host applies
        // HeaterMultiplayerRewrite.
        if(!Net.IsRunning || __instance == null) return true;
        if(Net.IsServer) HeaterMultiplayerRewrite.Apply(__instance);
        return false;
    }
}
#endregion

// The blow goes through TrapClaim in multiplayer; the host chills bodies on request.
[HarmonyPatch(typeof(ColdPuffScript), nameof(ColdPuffScript.Blow))]
internal static class ColdPuffScript_Blow_LocalBody_MultiplayerPatch
{
    private static bool Prefix(ColdPuffScript __instance)
    {
        if(!Net.IsRunning) return true;
        // Whether the original Blow runs is decided by the return value of
        // TrapClaim.ColdPuffBlowLocal.
        return TrapClaim.ColdPuffBlowLocal(__instance);
    }

    [CTPostInit]
    private static void Init()
    {
        ServerMain.ServerCustomCommandsDict["coldpuff_blow"] = (plr, cmd, args) =>
        {
            if(!Net.IsServer || args == null || args.Length < 2) return;
            if(!ushort.TryParse(args[1], out ushort id)) return;
            if(!NetObjectRegistry.TryGetSyncInfo((knetid)id, out SyncInfo si) || si == null || si.go == null) return;
            if(!si.go.TryGetComponent(out ColdPuffScript puffScript) || puffScript == null) return;
            // The host only checks that the sync id resolves to a cold puff, then chills bodies
            // around the puff's position, passing 8 as the last argument.
            TrapClaim.ChillBodies(puffScript, puffScript.transform.position, 8f);
        };
    }
}

[HarmonyPatch(typeof(PusSackScript), nameof(PusSackScript.OnWillRenderObject))]
internal static class PusSackScript_OnWillRenderObject_HostSim_MultiplayerPatch
{
    private static bool Prefix()
    {
        return true;
    }
}
