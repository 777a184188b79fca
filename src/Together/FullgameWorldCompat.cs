/*
 * Carries world state from host to clients and tells where a body stands relative to the layer
 * exit. WriteWorldExtras and ReadWorldExtras use a fixed field order. The read side stores values
 * in the static Host fields, the live world and WorldMP. A prosthetic travels as one kind byte
 * that ApplyProstheticKind expands back into full info. The patches make clients skip RichModifier
 * setup and use the host's season, and they have the host record gravity when the turbulent
 * modifier starts or stops.
 */
using CasualtiesTogetherUtils;
using HarmonyLib;
using LiteNetLib.Utils;
using UnityEngine;

namespace Together;

public static class FullgameWorldCompat
{
    public static byte HostSeason;
    public static bool HostIsMercRun;
    public static bool HostCanStartMercRun;
    public static int HostEndlessLoops;

    public static bool IsAscentLayer() => WorldGeneration.world != null && WorldGeneration.world.biomeDepth == 10;

    // Biome depth 9 has no layer exit: no body is at it, and every body counts as having left it.
    public static bool IsWwmrLayer() => WorldGeneration.world != null && WorldGeneration.world.biomeDepth == 9;

    /// <summary>
    /// Depth 10 has its exit at the top, above halfHeight - 5; other layers have it at the bottom,
    /// below -halfHeight + 3.1. With halfHeight 100, that is y &lt; -96.9.
    /// </summary>
    public static bool IsAtLayerExit(Body body)
    {
        if (body == null || WorldGeneration.world == null)
            return false;
        if (IsWwmrLayer())
            return false;
        var y = body.transform.position.y;
        var halfHeight = WorldGeneration.world.halfHeight;
        return IsAscentLayer() ? y > halfHeight - 5f : y < -halfHeight + 3.1f;
    }

    /// <summary>
    /// Leaving needs 8 units past the exit line. With halfHeight 100, a body between y -96.9 and
    /// -88.9 is neither at the exit nor counted as gone.
    /// </summary>
    public static bool HasLeftLayerExit(Body body)
    {
        if (body == null || WorldGeneration.world == null)
            return true;
        if (IsWwmrLayer())
            return true;
        var y = body.transform.position.y;
        var halfHeight = WorldGeneration.world.halfHeight;
        return IsAscentLayer()
            ? y < halfHeight - 5f - 8f
            : y >= -halfHeight + 3.1f + 8f;
    }

    public static void WriteWorldExtras(NetDataWriter writer)
    {
        // Read back in this same order. With no world, the run values go out as false, false, 0
        // and earthquakes as on.
        writer.Put(Physics2D.gravity.y);
        writer.Put(WorldGeneration.world != null && WorldGeneration.world.isMercRun);
        writer.Put(WorldGeneration.world != null && WorldGeneration.world.canStartMercRun);
        writer.Put(WorldGeneration.world != null ? WorldGeneration.world.endlessLoops : 0);
        writer.Put((byte)SeasonalManager.GetSeasonalEvent());
        writer.Put(WorldGeneration.world == null || WorldGeneration.world.allowEarthquakes);
    }

    public static void ReadWorldExtras(NetDataReader reader)
    {
        // Stops where the data ends, keeping earlier values for anything not sent.
        if (reader.EndOfData)
            return;
        float gravityY;
        reader.Get(out gravityY);
        HostGravityY = gravityY;
        Physics2D.gravity = new Vector2(0f, gravityY);

        if (reader.EndOfData)
            return;
        bool mercRun, canStart;
        reader.Get(out mercRun);
        reader.Get(out canStart);
        int endlessLoops;
        reader.Get(out endlessLoops);
        byte season;
        reader.Get(out season);
        // Older hosts don't send it; default to on, which was the old behaviour.
        bool allowEarthquakes = true;
        if (!reader.EndOfData)
            reader.Get(out allowEarthquakes);
        HostIsMercRun = mercRun;
        HostCanStartMercRun = canStart;
        HostEndlessLoops = endlessLoops;
        HostSeason = season;
        // World fields are set only when a world exists; the Host statics and
        // WorldMP.earthquake_enabled are set either way.
        if (WorldGeneration.world != null)
        {
            WorldGeneration.world.isMercRun = mercRun;
            WorldGeneration.world.canStartMercRun = canStart;
            WorldGeneration.world.endlessLoops = endlessLoops;
            WorldGeneration.world.allowEarthquakes = allowEarthquakes;
        }

        WorldMP.earthquake_enabled = allowEarthquakes;
    }

    public static void ApplyModifierGravity(float gravityY)
    {
        HostGravityY = gravityY;
        Physics2D.gravity = new Vector2(0f, gravityY);
    }

    // Last gravity the host sent, or captured on the host itself.
    public static float HostGravityY = -55f;

    // Prosthetic kinds on the wire; 0 means none.
    private const byte PROSTHETIC_PEG = 1;
    private const byte PROSTHETIC_STEEL = 2;
    private const byte PROSTHETIC_PEO = 3;

