/// <summary>
/// Returning false skips the patched method while a SkinMenuUI popup is open.
/// </summary>
public static class MainMenuGuardPatch
{
    private static bool Prefix()
    {
        return !SkinMenuUI.IsPopupOpen;
    }
}
