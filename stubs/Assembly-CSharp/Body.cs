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
    /// <summary>The hand and belt slots; each holds one item (a child of the slot) or nothing.</summary>
    public InventorySlot[] slots = new InventorySlot[0];
    public List<Item> wearables = new List<Item>();

    public Item GetItem(int slot) => slot >= 0 && slot < slots.Length && slots[slot] != null ? slots[slot].GetItem() : null;
    public IEnumerable<Item> GetAllWearables() => wearables.Where(w => w != null);

    public Talker talker;
    public bool alive = true;
    public float shock, hearingLoss, consciousness = 100f, energy = 100f, strokeAmount, brainHealth = 100f;
    public bool sleeping;
    public bool mindwiped;

    public void Ragdoll() { standing = false; }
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

    /// <summary>Turns the body round.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void SwitchDir()
    {
        isRight = !isRight;
        Vector3 s = transform.localScale;
        transform.localScale = new Vector3(isRight ? Mathf.Abs(s.x) : -Mathf.Abs(s.x), s.y, s.z);
    }

    // ---- standing, sleep, mood, the cargo and the endings ----
    public enum SleepQuality { None, Low, Medium, High, Good }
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
    public float climbableProgress, climbVelocity;
    public Vector2 targetLookPos;
    public bool crouching;
    public Animator bodyAnimator, armsAnimator;
    public float bodyAnimationSpeedAdd;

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

    readonly List<BuildingEntity> swingHits = new List<BuildingEntity>();
    float swingEnd;

    /// <summary>A swing of the held item or the fist (a tenth of a second): hits each building in reach once per swing, which checks its damage, and the block the body looks at.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Attack()
    {
        if (Time.time >= swingEnd)
        {
            // A new swing: what the last one hit can be hit again.
            foreach (BuildingEntity b in swingHits) if (b != null) b.cantHit = false;
            swingHits.Clear();
            swingEnd = Time.time + 0.1f;
        }
        foreach (BuildingEntity b in FindObjectsOfType<BuildingEntity>())
        {
            if (b.cantHit || Vector2.Distance(b.transform.position, transform.position) > 3f) continue;
            b.health -= 10f + skills.STRFrom10;
            b.cantHit = true;
            swingHits.Add(b);
            b.CheckDamage();
        }
        WorldGeneration world = WorldGeneration.world;
        if (world != null) world.DamageBlock(world.WorldToBlockPos(targetLookPos), 10f + skills.STRFrom10);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoUnarmedAttack() { Attack(); }

    /// <summary>Health over time: sleep restores energy, wounds bleed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandleBody()
    {
        if (!alive) return;
        float dt = Time.deltaTime;
        // Shock is the time left on the ground: it wears off, and below 10 a fallen body gets up.
        shock = Mathf.Max(0f, shock - dt * 10f);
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
        // The ground check: a body on its feet does not move down; one that does is in the air.
        grounded = rb == null || rb.velocity.y > -1f;
        curSleep = grounded ? SleepQuality.Medium : SleepQuality.Low;
    }

    /// <summary>The body's physics step: its health, its footing, and a fallen conscious body gets up when still.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void FixedUpdate()
    {
        HandleBody();
        HandleGroundedState();
        if (standing && alive && moveDir != Vector2.zero) transform.position += (Vector3)(moveDir * maxSpeed * Time.fixedDeltaTime);
        if (!standing && conscious && grounded && shock < 10f && (rb == null || rb.velocity.magnitude < maxSpeed * 0.1f)) Stand(false);
    }

    public void Stand(bool skipAnimation) { standing = true; }

    /// <summary>The heart trace's height at a time, for the defibrillator's screen.</summary>
    public float GetECGHeight(float time) => alive ? Mathf.Sin(time * Mathf.PI * 2f) * bloodPressure * 0.01f : 0f;

    /// <summary>Finds an item by id in the hands, worn, or inside what the body carries.</summary>
    public bool FindByIdThorough(string itemId, out Item item)
    {
        item = GetComponentsInChildren<Item>(true).FirstOrDefault(i => i.id == itemId) ?? wearables.FirstOrDefault(w => w != null && w.id == itemId);
        return item != null;
    }

    public void Scream() { }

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
    /// <summary>Uses the item in the hand (the left mouse button): each use wears a usable item by a tenth.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void UseItemInHand()
    {
        Item item = GetItem(handSlot);
        if (item != null && item.Stats != null && item.Stats.usable) item.condition = Mathf.Max(0f, item.condition - 0.1f);
    }

    /// <summary>The slot of the hand in use.</summary>
    public int handSlot;

    /// <summary>The limbs of the species and two hands, each a child slot, when the body has none yet.</summary>
    void Awake()
    {
        if (rb == null) rb = GetComponent<Rigidbody2D>() ?? gameObject.AddComponent<Rigidbody2D>();
        if (limbs == null || limbs.Length == 0) limbs = CharacterParts.Build(gameObject, charType);
        // Bodies pass through each other: no limb of this body collides with another body's.
        foreach (Body other in FindObjectsOfType<Body>())
            if (other != this)
                foreach (Collider2D mine in GetComponentsInChildren<Collider2D>(true))
                    foreach (Collider2D theirs in other.GetComponentsInChildren<Collider2D>(true)) Physics2D.IgnoreCollision(mine, theirs);
        if (talker == null) { talker = gameObject.AddComponent<Talker>(); talker.body = this; }
        // The cargo the blue heart embeds: a hidden child until then.
        if (cargo == null) { cargo = new GameObject("Cargo"); cargo.transform.SetParent(transform, false); cargo.SetActive(false); }
        if (slots.Length > 0) return;
        slots = new InventorySlot[2];
        for (int i = 0; i < 2; i++)
        {
            var go = new GameObject(i == 0 ? "HandR" : "HandL");
            go.transform.SetParent(transform);
            InventorySlot s = go.AddComponent<InventorySlot>();
            s.body = this; s.slot = i; s.isHand = true;
            slots[i] = s;
        }
    }


    public bool DoPickupCheck(Item item, bool silent) => item != null && alive && conscious;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PickUpItem(Item item, int slot, bool force = false)
    {
        if (item == null || slot < 0 || slot >= slots.Length || HoldingItem(slot)) return;
        if (item.container != null) item.container.UnloadItem(item);
        if (wearables.Remove(item)) item.limb = null;
        foreach (InventorySlot s in slots) if (s != null && s.GetItem() == item) item.transform.SetParent(null);
        item.gameObject.SetActive(true);
        item.transform.SetParent(slots[slot].transform);
        item.transform.localPosition = Vector3.zero;
        if (item.rb != null) item.rb.simulated = false;
    }

    /// <summary>Takes the item in the first free hand, else into the first worn bag with room.</summary>
    public void AutoPickUpItem(Item item)
    {
        for (int i = 0; i < slots.Length; i++)
            if (!HoldingItem(i)) { PickUpItem(item, i, true); return; }
        foreach (Item w in GetAllWearables())
            if (w.TryGetComponent(out Container bag)) { bag.LoadItem(item); return; }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DropItem(int slot) => DropItem(GetItem(slot));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DropItem(Item item)
    {
        if (item == null || !HoldingItem(item)) return;
        item.transform.SetParent(null);
        item.transform.position = transform.position;
        if (item.rb != null) item.rb.simulated = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ThrowItem(float force)
    {
        Item item = GetItem(handSlot);
        if (item == null) return;
        DropItem(item);
        if (item.rb != null) item.rb.velocity = new Vector2(isRight ? force : -force, force * 0.5f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SwitchHands()
    {
        if (slots.Length < 2) return;
        Item a = GetItem(0), b = GetItem(1);
        if (a != null) a.transform.SetParent(slots[1].transform);
        if (b != null) b.transform.SetParent(slots[0].transform);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void WearWearable(Item item)
    {
        if (item == null || item.Stats == null || !item.Stats.wearable) return;
        if (item.container != null) item.container.UnloadItem(item);
        Item old = GetWearableBySlotID(item.Stats.wearSlotId);
        if (old != null && old != item) DropWearable(old);
        foreach (InventorySlot s in slots) if (s != null && s.GetItem() == item) item.transform.SetParent(null);
        if (!wearables.Contains(item)) wearables.Add(item);
        item.limb = LimbByName(item.Stats.desiredWearLimb);
        item.transform.SetParent(item.limb != null ? item.limb.transform : transform);
        item.transform.localPosition = Vector3.zero;
        if (item.rb != null) item.rb.simulated = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DropWearable(Item item)
    {
        if (item == null || !wearables.Remove(item)) return;
        item.limb = null;
        item.transform.SetParent(null);
        item.transform.position = transform.position;
        if (item.rb != null) item.rb.simulated = true;
    }

    public Item GetWearable(string id) => wearables.FirstOrDefault(w => w != null && w.id == id);
    public Item GetWearableBySlotID(int slotId) => wearables.FirstOrDefault(w => w != null && w.Stats != null && w.Stats.wearSlotId == slotId);

    /// <summary>The held and worn items and, under them, everything in their bags.</summary>
    public List<Item> GetAllItemsThorough()
    {
        var all = new List<Item>();
        foreach (Item i in GetSurfaceInventoryItems().Concat(GetAllWearables())) AddWithContents(i, all);
        return all;
    }

    static void AddWithContents(Item item, List<Item> into)
    {
        if (item == null || into.Contains(item)) return;
        into.Add(item);
        if (item.TryGetComponent(out Container bag)) foreach (Item i in bag.items) AddWithContents(i, into);
    }

    /// <summary>The items in the hand and belt slots.</summary>
    public List<Item> GetSurfaceInventoryItems() => slots.Where(s => s != null).Select(s => s.GetItem()).Where(i => i != null).ToList();

    // Vitals the mod's HUD reads (blood in the game's units: 100 is a full body).
    public float bloodVolume = 100f, bloodScale = 1f, totalBleedSpeed, bloodOxygen = 100f;
    public float heartRate = 80f, respiratoryRate = 16f, temperature = 37f, hunger = 100f, thirst = 100f, stamina = 100f;
    public float painShock, totalHappiness, septicShock, sicknessAmount, venomCurrent;
    public float fibrillationProgress, hemothorax, horrifiedLevel, focusedLevel, lastStandTime, wetness, dirtyness, clawHealth = 100f;
    public float totalEncumberance, maxEncumberance = 40f, overEncumberance;
    public bool breathing = true, inCardiacArrest, hasPulmonaryEmbolism, onHardStimulants;
    public int overdoseIndex;
    /// <summary>Blood units as litres: a full body (100) holds 5 L.</summary>
    public float bloodToLiters(float amount) => amount * 0.05f;
    /// <summary>Blood units as litres for this body's size.</summary>
    public float bloodToLitersBody(float amount) => amount * 0.05f;
    /// <summary>How much the body's painkillers dull its pain this frame (0 without them).</summary>
    public float painRelief;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        // Through a local, so the lookup is a callvirt as in the game's build (on "this" the compiler emits call).
        Body self = this;
        Painkillers painkillers = self.GetComponent<Painkillers>();
        painRelief = painkillers != null ? painkillers.strength : 0f;
        // The mood the game shows is the body's happiness.
        totalHappiness = happiness;
        HandlePeriodicChecks();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void HandlePeriodicChecks()
    {
        Body self = this;
        MindwipeScript wipe = self.GetComponent<MindwipeScript>();
        if (wipe != null) mindwiped = wipe.active;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EmbedCargo() { hasCargo = true; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCollisionEnter2D(Collision2D collision) { }
    public float adrenaline, caffeinated, crouchAmount;
    public float liquidSlipTime;
    public float snowAmount;
    public bool canTakeNap = true, succesfullyRolledLastStand, triedRollingLastStand;
    public SleepQuality forcedSleepQuality;
    public void CreateCloudSmall(Vector2 pos, Vector2 vel) { }
    public void Disfigure() { }
    public void DoGoreSound() { }
    public void RemoveEye() { }
    public void StopClimbing() { currentClimbable = null; }
    public void SetLimbCollisionType(CollisionDetectionMode2D mode) { foreach (Limb l in limbs ?? new Limb[0]) if (l != null && l.rb != null) l.rb.collisionDetectionMode = mode; }
    public Limb GetUpperTorso() => LimbByName("UpTorso");
    public Limb GetLowerTorso() => LimbByName("DownTorso");
    public Limb GetClosestLimb(Vector2 point)
    {
        Limb best = null; float bestD = float.MaxValue;
        foreach (Limb l in limbs ?? new Limb[0]) { if (l == null) continue; float d = ((Vector2)l.transform.position - point).sqrMagnitude; if (d < bestD) { bestD = d; best = l; } }
        return best;
    }
    /// <summary>The wear slots by name, in the order of their ids.</summary>
    public static readonly string[] WearSlotNames = { "head", "face", "torso", "back", "hands", "legs", "feet" };
    public Item GetWearableBySlotID(string slot) => GetWearableBySlotID(System.Array.IndexOf(WearSlotNames, slot));
    public bool bothEyesGone;
    public float lastStandChance = 0.3f;
    /// <summary>A dead body's one roll to get back up.</summary>
    public void TryLastStand()
    {
        if (alive || triedRollingLastStand) return;
        triedRollingLastStand = true;
        if (UnityEngine.Random.value < lastStandChance) { succesfullyRolledLastStand = true; alive = true; }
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
    public struct GrabInfo { public float distanceToPlayer; public float pathDistance; }
    public float totalLength = 1f;
    /// <summary>How far a point is from the climbable and where along it that is.</summary>
    public GrabInfo GetGrabInfo(Vector2 pos)
    {
        Vector2 d = pos - (Vector2)transform.position;
        return new GrabInfo { distanceToPlayer = Mathf.Abs(d.x), pathDistance = totalLength > 0f ? d.y / totalLength : 0f };
    }
}

/// <summary>A hand or belt slot of a body: the held item is the slot's child.</summary>
public class InventorySlot : MonoBehaviour
{
    public bool canPickUp = true;
    public Limb limb;
    public Body body;
    public int slot;
    public bool isHand;
    public bool dropWhenUnconscious;
    public int spriteSortOrder;

    public Item GetItem() => transform.childCount > 0 ? transform.GetChild(0).GetComponent<Item>() : null;

    /// <summary>The item the slot holds, or null; setting it seats the item or lets the held one go.</summary>
    public Item item
    {
        get => GetItem();
        set
        {
            Item held = GetItem();
            if (held == value) return;
            if (held != null) held.transform.SetParent(null);
            if (value != null) value.transform.SetParent(transform);
        }
    }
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

    /// <summary>A hit from a fall or a blow: pain and wounds grow with the force; a hard one breaks the bone through the skin, which bleeds.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ImpactDamage(float force, Vector2 direction)
    {
        pain += force * 0.5f;
        muscleHealth = Mathf.Max(0f, muscleHealth - force * 0.2f);
        if (force > 60f && !broken) { broken = true; boneHealTimer = 100f; bleedAmount += 2f; }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake() { body = GetComponentInParent<Body>(); if (rb == null) rb = GetComponent<Rigidbody2D>() ?? gameObject.AddComponent<Rigidbody2D>(); }

    public bool HasProsthetic() => prostheticInfo.hasProsthetic;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AttachProsthetic(ProstheticInfo info, bool silent) { prostheticInfo = info; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MendBone() { broken = false; }

    public float dislocationTimer, infectionAmount;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCollisionEnter2D(Collision2D col) { }
    public bool isHead, isVital, hasShrapnel;
    public int shrapnel;
    public Limb[] connectedLimbs = new Limb[0];
    public HingeJoint2D joint;
    public float armorReduction = 1f;
    public float GetArmorReduction() => armorReduction;
    public void BreakBone() { broken = true; }
    public void Dislocate() { dislocated = true; }
    public void Dismember() { dismembered = true; }
    public void DamageWearables(float amount) { }
    public void CreateTemporarySprite(Sprite sprite, float angle, Transform parent, bool front, float time, System.Func<Limb, bool> keepWhile) { }
}

/// <summary>The panting and barking of a body.</summary>
public class PantSound : MonoBehaviour
{
    public Body body;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Bark() { }
}


/// <summary>The skills a body gains experience in.</summary>
public enum SkillNames { Strength, Resilience, Intelligence, Scavenger }
/// <summary>Painkillers taken by a body: they dull its pain while they last.</summary>
public class Painkillers : MonoBehaviour
{
    public float strength = 0.5f;
    /// <summary>How much opiate the body feels: above 0 while dosed, below 0 in withdrawal.</summary>
    public float actualOpiateReception;
}
