// Stand-in for the game's own classes (Assembly-CSharp): the blue heart at the bottom of the ascent layer, which
// pulses and, when a standing body comes near, rises and embeds the cargo in it.
using System.Collections;
using System.Runtime.CompilerServices;
using UnityEngine;

public class BlueHeart : MonoBehaviour
{
    public static BlueHeart main;

    bool didTrapRemoval;
    bool cutsceneStarted;
    bool wasClose;
    Vector2 origPos;
    float pulseSpeedAdd;
    float timeSincePulsed;
    float pulseTime = 1f;
    Material mat;

    void Awake() { main = this; }

    /// <summary>Where the heart was placed (a copy of the prefab is placed after it wakes).</summary>
    void Start() { origPos = transform.position; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        Body body = PlayerCamera.main != null ? PlayerCamera.main.body : null;
        if (!cutsceneStarted && body != null && body.standing && Vector2.Distance(body.transform.position, transform.position) < 10f)
        {
            cutsceneStarted = true;
            StartCoroutine(Cutscene());
        }
        timeSincePulsed += Time.deltaTime;
        pulseTime -= Time.deltaTime;
        if (pulseTime < 0f) { Pulse(); timeSincePulsed = 0f; }
    }

    public void Pulse()
    {
        pulseTime = 1f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator Cutscene()
    {
        yield return new WaitForSeconds(5f);
        Body body = PlayerCamera.main != null ? PlayerCamera.main.body : null;
        if (body != null) body.hasCargo = true;
        Destroy(gameObject);
    }
}
