namespace Together;

/// <summary>
/// The end lab's gate to the scientist. What a layer knows of her (shot, escape, the finale) is kept by
/// ConcurrentEndings, which closes the gate again whenever a layer starts.
/// </summary>
public static class ScientistGate
{
    public static void Reset()
    {
    }
}
