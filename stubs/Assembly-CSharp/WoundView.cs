// Stand-in for the game's own classes (Assembly-CSharp): the wound view, the panel that draws a body's limbs and
// wounds as UI images.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class WoundView : MonoBehaviour
{
    /// <summary>The view's numbers (the run's save id is the third).</summary>
    public int[] cInfo = new int[4];
    public Body body;
    /// <summary>The head outline and middle, one pair per species (Experiment, Milky, Dune).</summary>
    public Sprite[] headCharSprites;
    /// <summary>One image per limb; its first child is the wound overlay.</summary>
    public Image[] limbImages;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake() { view = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start() => UpdateView();

    /// <summary>Redraws the panel for the body.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateView() { }

    /// <summary>The wound view that is open, if any.</summary>
    public static WoundView view;
    /// <summary>Adds an image over a limb of the panel, kept while the condition holds.</summary>
    public void AddImageToLimb(Limb limb, Sprite sprite, bool front, System.Func<Limb, bool> removeWhen) { }
}
