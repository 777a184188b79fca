// Stand-in for the game's own classes (Assembly-CSharp): a range of floats.
/// <summary>A range of floats from min to max.</summary>
public struct RangeF
{
    public float min, max;
    public RangeF(float min, float max) { this.min = min; this.max = max; }
    public float RandomFromRange() => UnityEngine.Random.Range(min, max);
}
