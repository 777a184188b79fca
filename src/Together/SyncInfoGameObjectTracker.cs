using LiteEntitySystem.Internal;
using UnityEngine;

namespace Together;

// this whole system is hilariously complicated and inefficient because
// i didn't know much about how unity works when i wrote it
// ....and somehow it turned out pretty damn good?!?!?
// (and by "good" I mean "it works")

public class SyncInfoGameObjectTracker : MonoBehaviour {
	public bool isNearby;
	public bool isFar { get => !isInSimulationRange; }
	public float playerDistanceSqr = 64f;
	public bool isVisible = true;
	public bool isInSimulationRange = true;
	public knetid syncId;
	public SyncInfo syncInfo;

	/// <summary>
	/// Tri-state cache for IsCrystal: -1 not checked yet, 0 no, 1 yes.
	/// </summary>
	int _crystal = -1;

	static int VisualUpdateSlowerWhenNotVisible = 15; // units update slower when off-screen to save bandwidth

	int visualUpdateTimer = 0;

	Transform _heldParent;
	bool _held;
	bool _wasLoose;

	public override string ToString() {
		// Unity's overloaded == makes a destroyed component compare equal to null, so this still
		// catches a destroyed tracker.
		if (this == null) {
			return "SyncInfo(NULL)";
		} else if (syncInfo == null && syncId != 0) {
			return $"UnregisteredTracker({(IsBuilding() ? "building" : IsItem() ? "item" : "UNKNOWN_TYPE")}, id: {syncId}, res: {SyncInfo.GetItemID(gameObject) ?? "" + gameObject})";
		} else {
			return "" + syncInfo;
		}
	}

	public bool IsItem() {
		return GetComponent<Item>() != null;
	}

	public bool IsContainer() {
		return GetComponent<Container>() != null;
	}

	public bool IsBuilding() {
		return GetComponent<BuildingEntity>() != null;
	}

	private void Start() {
		if (syncInfo != null) {
			gameObject.name = "" + syncInfo;
		}
	}

	float distanceCheckTime = 0f;
	public void UpdateDistanceChecks() {
		distanceCheckTime = 0f;

		var pos = (Vector2)transform.position;
		isInSimulationRange = Net.IsServer ? NetObjectRegistry.ShouldKeepRegistered(gameObject) : SharedMain.WorldInSimRange(pos);

		if (!isInSimulationRange) {
			isNearby = false;
			isVisible = false;
			return;
		}

		if (Net.IsServer) {
			var (_, x) = ScavPlayer.GetDistanceToNearestLivingPlayer(pos);
			playerDistanceSqr = x;
		} else {
			playerDistanceSqr = KM.DistanceSqr(Camera.main.transform.position, pos);
		}
		// Thresholds are squared to match playerDistanceSqr: 12 units gives 144 and 64 units gives
		// 4096.
		isNearby = playerDistanceSqr < 12f * 12f;
		isVisible = playerDistanceSqr < 64f * 64f;
	}

	internal bool IsCrystal() {
		// the answer never changes for the life of the object, so cache the verdict instead of scanning components every tick.
		if (_crystal < 0) _crystal = GetComponent<CrystalEnemy>() != null ? 1 : 0;
		return _crystal == 1;
	}

	// true while the object is parented somewhere under a Body; cached per parent transform.
	bool HeldByBody() {
		var p = transform.parent;
		if (p == _heldParent) return _held;
		_heldParent = p;
		_held = p != null && p.GetComponentInParent<Body>() != null;
		return _held;
	}

	/// <summary>Refreshes the carry state and snapshots whether the object is currently unparented.</summary>
	internal void NoteCarry() {
		HeldByBody(); // refresh _held for the carry gate
		_wasLoose = transform.parent == null;
	}

	private bool LooseAwake() {
		// any awake, simulated, dynamic rigidbody that isn't parented counts as activity.
		if (transform.parent != null) return false;
		Rigidbody2D rb;
		bool found;
		// The cached rigidbody is used only when syncInfo points back at this same object.
		if (syncInfo != null && syncInfo.go == gameObject) {
			found = syncInfo.TryCachedRigidbody(out rb);
		} else {
			found = TryGetComponent<Rigidbody2D>(out rb);
		}
		if (!found || rb == null) return false;
		if (!rb.simulated || rb.IsSleeping()) return false;
		return rb.bodyType == RigidbodyType2D.Dynamic;
	}

