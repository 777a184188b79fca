/// <summary>Postfix of WoundView.UpdateView: the redrawn view shows its body's skin again.</summary>
internal static class WoundViewUpdatePatch
{
    private static void Postfix(WoundView __instance)
    {
        WoundViewIntegration.Apply(__instance);
    }
}
