namespace Together;

/// <summary>The state of the multiplayer session: whether a game is hosted or joined.</summary>
public static class Net
{
    /// <summary>True while a game is hosted or joined.</summary>
    public static bool IsRunning { get; internal set; }
}
