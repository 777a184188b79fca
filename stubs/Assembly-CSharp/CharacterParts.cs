// Stand-in for the game's own classes (Assembly-CSharp): a body's tail, and the parts a character is built of (its species' stock sprites on SpriteRenderers, each limb with its collider).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class TailScript : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start() { }
}

/// <summary>Builds a character's parts the way the species prefab holds them: limbs, tail and face.</summary>
public static class CharacterParts
{
    static readonly Dictionary<string, Sprite> Stock = new Dictionary<string, Sprite>();

    // Per species: head, eyes (open, closed, look back), nosebleed, disfigured heads (and healed), body limbs, tail.
    static readonly string[][] Heads = { new[] { "experimentHeadBack", "experimentHeadBackMouth", "experimentHeadBackMouthMini" }, new[] { "milkyheadback", "milkyheadbackmouthopen", "milkyheadbackmouthhalfopen" }, new[] { "duneHeadBack", "duneHeadMouth", "duneHeadMouthHalf" } };
    static readonly string[][] Eyes = { new[] { "experimentEyeOpen", "experimentEyeLookBack", "experimentEyeClosed", "experimentEyeHalfClosedBack" }, new[] { "milkyeyeopen", "milkyeyeopenback", "milkyeyeclosed", "milkyeyehalfclosedback" }, new[] { "duneEyes", "duneEyes", "duneEyesClosed", "duneEyesClosed" } };
    static readonly string[][] Gone = { new[] { "experimentEyeGone", "experimentEyeGoneHealed" }, new[] { "milkyeyegone", "milkyeyegonehealed" }, new[] { "duneEyeGone", "duneEyeGoneHealed" } };
    static readonly string[][] Disfigured = { new[] { "experimentHeadDisfigured1", "experimentHeadDisfigured2", "experimentHeadDisfigured3" }, new[] { "milkydisfigure1", "milkydisfigure2" }, new[] { "duneDisfigured" } };
    static readonly string[][] Limbs = {
        new[] { "experimentUpTorso", "experimentDownTorso", "experimentUpArm", "experimentDownArm", "experimentHandF", "experimentHandB", "experimentThigh", "experimentCrus", "experimentFoot" },
        new[] { "milkytorso", "milkydowntorso", "milkyuparm", "mildownarm", "milkyhandf", "milkyhandb", "milkythigh", "milkycrus", "milkyfoot" },
        new[] { "duneUpTorso", "duneDownTorso", "duneUpArm", "duneDownArm", "duneHand", "duneHandAlt", "duneThigh", "duneCrus", "duneFoot" } };
    static readonly string[] Tails = { "experimentTail", "milkytail", "duneTail" };

    /// <summary>The game's own sprite of that name: an 8x8 texture at 8 pixels per unit, shared by every body.</summary>
    public static Sprite StockSprite(string name)
    {
        if (Stock.TryGetValue(name, out Sprite s) && s) return s;
        var tex = new Texture2D(8, 8) { name = name };
        int h = name.GetHashCode();
        var c = new Color32((byte)(h & 0xFF), (byte)((h >> 8) & 0xFF), (byte)((h >> 16) & 0xFF), 255);
        var px = new Color32[64];
        for (int i = 0; i < px.Length; i++) px[i] = i % 9 == 0 ? new Color32(0, 0, 0, 255) : c;
        tex.SetPixels32(px);
        s = Sprite.Create(tex, new Rect(0, 0, 8, 8), new Vector2(0.5f, 0.5f), 8f);
        s.name = name;
        return Stock[name] = s;
    }

    static GameObject Part(Transform parent, string name, string sprite)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.AddComponent<SpriteRenderer>().sprite = sprite == null ? null : StockSprite(sprite);
        return go;
    }

    /// <summary>Adds the species' parts under the root; returns the limbs, the head first.</summary>
    public static Limb[] Build(GameObject root, int species)
    {
        species = species < 0 || species > 2 ? 0 : species;
        var limbs = new List<Limb>();
        GameObject head = Part(root.transform, "Head", Heads[species][0]);
        limbs.Add(head.AddComponent<Limb>());
        var face = head.AddComponent<FacialExpression>();
        face.body = root.GetComponent<Body>();
        face.head = head.GetComponent<SpriteRenderer>();
        face.eyes = Part(head.transform, "Eyes", Eyes[species][0]).GetComponent<SpriteRenderer>();
        face.nosebleedSprite = Part(head.transform, "Nosebleed", "experimentNosebleed").GetComponent<SpriteRenderer>();
        face.defaultHead = StockSprite(Heads[species][0]);
        face.defaultHeadMouth = StockSprite(Heads[species][1]);
        face.defaultHeadMouthHalf = StockSprite(Heads[species][2]);
        face.eyesGone = StockSprite(Gone[species][0]);
        face.eyesGoneHealed = StockSprite(Gone[species][1]);
        face.disfiguredHead = System.Array.ConvertAll(Disfigured[species], StockSprite);
        face.disfiguredHeadHeal = System.Array.ConvertAll(Disfigured[species], n => StockSprite(n + (species == 0 ? "Healed" : "healed")));
        face.eyeList.Add(new Eye { front = StockSprite(Eyes[species][0]), back = StockSprite(Eyes[species][1]) });
        face.eyeList.Add(new Eye { front = StockSprite(Eyes[species][2]), back = StockSprite(Eyes[species][3]) });
        foreach (string limb in Limbs[species])
            limbs.Add(Part(root.transform, limb, limb).AddComponent<Limb>());
        // The back arm and leg (the hands are already front and back): the game's bodies have 15 limbs.
        foreach (int i in new[] { 2, 3, 6, 7, 8 })
            limbs.Add(Part(root.transform, Limbs[species][i], Limbs[species][i]).AddComponent<Limb>());
        // Each limb is a solid box on the Limb layer.
        foreach (Limb limb in limbs)
        {
            limb.gameObject.AddComponent<BoxCollider2D>();
            limb.gameObject.layer = LayerMask.NameToLayer("Limb");
        }
        Part(root.transform, "Tail", Tails[species]).AddComponent<TailScript>();
        return limbs.ToArray();
    }
}
