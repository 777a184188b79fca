namespace Together;

/// <summary>The mod's multiplayer main menu: what the player typed to host or join.</summary>
public static class UIMainMenu
{
    /// <summary>The player's name (3 to 24 characters).</summary>
    public static string USERINPUT_NAME = "";

    /// <summary>The address and port to join, or 0.0.0.0:port to host.</summary>
    public static string USERINPUT_IPPORT = "";
}
