namespace Together;

/// <summary>The trade menu's recruit command, as the host runs it for the body that asked.</summary>
public static class PlayerCamera_ToggleTradeMenu_MultiplayerPatch
{
    /// <summary>Host: the trader joins the actor's side; the new state goes to the clients near it.</summary>
    public static void PerformRecruit(SyncInfo trader)
    {
        if (trader == null || trader.trader == null)
        {
            return;
        }
        TraderScript script = trader.trader;
        script.Recruit();
        TraderCommit.Publish(script);
    }
}
