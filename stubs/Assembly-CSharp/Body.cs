// Stand-in for the game's own classes (Assembly-CSharp): the character's body.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Skills
{
    public int INT = 10, STR = 10, RES = 10;
    public float INTFrom10 => INT - 10;
}

public class Body : MonoBehaviour
{
    public Skills skills = new Skills();
    /// <summary>The hand and belt slots; each holds one item or nothing.</summary>
    public Item[] slots = new Item[2];
    public List<Item> wearables = new List<Item>();

    public Item GetItem(int slot) => slot >= 0 && slot < slots.Length ? slots[slot] : null;
    public IEnumerable<Item> GetAllWearables() => wearables.Where(w => w != null);

    /// <summary>The character's species: 0 Experiment, 1 Milky, 2 Dune.</summary>
    public int charType;
    /// <summary>True while the body faces right.</summary>
    public bool isRight = true;
    /// <summary>The body's limbs; limb 0 is the head, which carries the face.</summary>
    public Limb[] limbs;

    static Body()
    {
        // The species prefabs the game ships (Resources "Special/Characters/...").
        string[] prefabs = { "Experiment", "Milky", "Dune" };
        for (int i = 0; i < prefabs.Length; i++)
        {
            var prefab = new GameObject(prefabs[i]);
            prefab.SetActive(false);
            CharacterParts.Build(prefab, i);
            Resources.Register("Special/Characters/" + prefabs[i], prefab);
        }
    }

    void Awake()
    {
        if (limbs == null || limbs.Length == 0) limbs = CharacterParts.Build(gameObject, charType);
    }

    /// <summary>Turns the body round.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void SwitchDir()
    {
        isRight = !isRight;
        Vector3 s = transform.localScale;
        transform.localScale = new Vector3(isRight ? Mathf.Abs(s.x) : -Mathf.Abs(s.x), s.y, s.z);
    }
}
