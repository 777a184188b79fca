// Stand-in for the game's own classes (Assembly-CSharp): the character's body.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Skills
{
    public int INT = 10, STR = 10, RES = 10;
    public float INTFrom10 => INT - 10;
    public float STRFrom10 => STR - 10;
    public float RESFrom10 => RES - 10;
    public float expSTR, expRES, expINT;
    public int maxSTR = 100, maxRES = 100, maxINT = 100;
    public float STRGainMult = 1f, RESGainMult = 1f, INTGainMult = 1f;

    public static int[] BaseSkills(int chr) => chr == 1 ? new[] { 9, 11, 10 } : chr == 2 ? new[] { 11, 10, 9 } : new[] { 10, 10, 10 };
    public static float[] BaseMultipliers(int chr) => chr == 1 ? new[] { 0.9f, 1.1f, 1f } : chr == 2 ? new[] { 1.1f, 1f, 0.9f } : new[] { 1f, 1f, 1f };

    public void Setup(int chr)
    {
        int[] b = BaseSkills(chr);
        STR = b[0]; RES = b[1]; INT = b[2];
        expSTR = expRES = expINT = 0f;
        float[] m = BaseMultipliers(chr);
        STRGainMult = m[0]; RESGainMult = m[1]; INTGainMult = m[2];
        UpdateExpBoundaries();
    }

    /// <summary>Raises the level while the experience reaches the next boundary.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CheckForLevelUp(ref int level, ref float xp, ref int xpToLevel)
    {
        if (xp < xpToLevel) return false;
        xp -= xpToLevel;
        level++;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateExpBoundaries()
    {
        maxSTR = 100 * STR; maxRES = 100 * RES; maxINT = 100 * INT;
    }

    /// <summary>Adds experience to a stat (0 strength, 1 resilience, 2 intelligence).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddExp(int stat, float xp)
    {
        if (stat == 0) { expSTR += xp * STRGainMult; CheckForLevelUp(ref STR, ref expSTR, ref maxSTR); }
        else if (stat == 1) { expRES += xp * RESGainMult; CheckForLevelUp(ref RES, ref expRES, ref maxRES); }
        else { expINT += xp * INTGainMult; CheckForLevelUp(ref INT, ref expINT, ref maxINT); }
    }
}

public class Body : MonoBehaviour
{
    public Skills skills = new Skills();
    /// <summary>The hand and belt slots; each holds one item or nothing.</summary>
    public Slot[] slots = new Slot[0];
    public List<Item> wearables = new List<Item>();

    public Item GetItem(int slot) => slot >= 0 && slot < slots.Length && slots[slot] != null ? slots[slot].item : null;
    public IEnumerable<Item> GetAllWearables() => wearables.Where(w => w != null);

    public Talker talker;
    public bool alive = true;
    public float shock, hearingLoss, consciousness = 100f, energy = 100f, strokeAmount, brainHealth = 100f;
    public bool sleeping;
    public bool ragdolled;
    public bool mindwiped;

    public void Ragdoll() { ragdolled = true; standing = false; }
    public bool IsMindwiped() => mindwiped;
    public bool HasWearable(string id) => wearables.Any(w => w != null && w.id == id);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Jump()
    {
        if (PlayerCamera.main != null && PlayerCamera.main.body == this) PlayerCamera.main.wantsJumpInput = false;
    }

    public Rigidbody2D rb;
    /// <summary>Where the player wants to walk (-1..1 on each axis).</summary>
    public Vector2 moveDir;
    public bool conscious = true;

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

    // ---- standing, sleep, mood, the cargo and the endings ----
    public enum SleepQuality { None, Low, Medium, High }
    public SleepQuality curSleep;
    /// <summary>How fast a sleep cycle runs; each cycle gives back energy.</summary>
    public float sleepCycleSpeed = 1f;
    public float sleepCycle;
    public bool standing = true;
    public bool grounded = true;
    public Vector2 lastTimeStepVelocity;
    public float maxSpeed = 10f;
    public float jumpSpeed = 20f;
    public BodyAffect bodyAffect = new BodyAffect();
    public bool forceWalk, forceNoMovement;
    public bool hasCargo;
    public GameObject cargo;
    public float internalBleeding, radiationSickness, bloodPressure = 100f;
    public float eyePanicTime, eyeScareTime, eyeCloseTime;
    public float traumaAmount, happiness;
    public Climbable currentClimbable;
    public Animator bodyAnimator, armsAnimator;
    public float bodyAnimationSpeedAdd;
    public int screams;

    public float averagePain
    {
        get
        {
            if (limbs == null || limbs.Length == 0) return 0f;
            float sum = 0f;
            foreach (Limb l in limbs) if (l != null) sum += l.pain;
            return sum / limbs.Length;
        }
    }

    /// <summary>A swing of the held item or the fist: hits each building in reach once per swing.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Attack()
    {
        foreach (BuildingEntity b in FindObjectsOfType<BuildingEntity>())
        {
            if (b.cantHit || Vector2.Distance(b.transform.position, transform.position) > 3f) continue;
            b.health -= 10f + skills.STRFrom10;
            b.cantHit = true;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoUnarmedAttack() { Attack(); }

    /// <summary>Health over time: sleep restores energy, wounds bleed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandleBody()
    {
        if (!alive) return;
        float dt = Time.deltaTime;
        if (sleeping)
        {
            sleepCycle += dt * sleepCycleSpeed;
            energy = Mathf.Min(100f, energy + dt * sleepCycleSpeed);
        }
        if (limbs != null)
            foreach (Limb l in limbs)
                if (l != null && l.bleedAmount > 0f) bloodPressure = Mathf.Max(0f, bloodPressure - l.bleedAmount * 0.01f * dt);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandleGroundedState()
    {
        curSleep = grounded ? SleepQuality.Medium : SleepQuality.Low;
    }

    /// <summary>The body's physics step: its health, its footing, and a fallen conscious body gets up when still.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void FixedUpdate()
    {
        HandleBody();
        HandleGroundedState();
        if (!standing && conscious && grounded && shock < 10f && (rb == null || rb.velocity.magnitude < maxSpeed * 0.1f)) Stand(false);
    }

    public void Stand(bool force) { standing = true; ragdolled = false; }

    /// <summary>The heart trace's height at a time, for the defibrillator's screen.</summary>
    public float GetECGHeight(float time) => alive ? Mathf.Sin(time * Mathf.PI * 2f) * bloodPressure * 0.01f : 0f;

    /// <summary>Finds an item by id in the hands, worn, or inside what the body carries.</summary>
    public bool FindByIdThorough(string itemId, out Item item)
    {
        item = GetComponentsInChildren<Item>(true).FirstOrDefault(i => i.id == itemId) ?? wearables.FirstOrDefault(w => w != null && w.id == itemId);
        return item != null;
    }

    public void Scream() { screams++; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveCargo()
    {
        hasCargo = false;
        if (cargo != null) cargo.SetActive(false);
    }

    public System.Collections.IEnumerator Cry() { yield return new WaitForSeconds(3f); }

    public Limb LimbByName(string limbName) =>
        limbs?.FirstOrDefault(l => l != null && (l.name == limbName || l.name.EndsWith(limbName, System.StringComparison.OrdinalIgnoreCase)));

    public FacialExpression GetFace() => GetComponentInChildren<FacialExpression>(true);

    public bool HoldingItem(int slot) => GetItem(slot) != null;
    public bool HoldingItem(Item item) => item != null && slots.Any(s => s != null && s.item == item);

    /// <summary>The first hand that can pick up and holds nothing, or null.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int? FirstEmptySlot()
    {
        for (int i = 0; i < slots.Length; i++)
            if (slots[i] != null && slots[i].canPickUp && slots[i].item == null) return i;
        return null;
    }

    /// <summary>Puts an item into a hand.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PickUpItem(Item item, int slot)
    {
        if (item == null || slot < 0 || slot >= slots.Length || slots[slot] == null) return;
        slots[slot].item = item;
        item.transform.SetParent(slots[slot].transform);
    }

    /// <summary>How much the body's painkillers dull its pain this frame (0 without them).</summary>
    public float painRelief;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        // Through a local, so the lookup is a callvirt as in the game's build (on "this" the compiler emits call).
        Body self = this;
        Painkillers painkillers = self.GetComponent<Painkillers>();
        painRelief = painkillers != null ? painkillers.strength : 0f;
        HandlePeriodicChecks();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void HandlePeriodicChecks()
    {
        Body self = this;
        MindwipeScript wipe = self.GetComponent<MindwipeScript>();
        if (wipe != null) mindwiped = wipe.active;
    }
}

/// <summary>What the body's surroundings do to it (water, wind).</summary>
public class BodyAffect
{
    public bool wasWater;
}

/// <summary>A ladder or rope a body can hold on to.</summary>
public class Climbable : MonoBehaviour
{
}

/// <summary>A hand or belt slot of a body.</summary>
public class Slot : MonoBehaviour
{
    public bool canPickUp = true;
    public Limb limb;
    /// <summary>The item the slot holds, or null.</summary>
    public Item item;
}

/// <summary>One limb of a body.</summary>
public class Limb : MonoBehaviour
{
    [System.Serializable]
    public struct ProstheticInfo
    {
        public bool hasProsthetic;
        public string itemId;
        public float forceChange, armorChange;
        public string destroyItem, appearancePath;
        public int maxHoles;
        public float r, g, b;
    }

    public Body body;
    public Rigidbody2D rb;
    public Material mat;
    public float pain;
    public bool broken;
    public ProstheticInfo prostheticInfo;
    public float bleedAmount;
    public float muscleHealth = 100f, skinHealth = 100f;
    public float forceMult = 1f;
    public bool dismembered, dislocated;
    /// <summary>Counts down while a broken bone heals.</summary>
    public float boneHealTimer;

    /// <summary>A hit from a fall or a blow: pain and wounds grow with the force; a hard one breaks the bone.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ImpactDamage(float force, Vector2 direction)
    {
        pain += force * 0.5f;
        muscleHealth = Mathf.Max(0f, muscleHealth - force * 0.2f);
        if (force > 60f && !broken) { broken = true; boneHealTimer = 100f; }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake() { body = GetComponentInParent<Body>(); }

    public bool HasProsthetic() => prostheticInfo.hasProsthetic;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AttachProsthetic(ProstheticInfo info, bool silent) { prostheticInfo = info; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MendBone() { broken = false; }
}

/// <summary>The panting and barking of a body.</summary>
public class PantSound : MonoBehaviour
{
    public Body body;
    public int barks;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Bark() { barks++; }
}

/// <summary>Painkillers taken by a body: they dull its pain while they last.</summary>
public class Painkillers : MonoBehaviour
{
    public float strength = 0.5f;
}
