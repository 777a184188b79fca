/// <summary>Postfix of FacialExpression.Start: once the face is up the body is complete and wears its skin.</summary>
internal static class FacialExpressionStartPatch
{
    private static void Postfix(FacialExpression __instance)
    {
        Body body = __instance.body;
        if (body == null) return;
        if (MpBody.IsActive)
        {
            MpSkinSync.OnBodyPartReady(body);
            return;
        }
        SpriteReplacerPlugin.SyncSpeciesCache();
        SpriteReplacerPlugin.ApplyLocal(body);
    }
}
