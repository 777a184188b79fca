// Stand-in for the game's own classes (Assembly-CSharp): the per-body helper the game's code reaches through
// a static instance (coroutines, achievements, sounds).
using UnityEngine;

public class CoUtils : MonoBehaviour
{
    public static CoUtils _inst;
    public static CoUtils instance { [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] get => _inst; set => _inst = value; }
    void Awake() { if (_inst == null) _inst = this; }

    readonly System.Collections.Generic.Dictionary<string, float> opStarted = new System.Collections.Generic.Dictionary<string, float>();
    readonly System.Collections.Generic.Dictionary<string, float> opLength = new System.Collections.Generic.Dictionary<string, float>();

    /// <summary>Runs an action after a time under a tag; the tag's duration counts from its start.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void DoTimedOp(string id, System.Action operation, float duration)
    {
        opStarted[id] = Time.time - duration;
        opLength[id] = duration;
        StartCoroutine(After(duration, operation));
    }

    System.Collections.IEnumerator After(float time, System.Action action)
    {
        yield return new WaitForSeconds(time);
        action?.Invoke();
    }

    /// <summary>How long the tagged operation has lasted (0 when none runs).</summary>
    public float DurationOf(string tag) => opStarted.TryGetValue(tag, out float t) ? Time.time - t : 0f;
}
