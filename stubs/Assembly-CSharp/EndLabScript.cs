// Stand-in for the game's own classes (Assembly-CSharp): the end lab of the last layer (the scientist, the surgery
// room and its door, the escape) and the doors and devices in it.
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class EndLabScript : MonoBehaviour
{
    public static EndLabScript instance;

    public Coroutine scientistCoroutine;
    public Coroutine escapeCoroutine;
    public TextMeshProUGUI thoughtUi;
    public Animator scientistAnim;
    public Talker scientistTalker;
    public Talker announcer;
    public Item injector;
    public GuardSpawner endGuardSpawner;
    public SurgicalDeviceBehavior surgicalDevice;
    public CosmeticDoor surgeryDoor;
    public HingeJoint2D doorJoint;
    public GameObject removedHeart;
    public AudioClip end1, end2;
    public bool doingEscape;
    public bool doTimer;
    public bool canStartSurgery;

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>The scientist is shot: her sequence stops and the escape begins.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BeginEscapeSequence()
    {
        doingEscape = true;
        if (scientistAnim != null) scientistAnim.Play("ScientistShot");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update() { }
}

/// <summary>A door that opens for bodies; forceDisable keeps it shut.</summary>
public class CosmeticDoor : MonoBehaviour
{
    public bool forceDisable;
    bool open;
}

/// <summary>The surgery table's device: using it starts the cargo surgery.</summary>
public class SurgicalDeviceBehavior : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnUse()
    {
        Body body = PlayerCamera.main != null ? PlayerCamera.main.body : null;
        if (body == null || !body.hasCargo || body.limbs == null || body.limbs.Length <= 2 || MinigameBase.main == null) return;
        MinigameBase.main.StartMinigame(new CargoMinigame(body.limbs[2]));
    }
}

/// <summary>The guard gate of the end lab; openProgress over 1 is open.</summary>
public class GuardSpawner : MonoBehaviour
{
    public float openProgress;
    public float minTimeBetweenSpawn = 5f, minDistanceToSpawn = 5f, maxDistanceToSpawn = 40f;
    public int guardsToSpawn = 3;
    public GameObject CreateGuard() { guardsToSpawn--; openProgress = 0f; return Utils.Create("guard", transform.position, 0f); }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Start() { }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Update() { }
}
