namespace Together
{
    /// <summary>Questions about the screen's UI that the game's input handling asks.</summary>
    public static class UIUtil
    {
        /// <summary>True while the cursor is over a window of the HUD or the mod (as of this frame).</summary>
        public static bool IsPointerOverUIElement() => UIBullshit.cursorOverUI;
    }
}
