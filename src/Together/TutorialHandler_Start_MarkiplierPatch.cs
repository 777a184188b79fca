/*
 * In a networked session, skips the course picker by starting the sandbox course and hiding the
 * selection screen, then shows an alert one second later.
 */
using HarmonyLib;

namespace Together
{
	[HarmonyPatch(typeof(TutorialHandler), "Start")]
	public static class TutorialHandler_Start_MarkiplierPatch
	{
		static void Postfix(TutorialHandler __instance)
		{
			if(Net.IsRunning)
			{
				CasualtiesTogetherUtils.Util.DelayCallLambda(1f, () =>
				{
					CasualtiesTogetherUtils.Util.DoAlert(Lang.Get("tutorial_not_done_alert"), true);
				});
				
				__instance.StartCourse(typeof(SandboxCourse));
				__instance.courseSelectScreen.SetActive(false);
			}
		}
	}
}
