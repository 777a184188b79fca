/// <summary>Postfix of WoundView.Awake: the wound view is remembered so skin changes reach it.</summary>
internal static class WoundViewAwakePatch
{
    private static void Postfix(WoundView __instance)
    {
        WoundViewIntegration.Note(__instance);
    }
}
