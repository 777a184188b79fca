// Stand-in for the game's own classes (Assembly-CSharp): the face on a body's head (head, eyes and wound sprites).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>One pair of eye sprites: facing the viewer and looking back.</summary>
public struct Eye
{
    public Sprite front;
    public Sprite back;
    public float lightMult;
}

public class FacialExpression : MonoBehaviour
{
    public Body body;
    public SpriteRenderer head;
    public SpriteRenderer eyes;
    public SpriteRenderer nosebleedSprite;
    public Sprite defaultHead, defaultHeadMouth, defaultHeadMouthHalf;
    public Sprite eyesGone, eyesGoneHealed;
    public Sprite[] disfiguredHead;
    public Sprite[] disfiguredHeadHeal;
    public List<Eye> eyeList = new List<Eye>();
    /// <summary>The eyes look back (the body faces away).</summary>
    public bool doBackEye;

    /// <summary>Picks the eyes shown this frame from the eye list (blinking).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        if (eyes == null || eyeList == null || eyeList.Count == 0) return;
        Eye e = eyeList[Time.frameCount / 120 % 20 == 0 && eyeList.Count > 1 ? 1 : 0];
        eyes.sprite = doBackEye ? e.back : e.front;
    }

    /// <summary>Shows the default head and the first eyes.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start()
    {
        if (body == null) body = GetComponentInParent<Body>();
        if (head != null) head.sprite = defaultHead;
        if (eyes != null && eyeList.Count > 0) eyes.sprite = eyeList[0].front;
    }
}
