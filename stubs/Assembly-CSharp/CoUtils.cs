// Stand-in for the game's own classes (Assembly-CSharp): the per-body helper the game's code reaches through
// a static instance (coroutines, achievements, sounds).
using UnityEngine;

public class CoUtils : MonoBehaviour
{
    public static CoUtils instance;
    void Awake() { if (instance == null) instance = this; }

    readonly System.Collections.Generic.Dictionary<string, float> opStarted = new System.Collections.Generic.Dictionary<string, float>();
    readonly System.Collections.Generic.Dictionary<string, float> opLength = new System.Collections.Generic.Dictionary<string, float>();

    /// <summary>Runs an action after a time under a tag; the tag's duration counts from its start.</summary>
    public void DoTimedOp(string tag, System.Action action, float time)
    {
        opStarted[tag] = Time.time - time;
        opLength[tag] = time;
        StartCoroutine(After(time, action));
    }

    System.Collections.IEnumerator After(float time, System.Action action)
    {
        yield return new WaitForSeconds(time);
        action?.Invoke();
    }

    /// <summary>How long the tagged operation has lasted (0 when none runs).</summary>
    public float DurationOf(string tag) => opStarted.TryGetValue(tag, out float t) ? Time.time - t : 0f;
}