    /// <summary>
    /// Any prosthetic id outside the three known ones is sent as peg.
    /// </summary>
    public static byte EncodeProsthetic(Limb limb)
    {
        if (limb == null || !limb.HasProsthetic())
            return 0;
        switch (limb.prostheticInfo.itemId)
        {
            case "peglimb":
                return PROSTHETIC_PEG;
            case "steelprosthesis":
                return PROSTHETIC_STEEL;
            case "peo":
                return PROSTHETIC_PEO;
            default:
                return PROSTHETIC_PEG;
        }
    }

    public static void ApplyProstheticKind(Limb limb, byte kind)
    {
        if (limb == null)
            return;
        // Kind 0 removes an existing prosthetic and clears its overlay texture. A matching kind is
        // left alone, so it is not reattached.
        var want = kind != 0;
        var has = limb.HasProsthetic();
        if (!want)
        {
            if (has)
            {
                limb.prostheticInfo = default;
                if (limb.mat != null)
                    limb.mat.SetTexture("_OverlayTex", null);
            }
            return;
        }
        if (has && EncodeProsthetic(limb) == kind)
            return;
        // Unknown kinds fall back to the peg limb.
        var info = kind switch
        {
            PROSTHETIC_STEEL => SteelInfo(),
            PROSTHETIC_PEO => PeoInfo(),
            _ => Item.PegLimbInfo()
        };
        limb.AttachProsthetic(info, true);
    }

    // Steel prosthesis.
    private static Limb.ProstheticInfo SteelInfo()
    {
        // Only the kind byte is sent, so a client rebuilds the steel prosthesis from these values
        // alone.
        return new Limb.ProstheticInfo
        {
            hasProsthetic = true,
            itemId = "steelprosthesis",
            forceChange = 0f,
            armorChange = 0.2f,
            destroyItem = "scrapmetal",
            appearancePath = "Sprites/steelprosthesisoverlay",
            maxHoles = 15,
            r = 0.5f,
            g = 0.5f,
            b = 0.5f
        };
    }

    // PEO prosthesis.
    private static Limb.ProstheticInfo PeoInfo()
    {
        return new Limb.ProstheticInfo
        {
            hasProsthetic = true,
            itemId = "peo",
            forceChange = 0.25f,
            armorChange = 0.6f,
            destroyItem = "titaniumsheet",
            appearancePath = "Sprites/peooverlay",
            maxHoles = 20,
            r = 0.361f,
            g = 0.729f,
            b = 0.729f
        };
    }
}

[HarmonyPatch(typeof(RichModifier), "Initialize")]
internal static class RichModifier_Initialize_ClientSkip_MultiplayerPatch
{
    // Runs only offline or on the host.
    private static bool Prefix() => !Net.IsRunning || Net.IsServer;
}

// Capture the host's world gravity so a client joining mid-run gets the right value.
[HarmonyPatch(typeof(TurbulentModifier), "Initialize")]
internal static class TurbulentModifier_Initialize_CaptureGravity_MultiplayerPatch
{
    private static void Postfix()
    {
        // Runs after the modifier's Initialize (and likewise after Disable below), so HostGravityY
        // holds the gravity the modifier leaves.
        if (Net.IsRunning && Net.IsServer)
            FullgameWorldCompat.HostGravityY = Physics2D.gravity.y;
    }
}

[HarmonyPatch(typeof(TurbulentModifier), "Disable")]
internal static class TurbulentModifier_Disable_CaptureGravity_MultiplayerPatch
{
    private static void Postfix()
    {
        if (Net.IsRunning && Net.IsServer)
            FullgameWorldCompat.HostGravityY = Physics2D.gravity.y;
    }
}

// Earthquakes stay off in multiplayer while the stable modifier is active.
[HarmonyPatch(typeof(StableModifier), "Initialize")]
internal static class StableModifier_Initialize_EarthquakeFlag_MultiplayerPatch
{
    private static void Postfix()
    {
        if (Net.IsRunning)
            WorldMP.earthquake_enabled = false;
    }
}

[HarmonyPatch(typeof(StableModifier), "Disable")]
internal static class StableModifier_Disable_EarthquakeFlag_MultiplayerPatch
{
    private static void Postfix()
    {
        if (Net.IsRunning)
            WorldMP.earthquake_enabled = true;
    }
}

// Clients use the host's season.
[HarmonyPatch(typeof(SeasonalManager), nameof(SeasonalManager.GetSeasonalEvent))]
internal static class SeasonalManager_GetSeasonalEvent_HostAuthority_MultiplayerPatch
{
    private static bool Prefix(ref SeasonalManager.SeasonalEventType __result)
    {
        // Clients get HostSeason, which holds the default byte until ReadWorldExtras sets it.
        if (!Net.IsRunning || Net.IsServer)
            return true;
        __result = (SeasonalManager.SeasonalEventType)FullgameWorldCompat.HostSeason;
        return false;
    }
}
