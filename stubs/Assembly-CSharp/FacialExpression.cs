// Stand-in for the game's own classes (Assembly-CSharp): the face on a body's head (head, eyes and wound sprites).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>One pair of eye sprites: facing the viewer and looking back.</summary>
public struct Eye
{
    public Sprite front;
    public Sprite back;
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

    /// <summary>Shows the default head and the first eyes.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start()
    {
        if (body == null) body = GetComponentInParent<Body>();
        if (head != null) head.sprite = defaultHead;
        if (eyes != null && eyeList.Count > 0) eyes.sprite = eyeList[0].front;
    }
}