	private void FixedUpdate() {
		using var charged = FindTheBugInator.Time(FindTheBugInator.FixedStep);
		TickSync();
	}

	/// <summary>
	/// Client: applies received state, throttled while not visible (crystals every tick).
	/// Host: writes the object into the packet every tick while it is a crystal, carried by a body,
	/// freshly unparented, awake and loose, or due for a chunk stamp; otherwise every few ticks.
	/// </summary>
	internal void TickSync() {
		if (syncInfo == null) return;
		if (!Net.IsServer) {
			if (IsCrystal()) {
				visualUpdateTimer = 0;
				syncInfo.ClientFixedUpdate();
				DraraVan.EvidenceCrystal.Client(syncInfo);
				return;
			}
			visualUpdateTimer++;
			// When off-screen, state is applied on every 15th tick; when visible, the timer resets
			// every tick, so it is applied every tick.
			if (!isVisible && visualUpdateTimer < VisualUpdateSlowerWhenNotVisible) return;
			visualUpdateTimer = 0;
			syncInfo.ClientFixedUpdate();
			return;
		}

		if (IsCrystal()) {
			visualUpdateTimer = 0;
			syncInfo.WriteObjectIntoPacket();
			DraraVan.EvidenceCrystal.Host(syncInfo);
			return;
		}

		if (HeldByBody()) {
			// Marking the object as not loose while held makes the tick it gets unparented count
			// as a fresh drop.
			_wasLoose = false;
			visualUpdateTimer = 0;
			syncInfo.WriteObjectIntoPacket();
			return;
		}

		// Parent is null now but wasn't on the previous tick: the object was just dropped (see NoteCarry).
		var looseNow = transform.parent == null;
		var fresh = looseNow && !_wasLoose;
		// Updating this before LooseAwake means a drop forces only one immediate write.
		_wasLoose = looseNow;
		if (fresh || LooseAwake()) {
			visualUpdateTimer = 0;
			syncInfo.WriteObjectIntoPacket();
			return;
		}

		// Loose and at rest: throttled, unless a chunk stamp is due for it.
		if (ChunkStamp.Due(transform.position, out var skip)) {
			visualUpdateTimer = 0;
			syncInfo.WriteObjectIntoPacket();
			return;
		}
		// A skipped tick neither writes nor advances the throttle counter.
		if (skip) return;

		visualUpdateTimer++;
		// At rest, the object is written once every 15 counted ticks.
		if (visualUpdateTimer < VisualUpdateSlowerWhenNotVisible) return;
		visualUpdateTimer = 0;
		syncInfo.WriteObjectIntoPacket();
	}

	private void OnDestroy() {
		// this is assuming that objects always get destroyed client-side, but are merely de-spawned server-side
		NetObjectRegistry.SyncRegistry.Remove(gameObject);
		if (syncInfo != null && Net.IsServer) {
			// If the far mesh is kept, both links are cut so syncInfo outlives this object without
			// pointing at it. Otherwise it is destroyed with the object.
			if (NetObjectRegistry.KeepFarMesh(syncInfo, gameObject)) {
				syncInfo.tracker = null;
				syncInfo.go = null;
				syncInfo = null;
				return;
			}
			syncInfo.Destroy();
			syncInfo = null;
		}
	}

	private void LateUpdate() {
		if (Net.IsServer || syncInfo == null || !IsCrystal()) return;
		// Reapply synced pose after all Update() calls.
		syncInfo.ClientCrystalPose();
	}

	private void Update() {
		if (syncInfo == null) {
			return;
		}

		// Unscaled time keeps distance checks running even when Time.timeScale is zero.
		distanceCheckTime += Time.unscaledDeltaTime;
		if (distanceCheckTime > 0.1f) {
			UpdateDistanceChecks();
		}
	}

	public void AnimalHit() {
	}
}
