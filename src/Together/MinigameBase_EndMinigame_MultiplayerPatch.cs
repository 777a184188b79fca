namespace Together
{
    /// <summary>Rules for minigames played on other players' limbs.</summary>
    public static class MinigameBase_EndMinigame_MultiplayerPatch
    {
        /// <summary>A limb can be cut off when it is still attached to a living body.</summary>
        public static bool CanAmputate(Limb limb) => limb != null && !limb.dismembered && limb.body != null && limb.body.alive;
    }
}
