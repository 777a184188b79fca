namespace Together;

/// <summary>A singleton that exists only while a world is loaded.</summary>
public abstract class CasualtiesTogetherSingletonWorldOnly : CasualtiesTogetherSingleton
{
}
