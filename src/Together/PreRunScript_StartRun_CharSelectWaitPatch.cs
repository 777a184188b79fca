using HarmonyLib;

namespace Together;

/// <summary>
/// In a session the character select's Start is the gate's button (CharacterSelectWait): it readies the local
/// player, and the host's run starts only once every player is ready, never straight from the click.
/// </summary>
[HarmonyPatch(typeof(PreRunScript), nameof(PreRunScript.StartRun))]
static class PreRunScript_StartRun_CharSelectWaitPatch
{
    static bool Prefix()
    {
        if (!Net.IsRunning) return true;
        CharacterSelectWait.OnStartOrLoadClicked(false);
        return false;
    }
}
