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

/// <summary>In a session the menu's Tutorial button opens the host's tutorial pick (the gate, whose Start begins the tutorial for everyone).</summary>
[HarmonyPatch(typeof(PreRunScript), nameof(PreRunScript.StartTutorial))]
static class PreRunScript_StartTutorial_CharSelectWaitPatch
{
    static bool Prefix()
    {
        if (!Net.IsRunning) return true;
        CharacterSelectWait.HostBeginTutorialPick();
        return false;
    }
}
