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

    static readonly string[] Limbs = { "thorax", "abdomen", "arm", "forearm", "hand", "thigh", "crus", "foot" };

    /// <summary>The game scene's wound view: the species' head sprites, and per limb its outline with its wound overlay (the limb's middle) as first child.</summary>
    public static WoundView CreateInScene()
    {
        var view = new GameObject("WoundView", typeof(RectTransform)).AddComponent<WoundView>();
        view.headCharSprites = System.Array.ConvertAll(new[] { "headoutline", "headMiddle", "milkheadouter", "milkheadmiddle", "headOuterDune", "headMiddleDune" }, CharacterParts.StockSprite);
        view.limbImages = System.Array.ConvertAll(Limbs, limb =>
        {
            var outline = new GameObject(limb, typeof(RectTransform)).AddComponent<Image>();
            outline.transform.SetParent(view.transform, false);
            outline.sprite = CharacterParts.StockSprite(limb + "Outline");
            var wound = new GameObject("Wound", typeof(RectTransform)).AddComponent<Image>();
            wound.transform.SetParent(outline.transform, false);
            wound.sprite = CharacterParts.StockSprite(limb + "Middle");
            return outline;
        });
        return view;
    }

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
