/// <summary>Postfix of WoundView.Start: the wound view shows its body's skin.</summary>
internal static class WoundViewStartPatch
{
    private static void Postfix(WoundView __instance)
    {
        WoundViewIntegration.Note(__instance);
        WoundViewIntegration.Apply(__instance);
    }
}
