// Stand-in for the game's own classes (Assembly-CSharp): the full-screen fade to black between scenes.
using UnityEngine;

public class GlobalDark : MonoBehaviour
{
    public static GlobalDark main;
    public float speedMultiplier = 1f;
    float darkenLeft;

    void Awake() { main = this; }

    /// <summary>Fades to black and back over one second (times the speed multiplier).</summary>
    public void Darken() { darkenLeft = 1f; }
    public bool IsDarkening() => darkenLeft > 0f;
    public void SetSpeedMultiplier(float mult) { speedMultiplier = mult; }
    public void SetDarkAmount(float amount) { }
    public void SetStayDark(bool stay) { }

    void Update()
    {
        if (darkenLeft > 0f) darkenLeft -= Time.unscaledDeltaTime * Mathf.Max(0.01f, speedMultiplier);
    }
}

/// <summary>The watcher far above the world; its distance closes in during the blue heart's cutscene.</summary>
public class Observer : MonoBehaviour
{
    public static Observer main;
    public float distance = 50f;
    void Awake() { main = this; }
}

/// <summary>The mask that hides what the local body cannot see.</summary>
public class VisionMask : MonoBehaviour
{
    public void ClearMask() { }
}

/// <summary>The game's easing curves on a 0..1 value.</summary>
public static class Easing
{
    public static float InQuad(this float t) => t * t;
    public static float InQuint(this float t) => t * t * t * t * t;
}
