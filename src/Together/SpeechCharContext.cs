namespace Together;

/// <summary>The body whose line is being spoken, while the game runs the speech of a character.</summary>
public static class SpeechCharContext
{
    public static Body speaker;
}
