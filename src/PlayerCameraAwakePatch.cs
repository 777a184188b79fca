/// <summary>
/// Postfix of PlayerCamera.Awake: a world was entered, so the species prefabs are loaded; their sprites and the
/// ones captured so far are written to the species' default folders (missing files only).
/// </summary>
internal static class PlayerCameraAwakePatch
{
    private static void Postfix()
    {
        DefaultSpriteExport.ExportPrefabs();
        DefaultSpriteExport.ExportNew();
    }
}
