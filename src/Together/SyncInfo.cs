/*
 * Mirrors one Unity GameObject, either an item or a building, between the host and clients as a
 * LiteEntitySystem entity. On the server, WriteObjectIntoPacket reads the object's components into
 * SyncVars. Those components come from a cache kept by EnsureParts. InactiveChanged compares the
 * live object against the SyncVars with the same quantization the writer uses. On clients, Update
 * binds or builds the GameObject, asks CheckIgnore whether host values may land, and
 * ApplyPacketToObject pushes them into the Item or BuildingEntity, while ClientFixedUpdate drives
 * the pose glide. Predicted local use moves lastUpdateTick ahead of the server tick so host values
 * are held off for about one round trip, and the object-to-entity link lives in SyncRegistry and
 * NetIdToSyncInfoDict.
 */
using CasualtiesTogetherUtils;
using HarmonyLib;
using DraraVan;
using LiteEntitySystem;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Unity.VisualScripting;
using UnityEngine;
using UnityEngine.Tilemaps;
using static Together.ItemSync;
using static Together.NetObjectRegistry;
using static UnityEngine.UI.Image;

namespace Together
{
    /// <summary>
    /// The attribute lets the entity system run Update on clients, which is where every packet is
    /// applied; on the server, Update returns right after base.Update.
    /// </summary>
    [EntityFlags(EntityFlags.UpdateOnClient)]
    public class SyncInfo : PredictableEntityLogic
    {
        /// <summary>
        /// Realtime seconds (Time.realtimeSinceStartupAsDouble) of the last _position change,
        /// stamped by NotePositionSync.
        /// </summary>
        public double lastPositionUpdateTime = 0;
        /// <summary>
        /// Set by each _position arrival and cleared at the end of every UpdateTransform, so it is
        /// true only when a position came in since the previous transform pass; a release seen
        /// together with a fresh position does not start a hold.
        /// </summary>
        bool poseFresh;
        /// <summary>
        /// While true, UpdateTransform skips ApplyTransform; the next _position arrival or any
        /// non-zero container_data1 clears it.
        /// </summary>
        bool poseHold;
        // Did the client ever see the object inside a container (non-zero
        // container_data1)? Tracked every frame so the held-to-dropped
        // transition is known on the first ground (0) packet.
        bool poseSeen;
        /// <summary>
        /// The container_data1 value seen by the previous UpdateTransform; non-zero there followed
        /// by 0 now is the held-to-dropped transition.
        /// </summary>
        byte posePrevData;
        // Interpolation is measured in host ticks (SequenceDiff, the same wrap-safe
        // math prediction uses), not received arrivals.
        bool _poseGlide;
        /// <summary>
        /// Server tick at which the current glide segment began; GlidePose takes the SequenceDiff
        /// from it to the current tick to size the next segment.
        /// </summary>
        ushort _poseTick;
        /// <summary>
        /// Start and end of the current glide segment. GlidePose and ClientCrystalPose both lerp
        /// between these same fields, so the two paths share one glide state per entity.
        /// </summary>
        Vector2 _poseFrom, _poseTo;
        float _poseFromAng, _poseToAng;
        /// <summary>
        /// Segment start time and length in seconds; a length of 0 makes the blend factor 1, which
        /// puts the object straight on _poseTo.
        /// </summary>
        float _poseStart, _poseDur;
        // one Time.time for every glide in the frame: Time.time moves only once
        // per frame, so sampling it per lerp pass split the item chains across two
        // times and drew the later joint a fixed per-item fraction off the parent.
        float _poseSample;
        // high precision position high syncing delay (may cause random teleports if the client's timescale is lagging behind even slightly (3/1000))
        [SyncVarFlags(SyncFlags.Interpolated | SyncFlags.AlwaysRollback)] public SyncVar<Vector2_4byte_512> _position;
        // high precision rotation low syncing delay
        [SyncVarFlags(SyncFlags.Interpolated)] public SyncVar<FloatAngle> _rotation;

        // medium precision velocity low syncing delay
        public SyncVar<Vector2_4byte_200> _velocity;

        // data1 encoding: 0 ground, 1 container, 100 body, 200+ body slot.
        [SyncVarFlags(SyncFlags.AlwaysRollback)] public SyncVar<byte> container_data1;
        /// <summary>
        /// Net id of whatever holds the item, a bag entity or a body; ContainerDirty expects its id
        /// to be 0 for the ground case.
        /// </summary>
        [SyncVarFlags(SyncFlags.AlwaysRollback)] public SyncVar<knetid> container_netId;
        /// <summary>
        /// Version of the holding entity, written as 0 when the id is 0; comparing it too means a
        /// new entity reusing the same id counts as a different container.
        /// </summary>
        [SyncVarFlags(SyncFlags.AlwaysRollback)] public SyncVar<byte> container_ver;
        /// <summary>
        /// Host body type; the client sets its Rigidbody2D to Dynamic when true and Kinematic when
        /// false, but only while the tracker is visible.
        /// </summary>
        public SyncVar<bool> rb_dynamic;
        /// <summary>
        /// True when the host rigidbody carries an ItemLock; the client adds an ItemLock when this
        /// and rb_dynamic are both true.
        /// </summary>
        public SyncVar<bool> itemLock;
        public SyncVar<Vector2> _scale;
        /// <summary>
        /// 32767/200 ≈ 163.835 steps per unit of angular velocity, so ±200 fills the short range;
        /// 100 becomes 16383.5, truncated to 16383, and reads back as about 99.997, while 300
        /// clamps to 32767 and reads back as 200.
        /// </summary>
        const float angvel_to_short = 32767f / 200f;
        /// <summary>
        /// Packed by the angvel setter; PoseDirty repeats the same clamp-and-cast formula, so both
        /// must change together.
        /// </summary>
        public SyncVar<short> angvel_quantized;
        /// <summary>
        /// Item condition or building health; the constructor starts it at 1 and item writes clamp
        /// negatives to 0 first.
        /// </summary>
        [SyncVarFlags(SyncFlags.AlwaysRollback)] public SyncVar<float> condition;
        /// <summary>
        /// BoughtItem seconds packed into a byte: 0–300 scaled by 0.85, so 150 s stores 127 and
        /// reads back about 149.4; anything above 300 reads back as 300.
        /// </summary>
        public SyncVar<byte> compressedboughtitemtime;
        /// <summary>
        /// Wet age in seconds (Time.time minus item.wetTime) packed into a byte: 0–125 scaled by
        /// 2.04, so 62.5 s stores 127 and reads back 62.25.
        /// </summary>
        public SyncVar<byte> compressedwetTime;
        /// <summary>
        /// The writer sets this when a FreshItemDrop has more than 5 s left; the client only adds a
        /// FreshItemDrop when it is true and removes none.
        /// </summary>
        public SyncVar<bool> freshitemdrop;
        public SyncVar<bool> favourited; // item stays on repopulate; label and colorSwatch only sync once set
        public SyncVar<byte> colorSwatch; // Item.colorSwatch (0 default, else 1-indexed picker slot)
        /// <summary>
        /// A CurrentBattery value; 0 makes DoBattery unload the item's battery.
        /// </summary>
        public SyncVar<byte> current_battery;
        public SyncVar<byte> specialdata1; // Item state vars, Corpse states, trap states
        public SyncVar<float> specialdata2; // Soundcannon spent endangle, CrystalEnemy time before attack
        /// <summary>
        /// Gun magazine or ammo round count, cast to a byte.
        /// </summary>
        public SyncVar<byte> rounds;
        public SyncVar<Vector2_4byte_512> spider_target;
        public SyncVar<float> spider_biteCooldown;
        public SyncVar<float> spider_stunTime;
        public SyncVar<Vector2_4byte_512> trader_desiredpos;
        public SyncVar<bool> gun_racked;
        public SyncVar<bool> gun_safe;
        public SyncVar<bool> gun_hasMag;
        public SyncVar<bool> gun_roundInChamber;
        public SyncVar<bool> gun_roundInChamber_is_casing;
        public SyncVar<bool> building_backgroundified;
        [SyncVarFlags(SyncFlags.Interpolated)] public SyncVar<Vector2_4byte_512> grabberplant_tipPos;
        /// <summary>
        /// Resource path the client passes to Resources.Load to build the object; a "KMPSR_" prefix
        /// sends it through the building synchronizer's table first.
        /// </summary>
        readonly public SyncString resourceId = new();
        /// <summary>
        /// Synced liquids, at most one entry per liquid id, since SyncLiquidStack adds only ids not
        /// already listed.
        /// </summary>
        readonly SyncList<LiquidStackPart> _liquidStack = new();
        public readonly SyncString itemLabel = new();
        /// <summary>
        /// -1 never equals a real component count, so the first EnsureParts call probes even if
        /// _partGo happens to match.
        /// </summary>
        int _partCount = -1;
        /// <summary>
        /// -2 differs from the -1 that LinkParent stores for a missing parent, so a first call with
        /// no parent still records and clears the link cache.
        /// </summary>
        int _linkCount = -2;
        /// <summary>
        /// Hit buffer reused by Rigidbody2D.Cast in ApplyTransform; at most 8 hits are reported per
        /// cast.
        /// </summary>
        RaycastHit2D[] raycastHitBuffer = new RaycastHit2D[8];

        /// <summary>
        /// Seconds between client attempts to build a missing GameObject in RetryNullObject, so at
        /// most 2.5 attempts per second.
        /// </summary>
        const float NullGoRetryDelay = 0.4f;
        /// <summary>
        /// Time.unscaledTime before which RetryNullObject does nothing.
        /// </summary>
        float nullGoRetryAt;
        /// <summary>
        /// Counts Updates skipped while the tracker is not visible; ApplyPacketToObject resets it,
        /// so an off-screen object applies on every tenth eligible Update.
        /// </summary>
        int updateTimer;
        /// <summary>
        /// Instance id of the GameObject the part cache was filled from; a different object forces
        /// a re-probe.
        /// </summary>
        int _partGo;
        /// <summary>
        /// Whether each TryGetComponent found its part at the last probe; a true flag with a
        /// Unity-null field means the part was destroyed since then.
        /// </summary>
        bool _itemLive, _rbLive, _buildLive, _gunLive, _ammoLive, _waterLive, _customLive, _plushLive, _freshLive, _boughtLive, _lockLive;
        Item _item;
        Rigidbody2D _rb;
        BuildingEntity _build;
        GunScript _gun;
        AmmoScript _ammo;
        WaterContainerItem _water;
        CustomItemBehaviour _custom;
        PlushScript _plush;
        FreshItemDrop _fresh;
        BoughtItem _bought;
        ItemLock _lock;
        /// <summary>
        /// Parent transform last seen by LinkParent, and the Container, InventorySlot and Limb
        /// found on it, reused by ContainerDirty.
        /// </summary>
        Transform _linkParent;
        Container _linkBox;
        InventorySlot _linkSlot;
        Limb _linkLimb;
        /// <summary>
        /// What the client last applied: 1 item, 2 building, 3 grabber plant, and 0 before the
        /// first apply; BuildingPacketUnchanged reads it.
        /// </summary>
        byte _applyKind;
        /// <summary>
        /// Building values as last applied on the client, compared by BuildingPacketUnchanged to
        /// skip a repeated packet.
        /// </summary>
        float _appliedCondition;
        byte _appliedS1;
        float _appliedS2;
        bool _appliedBg;
        float _appliedTraderX;
        float _appliedTraderY;
        /// <summary>
        /// Set true at each ApplyTransform pass and cleared once the transform is written.
        /// </summary>
        public bool shouldApplyPos = false;
        public bool shouldApplyAng = false;
        /// <summary>
        /// True once a GameObject has been bound; after that CreateObject refuses to instantiate
        /// again while the world is generating.
        /// </summary>
        public bool objectWasSpawned = false;
        /// <summary>
        /// CheckIgnore's previous and current IsIgnored results.
        /// </summary>
        public bool prev_was_ignored = false;
        public bool last_was_ignored = false;
        /// <summary>
        /// Ignore horizon: while the server tick is at or before this tick, within MaxIgnoreLead,
        /// IsIgnored holds host values off; ServerTick - 1 means nothing is ignored.
        /// </summary>
        public ushort lastUpdateTick = 0;
        /// <summary>
        /// Set by the first ArmPredictedUse so later uses only add pending acks; cleared at
        /// construction and whenever CheckIgnore lets a packet through.
        /// </summary>
        bool useIgnoreArmed;
        public GameObject go;
        /// <summary>
        /// Component on the GameObject pointing back to this entity; its isVisible gates the
        /// off-screen throttle and the rigidbody handling in ApplyTransform.
        /// </summary>
        public SyncInfoGameObjectTracker tracker;
        /// <summary>
        /// Set while a contact-dangerous object's next move would sweep into the local body;
        /// ApplyTransform then blends its pose 20% per step instead of placing it.
        /// </summary>
        public bool relaxed_combat_sync;
        /// <summary>
        /// 2^14 = 16384 ticks, a quarter of the ushort tick space; it bounds both how far the
        /// horizon may be pushed and the diff IsIgnored accepts.
        /// </summary>
        const int MaxIgnoreLead = 1 << 14;
        /// <summary>
        /// Static across instances, so each missing resource id is logged once per process.
        /// </summary>
        static HashSet<string> UnfoundResourceIds = new HashSet<string>();
        /// <summary>
        /// int.MinValue marks the Ground layer mask as not yet looked up; LocalOwnsLoose fetches it
        /// on first use.
        /// </summary>
        static int _groundMask = int.MinValue;
        /// <summary>
        /// Outstanding predicted packets; while above 0 and before pendingAckDeadline, IsIgnored
        /// returns true without looking at ticks.
        /// </summary>
        int pendingAcks;
        /// <summary>
        /// Realtime second after which pending acks are dropped; AwaitServerAck only ever moves it
        /// later.
        /// </summary>
        double pendingAckDeadline;
        /// <summary>
        /// Starts scale at zero and condition at 1 before any host write arrives.
        /// </summary>
        public SyncInfo(EntityParams entityParams) : base(entityParams)
        {
            _scale.Value = Vector2.zero;
            condition.Value = 1f;
        }

        /// <summary>
        /// The member names must match battery type strings: Enum.TryParse reads them on write and
        /// ToString feeds the Item.GlobalItems lookup in DoBattery.
        /// </summary>
        public enum CurrentBattery : byte
        {
            None = 0,
            smallbattery = 1,
            mediumbattery = 2,
            largebattery = 3,
        }

        /// <summary>
        /// Marks a fresh position: stamps the time, sets poseFresh and lifts any held-to-dropped
        /// hold so the next UpdateTransform moves the object.
        /// </summary>
        void NotePositionSync()
        {
            lastPositionUpdateTime = Time.realtimeSinceStartupAsDouble;
            poseFresh = true;
            poseHold = false;
        }

        /// <summary>
        /// Bound in RegisterRPC; only position changes touch the hold state, while rotation and
        /// scale changes go to OnTransformUpdate.
        /// </summary>
        void OnPositionChanged(Vector2_4byte_512 e) { NotePositionSync(); }
        void OnRotationChanged(FloatAngle e) { OnTransformUpdate(); }
        void OnScaleChanged(Vector2 e) { OnTransformUpdate(); }





        /// <summary>
        /// Angular velocity through the quantized short; see angvel_to_short for the range and
        /// rounding.
        /// </summary>
        public float angvel
        {
            get { return angvel_quantized / angvel_to_short; }
            set { angvel_quantized.Value = (short)Mathf.Clamp(value * angvel_to_short, -32768, 32767); }
        }
        public float boughtitemtime
        {
            // Dividing by 0.85 undoes the write scaling; the top byte value 255 reads back as 300
            // s.
            get { return compressedboughtitemtime / (255f / 300f); }
            set { compressedboughtitemtime.Value = (byte)(Mathf.Clamp(value, 0, 300) * (255f / 300f)); }
        }
        public float wetTime
        {
            // Reads back 0–125 s; UpdateItem subtracts this age from the local Time.time to
            // rebuild the item's wet timestamp.
            get { return compressedwetTime / 255f * 125; }
            set { compressedwetTime.Value = (byte)(Mathf.Clamp(value, 0, 125) / 125 * 255f); }
        }
        /// <summary>
        /// Runs once per entity on both ends: binds or builds the GameObject, registers the id,
        /// then destroys, schedules a retry or writes the first packet depending on the side and on
        /// whether an object exists.
        /// </summary>
        protected override void OnConstructed()
        {

            // CreateObject runs first, so the registry entry and the first write see a bound
            // object whenever one could be made.
            CreateObject();
            // Overwrites any earlier entry for the same id; OnDestroy removes the entry only if it
            // still points here.
            NetObjectRegistry.NetIdToSyncInfoDict[syncId] = this;
            if (go == null)
            {
                // On the server, an entity with neither object nor resource id cannot be rebuilt,
                // so it is destroyed; a client keeps it and retries.
                if (String.IsNullOrEmpty(resourceId.Value) && Net.IsServer)
                {
                    Destroy();
                }
                if (Net.IsClient)
                {
                    // Asset may be unloadable while logging in (currentWorld null) or not
                    // loaded yet on save world load / jukebox spawn. Retry in Update.
                    nullGoRetryAt = Time.unscaledTime + NullGoRetryDelay;
                }
            }
            else if (Net.IsServer)
            {
                // Fills every SyncVar from the live object before the first send.
                WriteObjectIntoPacket();
            }
            // Everything a fresh tenant delivered while this one lived is the
            // past: start dead and require an arrival after birth before seating.
            // A value already at the boundary counts as an arrival too, or a
            // tenant born at an arrival nobody re-sends back to stays homeless.
            lastUpdateTick = (ushort)(Net.ServerTick - 1);
            // Lets the first predicted use of this entity arm the ignore window again.
            useIgnoreArmed = false;
            // Server-side objects that carry a Container record their id together with this
            // entity's version.
            if (Net.IsServer && go != null && container != null)
            {
                FixInvSync.NoteContainerVersion(Id, Version);
            }
        }
        /// <summary>
        /// Returns true when a GameObject ends up bound, whether found or instantiated, and false
        /// when it must wait; the client's Update path calls it again on later frames.
        /// </summary>
        public bool CreateObject()
        {
            if (go == null)
            {
                // Tries to recover an existing object through the tracker or SyncRegistry before
                // any instantiation.
                RebindMesh();
            }
            // A tracker that still points here hands back its own GameObject.
            if (tracker != null && go == null && tracker.gameObject != null && tracker.syncInfo == this)
            {
                go = tracker.gameObject;
            }
            // A live shell tracker whose client object is gone must stay put;
            // space near a Body parent is rolled toward the client.
            if (tracker != null && go != null)
            {
                // A recovered object only refreshes the tracker id and registry entry; unlike a
                // fresh instantiation it gets no immediate packet apply here.
                tracker.syncId = syncId;
                objectWasSpawned = true;
                // Writes the registry only when the entry is missing or owned by another entity.
                if (!SyncRegistry.TryGetValue(go, out SyncInfo seen) || seen != this)
                {
                    SyncRegistry[go] = this;
                }
                return true;
            }
            // A live tracker that belongs to another entity: nothing is instantiated and the
            // caller sees false.
            if (tracker != null && tracker.gameObject != null)
            {
                return false;
            }

            if (go == null)
            {
                // A GlassCabinet holder is destroy-bound to its cabinet, so the
                // client is owed no mesh for it.
                if (!Net.IsServer && TrapClaim.GlassBlocked(syncId))
                {
                    return false;
                }
                // Needs a live world and a resource path to load.
                if (!Util.IsWorldInstantiated() || string.IsNullOrEmpty(resourceId.Value))
                {
                    return false;
                }
                // Once an object has existed, a rebuild during world generation is refused; the
                // client retries later through RetryNullObject.
                if (objectWasSpawned && Util.IsGeneratingWorld())
                {
                    return false;
                }
                // Spawns at the holder's position when the packet says the item is held, rather
                // than at the stored position.
                go = InstantiateResource(resourceId.Value, SpawnNearOwner());
            }
            if (go != null)
            {
                objectWasSpawned = true;
                // Attaches the back-pointing tracker and registers the object when no live tracker
                // exists.
                if (tracker == null)
                {
                    tracker = go.GetOrAddComponent<SyncInfoGameObjectTracker>();
                    tracker.syncInfo = this;
 tracker.syncId = syncId;
                    SyncRegistry[go] = this;
                }
                // Clients apply the current packet at once, so a new object shows host state on
                // its first frame.
                if (!Net.IsServer)
                {
                    ApplyPacketToObject();
                }
                // Receives the Item, or null for a building, once the object is bound.
                CraftCommit.NoteCarriedSync(item);
                return true;
            }
            return false;
        }
        /// <summary>
        /// Client spawn point: the body's or bag's position when container_data1 names one that
        /// resolves, else the synced position; the server and ground items use the synced position,
        /// and lookup exceptions also fall back to it.
        /// </summary>
        Vector2 SpawnNearOwner()
        {
            Vector2 fallback = _position.Value;
            if (Net.IsServer || container_data1.Value == 0)
            {
                return fallback;
            }
            try
            {
                byte od = container_data1.Value;
                // 100 and above mean a body or a body slot.
                if (od >= 100 && ContainerLink.TryBody(this, out NetBody nb) && nb != null)
                {
                    return nb.transform.position;
                }
                // 1 means a bag, whose Container must exist before its position is used.
                if (od == 1 && ContainerLink.TryBag(this, out SyncInfo bag) && bag.container != null)
                {
                    return bag.go.transform.position;
                }
            }
            catch (Exception) { }
            return fallback;
        }
        /// <summary>
        /// Returns true when host values may be applied this frame, keeping the previous and
        /// current ignore results in prev_was_ignored and last_was_ignored.
        /// </summary>
        bool CheckIgnore()
        {
            prev_was_ignored = last_was_ignored;
            last_was_ignored = IsIgnored();
            // Out of the recent-move list or past horizon: apply (and rearm for
            // the next local use). Inside the window declares the next expiry loss.
            if (last_was_ignored)
            {
                return false;
            }
            // Leaving the window clears the armed flag, so the next predicted use re-arms a full
            // round-trip ignore.
            useIgnoreArmed = false;
            // A packet applied to an object still waiting on its create packet
            // (spawn inside a bag, poked before the bind) arrives while the
            // stored value sits at the boundary. Every later packet carries the
            // same value, so nothing re-seats it and the item stays homeless
            // until the next move. Count the boundary as a fresh arrival once.
            lastUpdateTick = (ushort)(Net.ServerTick - 1);
            return true;
        }
        /// <summary>
        /// Loads a prefab by path, falls back through the "KMPSR_" table or the stripped path, and
        /// instantiates it at pos; it returns null on failure and logs each missing id once.
        /// </summary>
        GameObject InstantiateResource(string resourceId, in Vector2 pos)
        {

            bool isTilemap = false;
            GameObject res = Resources.Load<GameObject>(resourceId);
            if (res == null)
            {
                // A missing resource for an object already at zero condition or below returns null
                // without logging.
                if (condition.Value <= 0)
                {
                    return null;
                }
                if (resourceId.StartsWith("KMPSR_"))
                {
                    // Shared special resources come from the building synchronizer's
                    // table; otherwise the prefix is stripped and the plain resource
                    // is loaded.
                    if (Together.ScavMPBuildingSynchronizer
                        .known_entities_with_nonunique_id
                        .TryGetValue(resourceId, out GameObject shared))
                    {
                        // A table entry is used as the prefab directly; if it holds a Tilemap, the
                        // instance is later parented to the world grid.
                        res = shared;
                        if (res.TryGetComponent(out Tilemap _))
                        {
                            isTilemap = true;
                        }
                    }
                    else
                    {
                        // No stripped-path fallback while the world is generating; the caller
                        // returns false and may try again later.
                        if (Util.IsGeneratingWorld())
                        {
                            return null;
                        }
                        // Removes the six-character prefix and loads the remaining path.
                        res = Resources.Load<GameObject>(resourceId.Substring("KMPSR_".Count()));
                        if (!res)
                        {
                            // Table miss: reported once per id instead of once per spawn.
                            if (UnfoundResourceIds.Add(resourceId))
                            {
                                log.error("Special resource wasn't identified! " + resourceId);
                            }
                            // Returns the failed load result after the one-time log.
                            return res;
                        }
                    }
                }
                else
                {
                    // Asset genuinely absent: log once per id, not per spawn.
                    if (UnfoundResourceIds.Add(resourceId))
                    {
                        log.error("Resource does not exist: " + resourceId + " ");
                    }
                    return res;
                }
            }
            // Reached with the first load, the table entry or the stripped-path prefab.
            if (res == null)
            {
                return null;
            }
            GameObject go = GameObject.Instantiate(
            res,
            pos,
            Quaternion.identity
            );
            // Tilemap instances are placed under the world grid transform.
            if (isTilemap)
            {
                go.transform.SetParent(WorldGeneration.world.worldGrid.transform);
            }
            if (!Net.IsServer)
            {
                // Clients pass each new instance through the Strip call.
                FixContainerBroke.Strip(go, true);
            }
            return go;
        }
        /// <summary>
        /// Binds the position, rotation and scale change callbacks with ExecuteOnSync.
        /// </summary>
        protected override void RegisterRPC(ref RPCRegistrator r)
        {
            base.RegisterRPC(ref r);
            r.BindOnChange(this, ref _position, OnPositionChanged, BindOnChangeFlags.ExecuteOnSync);
            r.BindOnChange(this, ref _rotation, OnRotationChanged, BindOnChangeFlags.ExecuteOnSync);
            r.BindOnChange(this, ref _scale, OnScaleChanged, BindOnChangeFlags.ExecuteOnSync);
        }

        void OnTransformUpdate()
        {
 
        }





            // Serialised; really the same GameObject across time, but may disappear and reappear.
        void RebindMesh()
        {
            // Recovers the GameObject without instantiating: first from a tracker still pointing
            // here, then by scanning SyncRegistry for an entry whose value is this entity; go
            // stays null when neither exists.
            if (go != null)
            {
                return;
            }
            if (tracker != null && tracker.gameObject != null && tracker.syncInfo == this)
            {
                go = tracker.gameObject;
                SyncRegistry[go] = this;
                return;
            }
            // Linear scan over all registered objects; keys already destroyed by Unity fail the
            // null check and are skipped.
            foreach (KeyValuePair<GameObject, SyncInfo> kv in SyncRegistry)
            {
                if (kv.Value == this && kv.Key != null)
                {
                    go = kv.Key;
                    // Adopts the object's tracker only when none is held.
                    if (tracker == null && go.TryGetComponent(out SyncInfoGameObjectTracker t))
                    {
                        tracker = t;
                    }
                    return;
                }
            }
        }
        /// <summary>
        /// Unlinks and destroys the bound GameObject: the tracker and registry stop pointing here,
        /// then the last packet and the bag burst run, then Object.Destroy removes the object at
        /// frame end.
        /// </summary>
        void DestroyTrackedGameObject()
        {
            // An entity without a bound object may still own one that the tracker or registry can
            // find.
            if (go == null)
            {
                RebindMesh();
            }
            if (go == null)
            {
                return;
            }
            // Capture the server's true final state before the client mesh leaves:
            // a bag wrecked while this client lags must render as spilled loot, not
            // the stale shell. One clean shot, so the flush cannot double-spill.
            GameObject mesh = go;
            // Cleared before the final apply, so the object no longer maps back to this entity
            // while it is torn down.
            if (tracker != null)
            {
                tracker.syncInfo = null;
            }
            else if (mesh.TryGetComponent(out SyncInfoGameObjectTracker t))
            {
                t.syncInfo = null;
            }
            SyncRegistry.Remove(mesh);
            try
            {
                // Clients apply the last server values before the object goes.
                if (!Net.IsServer)
                {
                    ApplyPacketToObject();
                }
                if (mesh.TryGetComponent(out Item wreck))
                {
                    // Plays with the lower of the local condition and the synced condition.
                    GravBagBoom.Play(wreck, Mathf.Min(wreck.condition, condition.Value));
                }
            }
            catch (Exception e)
            {
                // Failures are logged and the object is still destroyed below.
                log.error($"SyncInfo destroy mesh {this} - {e}");
            }
            // Final teardown after a settle is harmless: Destroy frees on frame end.
            if (mesh != null)
            {
                UnityEngine.Object.Destroy(mesh);
            }
        }
        /// <summary>
        /// Removes the id only if it still maps to this instance, because a newer entity with the
        /// same id may have overwritten it in OnConstructed; then the object is destroyed.
        /// </summary>
        protected override void OnDestroy()
        {
            if (NetObjectRegistry.NetIdToSyncInfoDict.TryGetValue(syncId, out SyncInfo found) && found == this)
            {
                NetObjectRegistry.NetIdToSyncInfoDict.Remove(syncId);
            }
            DestroyTrackedGameObject();
        }

        /// <summary>
        /// Limits CreateObject to one attempt per NullGoRetryDelay of unscaled time.
        /// </summary>
        void RetryNullObject()
        {
            float now = Time.unscaledTime;
            if (now < nullGoRetryAt)
            {
                return;
            }
            nullGoRetryAt = now + NullGoRetryDelay;
            CreateObject();
        }
        /// <summary>
        /// Client per-frame path: rebind or retry the object, then, if the ignore window allows,
        /// apply the packet unless it is an unchanged building packet or an off-screen object still
        /// inside its throttle.
        /// </summary>
        protected override void Update()
        {
            base.Update();
            try
            {
                if (IsServer || !IsClient)
                {
                    // Host must never touch SyncVars; server visuals are
                    // broadcast-only.
                    return;
                }
                // Rebinding is tried before the timed retry because it instantiates nothing.
                if (go == null && tracker != null)
                {
                    RebindMesh();
                }
                if (go == null)
                {
                    RetryNullObject();
                }
                // CheckIgnore runs only when an object is bound; a true result also resets the
                // ignore horizon to ServerTick - 1.
                if (go != null && CheckIgnore())
                {
                    // A missing tracker, or one owned by another entity, means the binding is
                    // stale: CreateObject re-establishes it, and a failure skips this frame.
                    if (tracker == null || tracker.syncInfo != this)
                    {
                        if (!CreateObject())
                        {
                            return;
                        }
                    }
                    else if (BuildingPacketUnchanged())
                    {
                        return;
                    }

                    // Off-screen objects apply only on every tenth eligible Update.
                    if (tracker != null && !tracker.isVisible)
                    {
                        updateTimer++;
                        if (updateTimer < 10)
                        {
                            return;
                        }
                    }
                    ApplyPacketToObject();
                }
            }
            catch (Exception e)
            {
                log.error($"SyncInfo.Update {this} - {e.ToString()}");
            }
        }
        protected override void VisualUpdate()
        {
        }

 
        /// <summary>
        /// Called on the client for each physics step; it only drives the pose path in
        /// UpdateTransform.
        /// </summary>
        internal void ClientFixedUpdate()
        {

            UpdateTransform();
        }
        /// <summary>
        /// Writes container_netId, container_ver and container_data1 from the item's current parent
        /// unless a craft or an owner teardown holds the link; the Begin and End calls bracket the
        /// write, and End runs even when Begin declines.
        /// </summary>
        internal void WriteContainerInfo()
        {
            // Unpacking fixup owns the link: broken vtables and batch key churn
            // transiently fail the lookup and would shove the item to the chest.
            if (CraftCommit.Silenced(this))
            {
                return;
            }
            // An owner tearing an item down: keep the last good write so nothing
            // flashes through a stale chest-only link before the come to rest
            // packet names the real container.
            if (ItemSync.SuppressContainerWrite > 0)
            {
                if (ItemSync.ParentTestSwap)
                {
                    ItemSync.ParentTest("swap block write " + ItemSync.ParentTestItem(item));
                }
                return;
            }
            FixContainerInfo.Shot shot;
            if (FixContainerInfo.Begin(this, out shot))
            {
                ItemsContainerInfo ICI = ItemGetContainerInfo(item);
                container_netId.Value = ICI.knetid;
                // A zero id carries version 0, which is what ContainerDirty expects for the
                // ground.
                container_ver.Value = ICI.knetid.id == 0 ? (byte)0 : ICI.containerVer;
                container_data1.Value = ICI.containerExtraData1;
            }
            // The server additionally calls HeldSeat.KeepSlot after each container write attempt.
            if (Net.IsServer)
            {
                HeldSeat.KeepSlot(this);
            }
            FixContainerInfo.End(this, shot);
        }
        /// <summary>
        /// Resets the part cache; _partCount = -1 guarantees the next EnsureParts call re-probes.
        /// </summary>
        void ClearParts()
        {
            _partGo = 0;
            _partCount = -1;
            _itemLive = false;
            _rbLive = false;
            _buildLive = false;
            _gunLive = false;
            _ammoLive = false;
            _waterLive = false;
            _customLive = false;
            _plushLive = false;
            _freshLive = false;
            _boughtLive = false;
            _lockLive = false;
            _item = null;
            _rb = null;
            _build = null;
            _gun = null;
            _ammo = null;
            _water = null;
            _custom = null;
            _plush = null;
            _fresh = null;
            _bought = null;
            _lock = null;
        }
        /// <summary>
        /// Refreshes the component cache only when the GameObject instance, its component count or
        /// a cached part's lifetime has changed; otherwise every reader shares the last probe,
        /// which lets one probe serve a whole packet.
        /// </summary>
        void EnsureParts()
        {
            if (go == null)
            {
                ClearParts();
                return;
            }
            // Instance id and component count form the cheap change key; a change in either forces
            // a full re-probe.
            int gid = go.GetInstanceID();
            int count = go.GetComponentCount();
            // A cached part that was destroyed since the last probe forces a re-probe.
            bool invalid = (_itemLive && _item == null)
                || (_rbLive && _rb == null)
                || (_buildLive && _build == null)
                || (_gunLive && _gun == null)
                || (_ammoLive && _ammo == null)
                || (_waterLive && _water == null)
                || (_customLive && _custom == null)
                || (_plushLive && _plush == null)
                || (_freshLive && _fresh == null)
                || (_boughtLive && _bought == null)
                || (_lockLive && _lock == null);
            if (gid == _partGo && count == _partCount && !invalid)
            {
                return;
            }
            _partGo = gid;
            _partCount = count;
            _itemLive = go.TryGetComponent(out _item);
            _rbLive = go.TryGetComponent(out _rb);
            _buildLive = go.TryGetComponent(out _build);
            _gunLive = go.TryGetComponent(out _gun);
            _ammoLive = go.TryGetComponent(out _ammo);
            _waterLive = go.TryGetComponent(out _water);
            _customLive = go.TryGetComponent(out _custom);
            _plushLive = go.TryGetComponent(out _plush);
            _freshLive = go.TryGetComponent(out _fresh);
            _boughtLive = go.TryGetComponent(out _bought);
            // The ItemLock is looked up through the rigidbody; without a body the lock counts as
            // absent.
            if (_rb != null)
            {
                _lockLive = _rb.TryGetComponent(out _lock);
            }
            else
            {
                _lockLive = false;
                _lock = null;
            }
        }

        // Callers must follow Unity lifetime, not C# null rules: a destroyed
        // component is still non-null in C#, so the cached body is checked
        // against Unity's null as well.
        internal bool TryCachedRigidbody(out Rigidbody2D rb)
        {
            if (go == null)
            {
                rb = null;
                return false;
            }
            EnsureParts();
            rb = _rb;
            // False both when no body was found and when the cached body has since been destroyed.
            return _rbLive && rb != null;
        }

        // Cache the parent's identity. Re-resolve only when the transform itself
        // or its component list changes.
        void LinkParent(Transform parent)
        {
            // -1 stands for no parent; the component count catches parts added to or removed from
            // the same parent.
            int lc = parent == null ? -1 : parent.gameObject.GetComponentCount();
            if (parent == _linkParent && lc == _linkCount)
            {
                return;
            }
            _linkParent = parent;
            _linkCount = lc;
            _linkBox = null;
            _linkSlot = null;
            _linkLimb = null;
            if (parent == null)
            {
                return;
            }
            parent.TryGetComponent(out _linkBox);
            parent.TryGetComponent(out _linkSlot);
            parent.TryGetComponent(out _linkLimb);
        }
        /// <summary>
        /// Reports whether the live object differs from the SyncVars, field by field with the
        /// writer's own quantization, stopping at the first difference; no object reports false and
        /// a non-item object reports true.
        /// </summary>
        internal bool InactiveChanged()
        {
            if (go == null)
            {
                return false;
            }
            EnsureParts();
            // Buildings have no Item part, so they report a change on every call.
            if (!_itemLive || _item == null)
            {
                return true;
            }
            Item item = _item;
            // Side effect: a negative condition is clamped to 0 on the object itself, as the
            // writer does.
            if (item.condition < 0)
            {
                item.condition = 0f;
            }
            if (condition.Value != item.condition)
            {
                return true;
            }
            if (favourited.Value != item.favourited)
            {
                return true;
            }
            // A null label compares as empty, matching the writer.
            string lbl = item.label ?? "";
            if (itemLabel.Value != lbl)
            {
                return true;
            }
            byte cs = (byte)Mathf.Clamp(item.colorSwatch, 0, 255);
            if (colorSwatch.Value != cs)
            {
                return true;
            }
            // Same formula as the wetTime setter, so a steady wet age compares equal; an age of 10
            // s gives 20.4, stored as 20.
            byte wt = (byte)(Mathf.Clamp(Time.time - item.wetTime, 0, 125) / 125 * 255f);
            if (compressedwetTime.Value != wt)
            {
                return true;
            }
            if (ContainerDirty(item))
            {
                return true;
            }
            // A FreshItemDrop with 5 s or less left compares as false.
            bool freshDrop = _freshLive && _fresh != null && _fresh.timeLeft > 5f;
            if (freshitemdrop.Value != freshDrop)
            {
                return true;
            }
            // Without a BoughtItem the synced byte must be 0.
            if (_boughtLive && _bought != null)
            {
                byte bt = (byte)(Mathf.Clamp(_bought.time, 0, 300) * (255f / 300f));
                if (compressedboughtitemtime.Value != bt)
                {
                    return true;
                }
            }
            else
            {
                if (compressedboughtitemtime.Value != 0)
                {
                    return true;
                }
            }
            // Custom state and its first float datum are compared only for behaviours whose state
            // fits in a byte; otherwise a plush index is checked.
            if (_customLive && _custom != null && ItemSync.CustomItemBehaviourStateCanBeJustByte(item))
            {
                if (specialdata1.Value != (byte)_custom.state)
                {
                    return true;
                }
                if (_custom.data != null && _custom.data.Length != 0 && _custom.data[0] is float d1)
                {
                    if (specialdata2.Value != d1)
                    {
                        return true;
                    }
                }
            }
            else if (_plushLive && _plush != null && _plush.index >= 0 && specialdata1.Value != (byte)_plush.index)
            {
                return true;
            }
            // A battery type that does not parse into CurrentBattery reports a change on every
            // call.
            if (item.battery != null && item.battery.hasBattery)
            {
                if (!Enum.TryParse<CurrentBattery>(item.battery.batteryType, out CurrentBattery bat))
                {
                    return true;
                }
                if (current_battery.Value != (byte)bat)
                {
                    return true;
                }
            }
            else
            {
                if (current_battery.Value != 0)
                {
                    return true;
                }
            }
            // Mirrors the writer's gun encoding: two chamber flags and the magazine count as a
            // byte.
            if (_gunLive && _gun != null)
            {
                if (gun_racked.Value != _gun.racked || gun_safe.Value != _gun.safe || gun_hasMag.Value != _gun.hasMag)
                {
                    return true;
                }
                bool chg = _gun.roundInChamber != GunScript.RoundInChamber.None;
                bool chgc = _gun.roundInChamber == GunScript.RoundInChamber.ShellCasing;
                if (gun_roundInChamber.Value != chg || gun_roundInChamber_is_casing.Value != chgc)
                {
                    return true;
                }
                if (rounds.Value != (byte)_gun.roundsInMag)
                {
                    return true;
                }
            }
            else if (_ammoLive && _ammo != null)
            {
                if (rounds.Value != (byte)_ammo.rounds)
                {
                    return true;
                }
            }
            if (LiquidDirty())
            {
                return true;
            }
            // The pose compare uses the writer's on-body test: a Body anywhere above the parent
            // transform.
            bool rb = _rbLive && _rb != null;
            bool onBody = go.transform.parent != null && go.transform.parent.GetComponentInParent<Body>() != null;
            if (PoseDirty(onBody, rb, _rb))
            {
                return true;
            }
            return false;
        }

        // Every parent shape a sync names: a Container, an inventory slot of a
        // body, or the limb that wears it. Each shape verifies against the real
        // component.
        bool ContainerDirty(Item item)
        {
            // While a craft or teardown holds the link the writer writes nothing, so nothing is
            // reported dirty either.
            if (CraftCommit.Silenced(this) || ItemSync.SuppressContainerWrite > 0)
            {
                return false;
            }
            // The owner is tearing the item down: keep the last good write until
            // the come to rest packet names the real container.
            if (FixContainerInfo.ParentLinkMissing(item))
            {
                return false;
            }
            Transform parent = ((Component)item).transform.parent;
            LinkParent(parent);
            // No parent: all three container fields must be zero.
            if (parent == null)
            {
                return container_data1.Value != 0 || container_netId.Value.id != 0 || container_ver.Value != 0;
            }
            // Wearable in a limb slot.
            if (item.Stats != null && item.Stats.wearable && _linkLimb != null && _linkLimb.body != null
                && _linkLimb.body.TryGetNetBody(out NetBody wornBody) && wornBody.syncBody != null)
            {
                // A wearable on a limb of a networked body encodes as 100 plus that body's id and
                // version.
                byte bv = ContainerLink.VersionOf(wornBody);
                return container_data1.Value != 100 || container_netId.Value.id != wornBody.netId.id || container_ver.Value != bv;
            }
            // An inventory slot of a networked body encodes as 200 plus the slot index, e.g. slot
            // 3 gives 203.
            if (_linkSlot != null && _linkSlot.body != null
                && _linkSlot.body.TryGetNetBody(out NetBody linkBody) && linkBody.syncBody != null)
            {
                byte expected = (byte)(200 + _linkSlot.slot);
                byte expVer = ContainerLink.VersionOf(linkBody);
                return container_data1.Value != expected || container_netId.Value.id != linkBody.netId.id || container_ver.Value != expVer;
            }
            // A bag parent must be registered; an unregistered Container parent reports dirty.
            if (_linkBox != null)
            {
                if (!NetObjectRegistry.TryGetSyncInfo(parent.gameObject, out SyncInfo po) || po == null)
                {
                    return true;
                }
                ushort poId = po.syncId.id;
                byte poVer = poId == 0 ? (byte)0 : po.Version;
                return container_data1.Value != 1 || container_netId.Value.id != poId || container_ver.Value != poVer;
            }
            // Any other parent compares against the ground encoding.
            return container_data1.Value != 0 || container_netId.Value.id != 0 || container_ver.Value != 0;
        }

        // Liquid compare without allocating a list every frame: every synced
        // entry must match the stack's last amount for its id, and every stack
        // entry must be listed.
        bool LiquidDirty()
        {
            if (!_waterLive || _water == null)
            {
                return false;
            }
            // A water container without a stack reports dirty.
            if (_water.stack == null)
            {
                return true;
            }
            IList<LiquidStack> inner = _water.stack;
            Dictionary<string, byte> reg = Item_SetupItems_Listener.LiquidIdRegistry;
            if (reg == null)
            {
                return true;
            }
            // First pass: every synced entry needs the same amount as the last stack entry
            // carrying its id.
            for (int i = 0; i < _liquidStack.Count; i++)
            {
                byte id = _liquidStack[i].LiquidId;
                if (!LastMl(inner, reg, id, out float ml) || ml != _liquidStack[i].LiquidMl)
                {
                    return true;
                }
            }
            // Second pass: every stack liquid must map to a known byte id that is listed; an
            // unknown liquid string reports dirty.
            for (int j = 0; j < inner.Count; j++)
            {
                if (inner[j].liquidId is not string k || !reg.TryGetValue(k, out byte lid) || !LiquidListed(lid))
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Returns the amount of the last stack entry whose liquid maps to id, clamped at 0,
        /// skipping unknown liquid strings; [water 2, water 5] yields 5 for water's id.
        /// </summary>
        static bool LastMl(IList<LiquidStack> stack, Dictionary<string, byte> reg, byte id, out float ml)
        {
            ml = 0f;
            bool found = false;
            for (int i = 0; i < stack.Count; i++)
            {
                if (stack[i].liquidId is string k && reg.TryGetValue(k, out byte t) && t == id)
                {
                    ml = stack[i].amount;
                    if (ml < 0) ml = 0;
                    found = true;
                }
            }
            return found;
        }
        /// <summary>
        /// Uses the writer's gating: position, rotation and scale are compared only off-body for
        /// objects that are loose, unparented or still simulating; velocity, spin, body type and
        /// lock only off-body with a rigidbody.
        /// </summary>
        bool PoseDirty(bool onBody, bool hasRb, Rigidbody2D rb)
        {
            // Off-body: loose, dropped, resting, or a parented body that still simulates.
            if (!onBody && (!hasRb || rb == null || rb.transform.parent == null || rb.simulated))
            {
                // The live position is cast to the packed type first, so differences below its
                // precision do not count.
                if ((Vector2_4byte_512)go.transform.position != _position.Value)
                {
                    return true;
                }
                FloatAngle ang = go.transform.rotation.eulerAngles.z;
                ang.Normalize();
                if (!ang.Equals(_rotation.Value))
                {
                    return true;
                }
                Vector2 s = go.transform.localScale;
                if (s.x != _scale.Value.x || s.y != _scale.Value.y)
                {
                    return true;
                }
            }
            if (hasRb && rb != null && !onBody)
            {
                if ((Vector2_4byte_200)rb.velocity != _velocity.Value)
                {
                    return true;
                }
                // Same clamp and cast as the angvel setter.
                short aq = (short)Mathf.Clamp(rb.angularVelocity * angvel_to_short, -32768, 32767);
                if (angvel_quantized.Value != aq)
                {
                    return true;
                }
                bool dyn = rb.bodyType == RigidbodyType2D.Dynamic;
                if (rb_dynamic.Value != dyn)
                {
                    return true;
                }
                bool lck = _lockLive && _lock != null;
                if (itemLock.Value != lck)
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Server writer: probes parts once, then fills the transform, rigidbody and item or
        /// building SyncVars from the live object; the syringe snapshot's Begin and End calls
        /// bracket the whole write.
        /// </summary>
        internal void WriteObjectIntoPacket()
        {
            // One part probe per packet; every field below reads the cache. The
            // syringe held place is snapshotted for the loss-frame rewrite.
            EnsureParts();
            FixSyringeHold.Snap syringeSnap;
            FixSyringeHold.Begin(this, out syringeSnap);

            bool hasRb = _rbLive && _rb != null;
            Rigidbody2D rb = _rb;
            bool onBody = go.transform.parent != null && go.transform.parent.GetComponentInParent<Body>() != null;

            // Transform is written only off-body for objects that are loose, unparented or
            // simulating; short-circuiting keeps rb untouched when there is no body.
            if (!onBody && (!hasRb || rb.transform.parent == null || rb.simulated))
            {
                _position.Value = go.transform.position;
                FloatAngle ang = go.transform.rotation.eulerAngles.z;
                ang.Normalize();
                _rotation.Value = ang;
                _scale.Value = go.transform.localScale;
            }
            if (hasRb && !onBody)
            {
                _velocity.Value = rb.velocity;
                angvel = rb.angularVelocity;
                rb_dynamic.Value = rb.bodyType == RigidbodyType2D.Dynamic;
                itemLock.Value = _lockLive && _lock != null;
            }

            if (_itemLive && _item != null)
            {
                Item item = _item;
                // Negative condition is clamped on the object itself before it is synced.
                if (item.condition < 0)
                {
                    item.condition = 0f;
                }
                condition.Value = item.condition;
                favourited.Value = item.favourited;
                itemLabel.Value = item.label ?? "";
                colorSwatch.Value = (byte)Mathf.Clamp(item.colorSwatch, 0, 255);
                // Sends an age rather than a timestamp; UpdateItem turns it back into a timestamp
                // against the local Time.time.
                wetTime = Time.time - item.wetTime;

                WriteContainerInfo();
                // A FreshItemDrop with 5 s or less left leaves the flag as it was; only a missing
                // component writes false.
                if (_freshLive && _fresh != null)
                {
                    if (_fresh.timeLeft > 5f)
                    {
                        freshitemdrop.Value = true;
                    }
                }
                else
                {
                    freshitemdrop.Value = false;
                }
                if (_boughtLive && _bought != null)
                {
                    boughtitemtime = _bought.time;
                }
                else
                {
                    compressedboughtitemtime.Value = 0;
                }
                // A byte-sized custom behaviour state takes specialdata1 before any plush index.
                if (_customLive && _custom != null && ItemSync.CustomItemBehaviourStateCanBeJustByte(item))
                {
                    specialdata1.Value = (byte)_custom.state;
                    if (_custom.data != null && _custom.data.Length != 0 && _custom.data[0] is float d1)
                    {
                        specialdata2.Value = d1;
                    }
                }
                else if (_plushLive && _plush != null && _plush.index >= 0)
                {
                    specialdata1.Value = (byte)_plush.index;
                }
                if (item.battery != null && item.battery.hasBattery)
                {
                    // On a parse failure the error is logged and bat holds 0, None, which the
                    // client treats as no battery.
                    if (!Enum.TryParse<CurrentBattery>(item.battery.batteryType, out CurrentBattery bat))
                    {
                        Plugin.log.LogError("Unknown battery type: " + item.battery.batteryType + " ");
                    }
                    current_battery.Value = (byte)bat;
                }
                else
                {
                    current_battery.Value = 0;
                }
                if (_gunLive && _gun != null)
                {
                    gun_racked.Value = _gun.racked;
                    gun_safe.Value = _gun.safe;
                    gun_hasMag.Value = _gun.hasMag;
                    gun_roundInChamber.Value = _gun.roundInChamber != GunScript.RoundInChamber.None;
                    gun_roundInChamber_is_casing.Value = _gun.roundInChamber == GunScript.RoundInChamber.ShellCasing;
                    rounds.Value = (byte)_gun.roundsInMag;
                }
                else if (_ammoLive && _ammo != null)
                {
                    rounds.Value = (byte)_ammo.rounds;
                }
                if (_waterLive && _water != null)
                {
                    SyncLiquidStack(_water);
                }
            }
            else if (_buildLive && _build != null)
            {
                BuildingEntity build = _build;
                condition.Value = BuildingEntityGetters.GetHealth(build);
                if (build.TryGetComponent(out TrackerBuildingEntityBackgroundified tbe))
                {
                    building_backgroundified.Value = tbe.is_backgroundified;
                }
                if (build.TryGetComponent(out CorpseScript corpseScript))
                {
                    // Corpse sprite index, read from a rewrite component that is added on first
                    // write.
                    specialdata1.Value = corpseScript.GetOrAddComponent<CorpseScriptMultiplayerRewrite>().corpseSpriteIndex;
                }
                else if (build.TryGetComponent(out SpikeStabberScript spikeStabberScript))
                {
                    specialdata1.Value = spikeStabberScript.activated.ToByte();
                }
                else if (build.TryGetComponent(out BearTrap bearTrap))
                {
                    specialdata1.Value = bearTrap.activated.ToByte();
                }
                else if (build.TryGetComponent(out JumpPadScript jumppad))
                {
                    // Cooldowns round up to whole seconds in a byte: 2.3 s sends 3, and anything
                    // above 255 sends 255.
                    specialdata1.Value = (byte)Mathf.Clamp(Mathf.CeilToInt(jumppad.cooldown), 0, 255);
                }
                else if (build.TryGetComponent(out CoilScript coil))
                {
                    specialdata1.Value = (byte)Mathf.Clamp(Mathf.CeilToInt(coil.cooldown), 0, 255);
                }
                else if (build.TryGetComponent(out GunmineScript gunmine))
                {
                    specialdata1.Value = (byte)Mathf.Clamp(Mathf.CeilToInt(gunmine.cooldown), 0, 255);
                }
                else if (build.TryGetComponent(out DrillPod_Update_MultiplayerPatch.DrillPodMultiplayerRewrite drillPod))
                {
                    specialdata1.Value = drillPod.working.ToByte();
                }
                else if (go.TryGetComponent(out SpiderHandler spiderHandler))
                {
                    spider_target.Value = spiderHandler.target;
                    spider_biteCooldown.Value = spiderHandler.biteCooldown;
                    spider_stunTime.Value = spiderHandler.stunTime;
                }
                else if (go.TryGetComponent(out GrabberPlant grabberPlant))
                {
                    // Tip and scale are written only when the Live check passes for the plant's
                    // position.
                    if (GrabberPlant_Update_MultiplayerPatch.Live(go.transform.position))
                    {
                        grabberplant_tipPos.Value = GrabberPlant_Update_MultiplayerPatch.Aim(grabberPlant);
                        GrabberPlant_Update_MultiplayerPatch.WriteScale(grabberPlant, this);
                    }
                }
                else if (go.TryGetComponent(out TraderScript trader))
                {
                    trader_desiredpos.Value = trader.desiredPos;
                }
                // solo parity: TrackerSoundCannon owns the spent/rotation sync
                else if (build.TryGetComponent(out TrackerSoundCannon tsc))
                {
                    // endAngle is written only once the cannon is spent.
                    specialdata1.Value = tsc.spent.ToByte();
                    if (tsc.spent) specialdata2.Value = tsc.endAngle;
                }
                else if (build.TryGetComponent(out ColdPuffScript coldPuff))
                {
                    // Private fields are read by name through Traverse, so each string must match
                    // the field it names.
                    specialdata1.Value = Traverse.Create(coldPuff).Field("blown").GetValue<bool>().ToByte();
                }
                else if (build.TryGetComponent(out PistonScript piston))
                {
                    specialdata1.Value = Traverse.Create(piston).Field("up").GetValue<bool>().ToByte();
                }
                else if (build.TryGetComponent(out CrystalEnemy crystal))
                {
                    var t = Traverse.Create(crystal);
                    specialdata1.Value = t.Field("stuck").GetValue<bool>().ToByte();
                    specialdata2.Value = t.Field("timeBeforeAttack").GetValue<float>();
                }
                else if (build.TryGetComponent(out LaserDroneScript laserDrone))
                {
                    specialdata1.Value = laserDrone.open.ToByte();
                }
                else if (build.TryGetComponent(out FanTrap fanTrap))
                {
                    // host flag only: both ends evaluate the sim shadow.
                    FanTrap_OnWillRenderObject_HostSim_MultiplayerPatch.Write(fanTrap, this);
                }
                // geysers: liquidType only
                else if (go.transform.childCount == 1)
                {
                    // A building with exactly one child that carries a GeyserScript syncs that
                    // geyser's liquidType.
                    Transform child = go.transform.GetChild(0);
                    if (child != null && child.TryGetComponent(out GeyserScript geyser))
                    {
                        specialdata1.Value = geyser.liquidType;
                    }
                }
            }
            FixSyringeHold.End(this, syringeSnap);
        }

        /// <summary>
        /// Server diff of the liquid stack into _liquidStack: drops synced entries whose amount
        /// changed or whose liquid is gone, then adds every stack liquid not yet listed with its
        /// current amount.
        /// </summary>
        void SyncLiquidStack(WaterContainerItem wci)
        {
            List<LiquidStack> inner = wci.stack;
            Dictionary<string, byte> reg = Item_SetupItems_Listener.LiquidIdRegistry;
            // Walks backwards so RemoveAt does not skip the entry after a removed one.
            for (int i = _liquidStack.Count - 1; i >= 0; i--)
            {
                byte id = _liquidStack[i].LiquidId;
                // E.g. synced [water 3] against stack [water 5]: the entry is dropped here and
                // re-added with 5 below.
                if (!LastLiquidMl(inner, reg, id, out float ml) || ml != _liquidStack[i].LiquidMl)
                {
                    _liquidStack.RemoveAt(i);
                }
            }
            // Walking the stack backwards reaches the last entry of a repeated liquid first, the
            // same entry LastLiquidMl reads, and LiquidListed then skips the earlier duplicate.
            for (int j = inner.Count - 1; j >= 0; j--)
            {
                byte id = reg[inner[j].liquidId];
                if (!LiquidListed(id))
                {
                    float ml = inner[j].amount;
                    if (ml < 0) ml = 0;
                    _liquidStack.Add(new LiquidStackPart { LiquidId = id, LiquidMl = ml });
                }
            }
        }
        /// <summary>
        /// Like LastMl, but indexes the registry directly instead of using TryGetValue.
        /// </summary>
        static bool LastLiquidMl(IList<LiquidStack> stack, Dictionary<string, byte> reg, byte id, out float ml)
        {
            ml = 0f;
            bool found = false;
            for (int i = 0; i < stack.Count; i++)
            {
                if (reg[stack[i].liquidId] == id)
                {
                    ml = stack[i].amount;
                    if (ml < 0) ml = 0;
                    found = true;
                }
            }
            return found;
        }
        /// <summary>
        /// Linear search of the synced list by byte id.
        /// </summary>
        bool LiquidListed(byte id)
        {
            for (int i = 0; i < _liquidStack.Count; i++)
            {
                if (_liquidStack[i].LiquidId == id)
                {
                    return true;
                }
            }
            return false;
        }

        // Client side analogue of InactiveChanged: a building packet identical
        // to the last applied one is skipped.
        bool BuildingPacketUnchanged()
        {
            // kind: 1 item, 2 building, 3 grabber. A live grabber tip is a
            // per-frame probe, never a skip.
            if (_applyKind != 2)
            {
                // Only a pure building apply, kind 2, can be skipped; items, grabber plants and
                // objects not yet applied are never skipped here.
                return false;
            }
            // Trader position is compared per axis against the last applied values.
            Vector2_4byte_512 td = trader_desiredpos.Value;
            return condition.Value == _appliedCondition
                && specialdata1.Value == _appliedS1
                && specialdata2.Value == _appliedS2
                && building_backgroundified.Value == _appliedBg
                && td.x == _appliedTraderX && td.y == _appliedTraderY;
        }

        /// <summary>
        /// Snapshots the values UpdateBuilding just applied; a grabber plant keeps kind 3, so its
        /// per-frame tip apply is never skipped.
        /// </summary>
        void RememberBuildingPacket()
        {
            _appliedCondition = condition.Value;
            _appliedS1 = specialdata1.Value;
            _appliedS2 = specialdata2.Value;
            _appliedBg = building_backgroundified.Value;
            Vector2_4byte_512 td = trader_desiredpos.Value;
            _appliedTraderX = td.x;
            _appliedTraderY = td.y;
            if (_applyKind != 3)
            {
                _applyKind = 2;
            }
        }
        /// <summary>
        /// Client apply dispatch: an item gets the item and liquid updates, a building gets the
        /// building update and a dedup snapshot, and anything else is left untouched.
        /// </summary>
        void ApplyPacketToObject()
        {
            // Any apply restarts the off-screen throttle count.
            updateTimer = 0;
            if (go.TryGetComponent(out Item item))
            {
                _applyKind = 1;
                UpdateItem();
                UpdateLiquids();
            }
            else if (go.TryGetComponent(out BuildingEntity build))
            {
                UpdateBuilding();
                RememberBuildingPacket();
            }
        }

        /// <summary>
        /// Rebuilds the water container's stack from _liquidStack unless CraftCommit says to hold
        /// the seen liquids for this id.
        /// </summary>
        void UpdateLiquids()
        {
            if (!(go.TryGetComponent(out WaterContainerItem wci)))
            {
                return;
            }
            // The packed amounts are offered to CraftCommit on each apply, before it decides
            // whether to skip.
            CraftCommit.ClearSeenLiquids();
            for (int i = 0; i < _liquidStack.Count; i++)
            {
                CraftCommit.SeeLiquid(
                    _liquidStack[i].LiquidId,
                    LiquidStackPart.Pack(_liquidStack[i].LiquidMl));
            }
            if (CraftCommit.SkipSeenLiquids(syncId))
            {
                DraraVan.FindTheBug.NoteLiquidHold(
                    wci, _liquidStack.Count);
                return;
            }
            // Total synced millilitres, passed only to the diagnostic note.
            float packedMl = 0f;
            for (int mi = 0; mi < _liquidStack.Count; mi++)
            {
                packedMl += _liquidStack[mi].LiquidMl;
            }
            DraraVan.FindTheBug.NoteLiquidApply(
                wci, packedMl, _liquidStack.Count);
            // Replaces the stack wholesale, turning byte ids back into liquid strings.
            wci.stack.Clear();
            for (int i = 0; i < _liquidStack.Count; i++)
            {
                LiquidStackPart lsp = _liquidStack[i];
                string liquid_id = Item_SetupItems_Listener.LiquidNetIdToId[lsp.LiquidId];
                wci.stack.Add(new LiquidStack(liquid_id, lsp.LiquidMl));
            }
        }



        /// <summary>
        /// Client pose step: tracks container_data1 transitions for the hold, then writes a pose
        /// only for ground objects that are not item children, not inside the ignore window and not
        /// held.
        /// </summary>
        void UpdateTransform()
        {
            byte corrData = container_data1.Value;
            // Held-to-dropped transition seen on the wire: hold the pose until
            // the first on-ground packet arrives.
            bool heldReleased = corrData == 0 && poseSeen && posePrevData != 0;
            // Any held state clears the hold; a release without a position arriving since the last
            // pass starts one.
            if (corrData != 0)
            {
                poseHold = false;
            }
            else if (heldReleased && !poseFresh)
            {
                poseHold = true;
            }
            poseSeen = true;
            posePrevData = corrData;
            poseFresh = false;
            if (corrData != 0)
            {
                return; // body item must not write its own go transform each event.
            }
            // An item still parented locally keeps its local placement.
            if (IsItem() && go.transform.parent != null)
            {
                return;
            }

            if (IsIgnored() || poseHold)
            {
                // no position write this frame
            }
            else
            {
                ApplyTransform();
            }
        }

        // One tracking path for every node with a glide, simulated or kinematic.
        // Only a new host move starts a glide; frame receipts never restart it.
        bool GlidePose(out Vector2 pos, out float angle)
        {
            // The target is the latest synced pose; the server returns it unchanged with false.
            Vector2 target = _position.Value;
            float targetAng = _rotation.Value.Degrees;
            // The host never applies its own poses.
            if (Net.IsServer)
            {
                pos = target;
                angle = targetAng;
                return false;
            }
            // Segments are timed with Time.fixedTime, the same clock as the Time.fixedDeltaTime
            // cap below.
            float now = Time.fixedTime;
            // A new move needs more than 0.01 units of travel (0.0001 squared) or more than 0.5°
            // of turn away from the current target.
            bool moved = _poseGlide
                && ((target - _poseTo).sqrMagnitude > 0.0001f
                    || Mathf.Abs(Mathf.DeltaAngle(_poseToAng, targetAng)) > 0.5f);
            // First call: the object goes straight to the target with a zero-length segment.
            if (!_poseGlide)
            {
                _poseGlide = true;
                _poseTo = _poseFrom = target;
                _poseFromAng = _poseToAng = targetAng;
                _poseTick = Net.ServerTick;
                _poseStart = now;
                _poseDur = 0f;
            }
            else if (moved)
            {
                // The new segment starts from where the old one is drawn now, so a retarget in
                // mid-glide does not jump back.
                float cf = _poseDur > 0f ? Mathf.Clamp01((now - _poseStart) / _poseDur) : 1f;
                _poseFrom = Vector2.Lerp(_poseFrom, _poseTo, cf);
                _poseFromAng = Mathf.LerpAngle(_poseFromAng, _poseToAng, cf);
                _poseTo = target;
                _poseToAng = targetAng;
                // Host ticks elapsed since the previous move: the host writes poses
                // every tick, so the displacement was about that long in transit.
                int gap = LiteEntitySystem.Utils.SequenceDiff(Net.ServerTick, _poseTick);
                if (gap < 1)
                {
                    gap = 1;
                }
                // Bleed over the elapsed ticks, capped so a burst of identical
                // values still settles fast.
                float sendRate = Net.ServerEntitySendRate;
                if (sendRate < 1f)
                {
                    sendRate = 1f;
                }
                // E.g. 3 ticks at a send rate of 30 gives 0.1 s; with Time.fixedDeltaTime 0.02 the
                // cap is 0.24 s, and never below one send interval of 1/30 s, so 0.1 s stands.
                float arrivalSec = gap / sendRate;
                float recvCap = Time.fixedDeltaTime * 12f;
                float recvMin = 1f / sendRate;
                if (recvCap < recvMin)
                {
                    recvCap = recvMin;
                }
                if (arrivalSec > recvCap)
                {
                    arrivalSec = recvCap;
                }
                Vector2 stepDelta = _poseTo - _poseFrom;
                // More than 48 units (2304 squared) counts as a jump: no glide, straight to the
                // target, and the method returns true.
                bool jump = stepDelta.sqrMagnitude > 2304f;
                if (jump)
                {
                    _poseFrom = _poseTo;
                    _poseFromAng = _poseToAng;
                    arrivalSec = 0f;
                }
                _poseStart = now;
                _poseDur = arrivalSec;
                _poseTick = Net.ServerTick;
                if (jump)
                {
                    pos = target;
                    angle = targetAng;
                    return true;
                }
            }
            float t = _poseDur > 0f ? Mathf.Clamp01((now - _poseStart) / _poseDur) : 1f;
            pos = Vector2.Lerp(_poseFrom, _poseTo, t);
            angle = Mathf.LerpAngle(_poseFromAng, _poseToAng, t);
            return false;
        }

        // Verified loose object the client may simulate between packets.
        bool LocalOwnsLoose(bool isRigid, Rigidbody2D rb)
        {
            // Client only: a dynamic, simulated, unparented body inside simulation range with
            // small host velocity may be left to local physics between packets.
            if (!Net.IsClient || !isRigid || rb == null)
            {
                return false;
            }
            if (rb.bodyType != RigidbodyType2D.Dynamic || !rb.simulated)
            {
                return false;
            }
            if (go.transform.parent != null)
            {
                return false;
            }
            if (!SharedMain.WorldInSimRange(rb.position))
            {
                return false;
            }
            Vector2 pv = _velocity.Value;
            // Refused when the host reports a fall faster than 0.5 or a speed above 2 units per
            // second.
            if (pv.y < -0.5f || pv.sqrMagnitude > 4f)
            {
                return false;
            }
            // At the packed X, and either above the host pose or clear of the ground.
            Vector2 pos = _position.Value;
            Vector2 rp = rb.position;
            // Must be within 0.5 on x of the host pose; then true when the host pose sits more
            // than 0.15 above the body, else true only if no Ground collider lies within 0.8
            // below.
            if (Mathf.Abs(pos.x - rp.x) > 0.5f)
            {
                return false;
            }
            if (pos.y > rp.y + 0.15f)
            {
                return true;
            }
            if (_groundMask == int.MinValue)
            {
                _groundMask = LayerMask.GetMask("Ground");
            }
            return Physics2D.Raycast(rp, Vector2.down, 0.8f, _groundMask).collider == null;
        }

        // Crystal pose on the client: glide between host poses with the body
        // held still.
        internal void ClientCrystalPose()
        {
            if (go == null || Net.IsServer)
            {
                return;
            }
            Vector2 _pos = _position.Value;
            float _rot = _rotation.Value.Degrees;
            float now = Time.time;
            // Crystal timing uses per-frame Time.time; a move needs 0.02 units of travel (0.0004
            // squared) or 0.5° of turn.
            bool moved = _poseGlide
                && ((_pos - _poseTo).sqrMagnitude > 0.0004f
                    || Mathf.Abs(Mathf.DeltaAngle(_poseToAng, _rot)) > 0.5f);
            if (!_poseGlide)
            {
                _poseGlide = true;
                _poseTo = _poseFrom = _pos;
                _poseFromAng = _poseToAng = _rot;
                _poseStart = now;
                _poseDur = 0f;
                _poseSample = now;
            }
            else if (moved)
            {
                float cf = _poseDur > 0f
                    ? Mathf.Clamp01((now - _poseStart) / _poseDur)
                    : 1f;
                _poseFrom = Vector2.Lerp(_poseFrom, _poseTo, cf);
                _poseFromAng = Mathf.LerpAngle(_poseFromAng, _poseToAng, cf);
                _poseTo = _pos;
                _poseToAng = _rot;
                // Segment length is the time since the previous move, clamped between one frame
                // and 0.2 s; moves 0.1 s apart glide over 0.1 s, while a 1 s gap still glides in
                // 0.2 s.
                float arrivalSec = now - _poseSample;
                _poseSample = now;
                if (arrivalSec < Time.deltaTime)
                {
                    arrivalSec = Time.deltaTime;
                }
                // do not impersonate live physics
                if (arrivalSec > 0.2f)
                {
                    arrivalSec = 0.2f;
                }
                Vector2 step = _poseTo - _poseFrom;
                // Same 48-unit jump rule as GlidePose.
                bool jump = step.sqrMagnitude > 2304f;
                if (jump)
                {
                    _poseFrom = _poseTo;
                    _poseFromAng = _poseToAng;
                    arrivalSec = 0f;
                }
                _poseStart = now;
                _poseDur = arrivalSec;
            }
            float t = _poseDur > 0f
                ? Mathf.Clamp01((now - _poseStart) / _poseDur)
                : 1f;
            // Clears the body's interpolation and motion so physics does not move it between
            // direct transform writes.
            if (go.TryGetComponent(out Rigidbody2D crb) && crb != null)
            {
                crb.interpolation = RigidbodyInterpolation2D.None;
                crb.velocity = Vector2.zero;
                crb.angularVelocity = 0f;
            }
            go.transform.SetPositionAndRotation(
                Vector2.Lerp(_poseFrom, _poseTo, t),
                Quaternion.Euler(0, 0, Mathf.LerpAngle(_poseFromAng, _poseToAng, t)));
        }

        /// <summary>
        /// Client pose write: crystals take their own glide, locally owned loose bodies keep local
        /// physics, and everything else gets the glided host pose, with body type, lock and
        /// contact-danger blending handled while visible.
        /// </summary>
        void ApplyTransform()
        {
            if (!Net.IsServer && go != null && go.TryGetComponent(out CrystalEnemy _))
            {
                ClientCrystalPose();
                return;
            }
            Transform phys = go.transform;
            Vector2 physPos = phys.position;
            float physRot = go.transform.rotation.eulerAngles.z;
            Vector2 incomingScale = _scale.Value;
            bool isRigid = go.TryGetComponent(out Rigidbody2D rigidbody);

            // Scale is copied whenever it differs, keeping the local z.
            if (incomingScale.x != phys.localScale.x || incomingScale.y != phys.localScale.y)
            {
                Vector3 newScale = new Vector3(incomingScale.x, incomingScale.y, phys.localScale.z);
                phys.localScale = newScale;
            }
            // A locally owned body keeps its physics pose; only the probe is noted, after the
            // scale copy above.
            bool locallyControlled = LocalOwnsLoose(isRigid, rigidbody);
            if (locallyControlled)
            {
                HostPhysProbe.NoteClient(this, physPos, physPos, rigidbody, true, false);
                return;
            }

            bool owned = GlidePose(out Vector2 pos, out float rot);
            shouldApplyPos = true;
            shouldApplyAng = true;
            // Captures the previous step's relaxed state, so the step after a relaxed one still
            // blends.
            bool forceAngle = relaxed_combat_sync; // a relaxed step still owes its angle blend
            // Body type, lock and contact checks run only while the tracker reports visible.
            if (tracker.isVisible)
            {
                if (isRigid)
                {
                    RigidbodyType2D bt = rb_dynamic.Value ? RigidbodyType2D.Dynamic : RigidbodyType2D.Kinematic;
                    if (rigidbody.bodyType != bt)
                    {
                        rigidbody.bodyType = bt;
                    }
                    if (rb_dynamic.Value && itemLock.Value)
                    {
                        rigidbody.GetOrAddComponent<ItemLock>();
                    }
                    // Applies only to spiders and damaging crates, and only when a local body
                    // exists.
                    if (IsContactDangerous() && Util.TryGetLocalBody(out Body localbody))
                    {
                        if (shouldApplyPos)
                        {
                            // Don't shove the contact-dangerous object into me if it's stationary (don't block me).
                            Vector2 delta = KM.ClampLength(pos - physPos, 10);
                            // Sweeps the body along the move, clamped to 10 units, and checks
                            // whether the local body is among the hits; the result sets
                            // relaxed_combat_sync for this step and the next.
                            int hits = rigidbody.Cast(delta, raycastHitBuffer, 10f);
                            bool appliesToMe = false;
                            for (int i = 0; i < hits; i++)
                            {
                                RaycastHit2D rh = raycastHitBuffer[i];
                                Transform t = rh.transform;
                                if (t != null && Util.TryGetBodyFromObject(t.gameObject, out Body hitBody) && hitBody == localbody)
                                {
                                    appliesToMe = true;
                                    break;
                                }
                            }
                            if (appliesToMe)
                            {
                                relaxed_combat_sync = true;
                            }
                            else
                            {
                                relaxed_combat_sync = false;
                            }
                        }
                        else if (shouldApplyAng && relaxed_combat_sync)
                        {
                            rot = Mathf.LerpAngle(physRot, rot, 0.1f);
                        }
                    }
                }
            }
            bool probeDynamic = false;
            if (relaxed_combat_sync || forceAngle)
            {
                // A blended target is not the host's current rate, so no
                // velocity passthrough here.
                pos = Vector2.Lerp(physPos, pos, 0.2f);
                // Relaxed pose moves 20% of the way per step, so a target 10 units away leaves the
                // object 8 units short.
                rot = Mathf.LerpAngle(physRot, rot, 0.2f);
            }
            else if (isRigid && rigidbody.bodyType == RigidbodyType2D.Dynamic && rigidbody.simulated)
            {
                // Dynamic simulated bodies also take the host velocity and spin, in addition to
                // the pose written below.
                probeDynamic = true;
                Vector2 applyVel = _velocity.Value;
                rigidbody.velocity = applyVel;
                rigidbody.angularVelocity = angvel;
            }

            HostPhysProbe.NoteClient(this, physPos, pos, rigidbody, false, probeDynamic);
            // Diagnostic note for dead or uncharged lights; it changes no state.
            if (_item != null)
            {
                if ((_item.id == "flashlight" || _item.id == "emergencylight") &&
                    (_item.condition <= 0.05f ||
                        (_item.battery != null && !_item.battery.hasCharge)))
                {
                    DraraVan.FindTheBug.NoteFlash(_item, "sync-apply");
                }
            }
            EnemyMoveProbe.NoteObject(this, pos, physPos, owned);
            if (shouldApplyPos)
            {
                phys.position = pos;
                shouldApplyPos = false;
            }
            if (shouldApplyAng)
            {
                phys.rotation = Quaternion.Euler(0, 0, rot);
                shouldApplyAng = false;
            }
        }
        /// <summary>
        /// Reseats the item to match container_data1: skips held, stale or reseat-held items,
        /// otherwise drops it to the ground, puts it on a body or slot, or loads it into a bag,
        /// inside MoveCommit's apply scope.
        /// </summary>
        void UpdateItemContainer()
        {
            if (go == null || item == null)
            {
                return;
            }
            ItemSync.ParentTestHand(item);
            if (MoveCommit.Held((ushort)syncId))
            {
                return; // held through reach, overlay, viewer poke, or swing pop
            }
            if (MoveCommit.StaleContainer(this))
            {
                return; // stale container arrival
            }
            if (ItemSync.HoldContainerReseat(this))
            {
                return;
            }

            Item reseated = null;
            // PushApply pairs with PopApply in the finally, so an exception inside still closes
            // the scope.
            MoveCommit.PushApply();
            try
            {

            // BagPlace.BeforeApply runs only when KeepHeld returns true; both must pass for any
            // reseat below.
            bool invSync = FixInvSync.KeepHeld(this) && BagPlace.BeforeApply(this);
            // Anything not bound for a body slot finishes its craft-aside state.
            if (container_data1.Value < 200)
            {
                CraftCommit.FinishAside(item);
            }
            // Ground: unload from a foreign or dismembered parent, then detach if it is still
            // parented there, or release the seat once it is free.
            if (invSync && container_data1.Value == 0)
            {
                bool badParent = OnDismemberedLimb(go.transform.parent);
                if (go.transform.parent != null && (!Ours(go.transform.parent) || badParent))
                {
                    ItemSync.SafeUnloadItem(ItemGetContainerInfo(item));
                }
                // force-drop deletes the parent and would destroy this item.
                if (item != null && item.transform.parent != null)
                {
                    if (!Ours(item.transform.parent) || OnDismemberedLimb(item.transform.parent))
                    {
                        HeldSeat.Detach(item);
                    }
                }
                // Came to rest on the ground: release the seat.
                else if (item != null && item.transform.parent == null)
                {
                    HeldSeat.Release(item);
                }
            }
            else if (invSync)
            {
                // Client items with no parent yet are moved to the holder's position first.
                if (!Net.IsServer && go.transform.parent == null)
                {
                    go.transform.position = SpawnNearOwner();
                }
                ItemsContainerInfo ICI = ItemGetContainerInfo(item);
                // A mismatch unloads the item from its current holder as a side effect, then the
                // branches below reseat it.
                if (CheckIfContainerIsWrong(ICI))
                {
                    if (container_data1.Value >= 100)
                    {
                        if (ContainerLink.TryBody(this, out NetBody nBody))
                        {
                            // 100: moved to the body, then picked up, or worn if wearable.
                            if (container_data1.Value == 100)
                            {
                                go.transform.position = nBody.transform.position;
                                if (!item.Stats.wearable)
                                {
                                    nBody.body.AutoPickUpItem(item);
                                }
                                else
                                {
                                    ItemSync.Body_ForceWearWearable(nBody.body, item);
                                }
                            }
                            else
                            {
                                // The slot index is data1 minus 200, so 203 is slot 3; slots
                                // outside the body's array are skipped.
                                int slot = container_data1.Value - 200;
                                CraftCommit.ReleaseIfLeaving(item, slot);
                                bool slotExists = nBody.body.slots != null && slot >= 0 && slot < nBody.body.slots.Length;
                                bool wasHoldingsomething = false;
                                if (slotExists && nBody.body.slots[slot].limb != null && nBody.body.slots[slot].limb.dismembered)
                                {
                                    // limb stripped off, shove the item anywhere else.
                                    HeldSeat.Detach(item);
                                    slotExists = false;
                                }
                                // An occupied slot: the same item just shows; a yielded craft
                                // leaves the occupant; a SlotHold conflict moves the item to the
                                // next open slot or seats it behind; otherwise the occupant steps
                                // aside.
                                if (slotExists && nBody.body.HoldingItem(slot))
                                {
                                    Item itemToSwapOut = nBody.body.slots[slot].transform.childCount > 0 ? nBody.body.slots[slot].transform.GetChild(0).GetComponent<Item>() : null;
                                    if (itemToSwapOut == item)
                                    {
                                        HeldSeat.Show(item);
                                    }
                                    else if (itemToSwapOut != null && itemToSwapOut != item && CraftCommit.Yielded(item))
                                    {
                                        wasHoldingsomething = true;
                                    }
                                    else if (itemToSwapOut != null && itemToSwapOut != item && SlotHold.Other(nBody.body, slot, item))
                                    {
                                        int? empty = SlotHold.NextOpen(nBody.body);
                                        if (empty != null)
                                        {
                                            nBody.body.PickUpItem(item, (int)empty, true);
                                            if (!nBody.body.HoldingItem(item))
                                            {
                                                HeldSeat.Seat(nBody.body, item, (int)empty);
                                            }
                                            if (nBody.IsBodyLocal())
                                            {
                                                // Only reseats on the local body are submitted live,
                                                // after the apply scope closes.
                                                reseated = item;
                                            }
                                        }
                                        else
                                        {
                                            HeldSeat.SeatBehind(nBody.body, item, slot);
                                        }
                                        wasHoldingsomething = true;
                                    }
                                    else if (itemToSwapOut != null && itemToSwapOut != item)
                                    {
                                        // The occupant steps aside before the item seats.
                                        CraftCommit.StepAside(itemToSwapOut);
                                    }
                                }
                                if (slotExists && !wasHoldingsomething)
                                {
                                    nBody.body.PickUpItem(item, slot, true);
                                }
                                if (slotExists && !wasHoldingsomething && !nBody.body.HoldingItem(item))
                                {
                                    HeldSeat.Seat(nBody.body, item, slot);
                                }
                            }
                            if (nBody.IsBodyLocal())
                            {
                                ItemSync.RecordAndApplyInvState(nBody.body);
                            }
                            if (DebugHelp._DEV_VISUALISE_NET_EVENTS)
                            {
                                DebugHelp.OnNetEvent(nBody.transform.position, $"OBJSYNC: Item pickup {this} -> {nBody}  data1: {container_data1}");
                            }
                        }
                    }
                    else if (ContainerLink.TryBag(this, out SyncInfo bag) && bag.container != null)
                    {
                        // A wrecked bag never takes the item.
                        if (ItemSync.BrokenBag(bag, bag.container))
                        {
                            ItemSync.ParentTestChest("chest skip apply", item, bag.go);
                        }
                        else
                        {
                            ItemSync.Container_ForceLoadItem(item, bag.container);
                        }
                    }
                }
                else if (ICI.has_container)
                {
                    // Already in the right container: the synced position follows the transform.
                    _position.Value = go.transform.position;
                }
            }
            FixInvSync.AfterApply(this);
            BagPlace.AfterApply(this);
            if (item != null && container_data1.Value >= 100)
            {
                HeldSeat.Quiet(item);
            }

            }
            finally
            {
                MoveCommit.PopApply();
                if (reseated != null)
                {
                    MoveCommit.SubmitLive(reseated);
                }
            }
        }
        // Dismembered limb (client null body / server aim)
        static bool OnDismemberedLimb(Transform parent)
        {
            // No parent means no limb; a slot answers through its limb, a limb answers directly,
            // and any other parent counts as not dismembered.
            if (parent == null)
            {
                return false;
            }
            if (parent.TryGetComponent(out InventorySlot inv))
            {
                return inv.limb != null && inv.limb.dismembered;
            }
            if (parent.TryGetComponent(out Limb limb))
            {
                return limb.dismembered;
            }
            return false;
        }
        static bool Ours(Transform parent)
        {
            // True only for a slot or limb of the local body; any other parent counts as foreign.
            if (parent.TryGetComponent(out InventorySlot inv))
            {
                return inv.body != null && inv.body.IsBodyLocal();
            }
            if (parent.TryGetComponent(out Limb limb))
            {
                return limb.body != null && limb.body.IsBodyLocal();
            }
            return false;
        }
        // container1: ground 0, 1 container box, 100+ body, 200+ body slot

        void UpdateItem()
        {
            // Server popped this object on a lost owner claim.
            if (CraftCommit.EatDestroyed(this))
            {
                return;
            }
            // Applies the item SyncVars on the client: condition unless blocked, favourite and
            // cosmetics, wet time, container seat, drop and bought markers, custom or plush state,
            // battery, and gun or ammo state.
            if (item == null)
            {
                return;
            }
            float targetf = condition.Value;
            if (targetf < 0)
            {
                targetf = 0f;
            }
            // A destroy-at-zero item already spent locally while the host shows more condition:
            // the raise is blocked on the server or while host values are ignored.
            bool shouldKillRespectIgnored = item.Stats != null && item.Stats.destroyAtZeroCondition && item.condition <= 0f && targetf > item.condition;
            bool kill = shouldKillRespectIgnored && (Net.IsServer || IsIgnored());
            // A wet torch's condition is only ever lowered by the host.
            bool torchLaunch = item.id == "torch" && Net.IsClient && TorchWet.InWetLiquid(item);
            // A wet torch on a client never takes a higher host condition, and its wet timestamp
            // is reset on each apply.
            bool torchRaise = torchLaunch && targetf > item.condition;
            bool blockStaleCondition = kill || CraftCommit.BlockCondition(syncId, targetf) || torchRaise;
            if (!blockStaleCondition)
            {
                if (shouldKillRespectIgnored && log.verbose)
                {
                    log.l($"[spent] sync={syncId} id={item.id} local={item.condition:0.###} host={targetf:0.###}");
                }
                item.condition = targetf;
            }
            ItemSync.ApplyFavourite(item, syncId, favourited.Value);
            ItemSync.ApplyCosmetics(item, syncId, itemLabel.Value, colorSwatch.Value);
            if (torchLaunch)
            {
                item.wetTime = Time.time;
            }
            else
            {
                item.wetTime = Time.time - wetTime;
            }
            UpdateItemContainer();
            // Markers are only added here; a false flag or a zero time removes nothing.
            if (freshitemdrop)
            {
                item.GetOrAddComponent<FreshItemDrop>();
            }
            if (compressedboughtitemtime > 0)
            {
                item.GetOrAddComponent<BoughtItem>().time = boughtitemtime;
            }
            if (item.TryGetComponent(out CustomItemBehaviour behaviour) && ItemSync.CustomItemBehaviourStateCanBeJustByte(item))
            {
                // The player's own mid-use phases are InUse vars at both ends; a
                // snapshot may front-run the batch arrival that would clear the
                // idle seat, so a differing fresh state is stale - skip it.
                if (!Body_UseItemInHand_MultiplayerPatch.StaleState((ushort)syncId, specialdata1))
                {
                    behaviour.state = (byte)specialdata1;
                }
                if (behaviour.data != null && behaviour.data.Length != 0 && behaviour.data[0] is float)
                {
                    behaviour.data[0] = specialdata2.Value;
                }
            }
            else if (item.TryGetComponent(out PlushScript plush))
            {
                // An index change re-runs the plush Awake prefix and picks sprite and sound by the
                // new index.
                if (plush.index != specialdata1)
                {
                    plush.index = (byte)specialdata1;
                    PlushScript_Awake_Prefix.Prefix(plush);
                    // look & sound sync with the index
                    plush.GetComponent<SpriteRenderer>().sprite = plush.possibleSprites[(byte)specialdata1];
                    plush.selectedSound = plush.possibleSounds[(byte)specialdata1];
                }
            }
            if (item.battery != null)
            {
                DoBattery(item.battery);
            }
            if (item.TryGetComponent(out GunScript gun))
            {
                gun.racked = gun_racked;
                gun.safe = gun_safe;
                gun.hasMag = gun_hasMag;
                // Chamber flags decode as None, ShellCasing when the casing flag is set, otherwise
                // BulletCasing.
                gun.roundInChamber = gun_roundInChamber ? (gun_roundInChamber_is_casing ? GunScript.RoundInChamber.ShellCasing : GunScript.RoundInChamber.BulletCasing) : GunScript.RoundInChamber.None;
                gun.roundsInMag = rounds;
            }
            else if (item.TryGetComponent(out AmmoScript ammo))
            {
                ammo.rounds = rounds;
            }
        }
        void UpdateBuilding()
        {
            // Applies building SyncVars: health with a one-time death effect below 0.5 on clients,
            // backgroundify, then the first matching trap or creature part, in the same order as
            // the writer.
            BuildingEntity build = go.GetComponent<BuildingEntity>();
            BuildingEntityGetters.SetHealth(build, (float)condition);
            if (Net.IsClient && BuildingEntityGetters.GetHealth(build) < 0.5f)
            {
                BuildingEntity_Update_MultiplayerPatch.PlayDeathOnce(build);
            }
            // Backgroundify runs once; a false value does not undo it.
            if (building_backgroundified.Value)
            {
                TrackerBuildingEntityBackgroundified tracker_bg = build.GetOrAddComponent<TrackerBuildingEntityBackgroundified>();
                if (!tracker_bg.is_backgroundified)
                {
                    build.Backgroundify();
                }
                tracker_bg.is_backgroundified = building_backgroundified.Value;
            }
            if (build.TryGetComponent(out CorpseScript corpseScript))
            {
                // The synced byte indexes startSprites directly.
                corpseScript.GetComponent<SpriteRenderer>().sprite = corpseScript.startSprites[specialdata1];
            }
            else if (build.TryGetComponent(out SpikeStabberScript spikeStabberScript))
            {
                // A rising flag stabs; a falling flag rewinds the animation to frame 0 and freezes
                // it there.
                bool activated = specialdata1.Value.ToBool();
                if (activated != spikeStabberScript.activated)
                {
                    if (activated)
                    {
                        spikeStabberScript.Stab();
                    }
                    else
                    {
                        if (DebugHelp._DEV_VISUALISE_NET_EVENTS)
                        {
                            DebugHelp.OnNetEvent(spikeStabberScript.transform.position, "RESET SPIKE", Color.cyan);
                        }
                        Animator anim = spikeStabberScript.GetComponent<Animator>();
                        anim.Play("SpikeStab", -1, 0f);
                        anim.speed = 0f;
                        spikeStabberScript.activated = false;
                    }
                }
            }
            else if (build.TryGetComponent(out BearTrap bearTrap))
            {
                if (specialdata1.Value > 0)
                {
                    TrapClaim.SpendBear(bearTrap);
                }
            }
            else if (build.TryGetComponent(out JumpPadScript jumppad))
            {
                TrapClaim.RaiseIfIdle(jumppad, specialdata1.Value);
            }
            else if (build.TryGetComponent(out CoilScript coil))
            {
                TrapClaim.RaiseIfIdle(coil, specialdata1.Value);
            }
            else if (build.TryGetComponent(out GunmineScript gunmine))
            {
                TrapClaim.RaiseGun(gunmine, specialdata1.Value);
            }
            else if (build.TryGetComponent(out DrillPod_Update_MultiplayerPatch.DrillPodMultiplayerRewrite drillPod))
            {
                // Repairs the drill only when the host reports working and the local pod is idle.
                if (specialdata1 == 1 && !drillPod.working)
                {
                    DrillPod_OnUse_MultiplayerPatch.ForceRepairDrill(drillPod.drill);
                }
            }
            else if (go.TryGetComponent(out GrabberPlant grabberPlant))
            {
                // Per-frame tip probe: never skipped as an unchanged building packet.
                _applyKind = 3;
                if (GrabberPlant_Update_MultiplayerPatch.Live(go.transform.position))
                {
                    GrabberPlant_Update_MultiplayerPatch.Follow(grabberPlant, this);
                }
            }
            else if (go.TryGetComponent(out TraderScript trader))
            {
                trader.desiredPos = trader_desiredpos.Value;
            }
            // solo parity: spent stays client-owned, rotation follows the host.
            else if (build.TryGetComponent(out SoundCannon soundcannon))
            {
                // Spent is applied with the host's end angle; a zero flag changes nothing.
                if (specialdata1.Value != 0)
                {
                    build.GetOrAddComponent<TrackerSoundCannon>().soundcannon_spent(specialdata2.Value);
                }
            }
            else if (build.TryGetComponent(out ColdPuffScript coldPuff))
            {
                if (specialdata1.Value != 0)
                {
                    TrapClaim.ApplyColdPuffBlown(coldPuff);
                }
            }
            else if (build.TryGetComponent(out PistonScript piston))
            {
            }
            else if (build.TryGetComponent(out CrystalEnemy crystal))
            {
                // Writes back, by name, the private fields the writer reads.
                var t = Traverse.Create(crystal);
                t.Field("stuck").SetValue(specialdata1.Value != 0);
                t.Field("timeBeforeAttack").SetValue(specialdata2.Value);
            }
            else if (build.TryGetComponent(out LaserDroneScript laserDrone))
            {
                TrapClaim.ClientCryoFollowHost(laserDrone);
            }
            else if (build.TryGetComponent(out FanTrap fanTrap))
            {
                // host flag only: client sim shadow owns window timing and hits.
                FanTrap_OnWillRenderObject_HostSim_MultiplayerPatch.Apply(fanTrap, specialdata1.Value, specialdata2.Value);
            }
            // geysers: liquidType picks the shot
            else if (go.transform.childCount == 1)
            {
                Transform child = go.transform.GetChild(0);
                if (child != null && child.TryGetComponent(out GeyserScript geyser))
                {
                    geyser.liquidType = specialdata1.Value;
                }
            }
        }

        /// <summary>
        /// None unloads the battery; otherwise the enum name selects the BatteryInfo in
        /// Item.GlobalItems that sets the type and maximum charge.
        /// </summary>
        void DoBattery(BatteryItem battery)
        {
            if (current_battery == (byte)CurrentBattery.None)
            {
                battery.UnloadBattery(true);
                return;
            }
            string enumName = ((CurrentBattery)current_battery.Value).ToString();
            BatteryInfo playerItemInfo = Item.GlobalItems[enumName] as BatteryInfo;
            battery.batteryType = enumName;
            battery.maxCharge = playerItemInfo.maxCharge;
        }
        /// <summary>
        /// Compares data1 and the net id, but not the version, with the item's current info; on a
        /// mismatch it unloads the item before returning true.
        /// </summary>
        bool CheckIfContainerIsWrong(ItemsContainerInfo ici)
        {
            if (ici.containerExtraData1 != container_data1.Value || (ushort)ici.knetid != (ushort)container_netId.Value)
            {
                ItemSync.SafeUnloadItem(ici);
                return true;
            }
            return false;
        }

        public bool IsContactDangerous()
        {
            return go.TryGetComponent(out SpiderHandler spiderHandler) || go.TryGetComponent(out DamagingCrate damagingCrate);
        }
        /// <summary>
        /// Refreshes resourceId from the live object's Item or BuildingEntity id when one is found,
        /// then returns it.
        /// </summary>
        public string GetItemID()
        {
            if (go != null)
            {
                string _id = GetItemID(go);
                if (!String.IsNullOrEmpty(_id))
                {
                    resourceId.Value = _id;
                }
            }
            return resourceId.Value;
        }
        public static string GetItemID(GameObject go)
        {
            if (go.TryGetComponent(out Item item))
            {
                return item.id;
            }
            if (go.TryGetComponent(out BuildingEntity building))
            {
                return building.id;
            }
            return null;
        }

        public knetid syncId
        {
            get { return (knetid)Id; }
        }
        public Vector2 transformPosition
        {
            get { return go.transform.position; }
        }

        /// <summary>
        /// Goes through the part cache, so repeated reads in a frame probe once.
        /// </summary>
        public Item item
        {
            get
            {
                if (go == null)
                {
                    return null;
                }
                EnsureParts();
                return _itemLive && _item != null ? _item : null;
            }
        }

        /// <summary>
        /// Uncached lookup on every read, unlike item.
        /// </summary>
        public Container container
        {
            get { return go.GetComponent<Container>(); }
        }

        public BuildingEntity building
        {
            get { return go.GetComponent<BuildingEntity>(); }
        }
        public TraderScript trader
        {
            get { return go.GetComponent<TraderScript>(); }
        }

        public SpiderHandler spider
        {
            get { return go.GetComponent<SpiderHandler>(); }
        }
        public GunScript gun
        {
            get { return go.GetComponent<GunScript>(); }
        }
        public AmmoScript ammo
        {
            get { return go.GetComponent<AmmoScript>(); }
        }
        public WaterContainerItem liquidcontainer
        {
            get { return go.GetComponent<WaterContainerItem>(); }
        }
        public bool IsItem()
        {
            return go.GetComponent<Item>() != null;
        }
        public bool CanBeUsedToAmputate() { return IsItem() && Item_DoAmputate_MultiplayerPatch.ItemsThatCanAmputate.Contains(item.id); }
        public bool IsContainer()
        {
            return container != null;
        }
        public bool IsBuilding()
        {
            return go.GetComponent<BuildingEntity>() != null;
        }
        public bool IsTrader()
        {
            return go.GetComponent<BuildingEntity>() && trader != null;
        }
        public bool IsGun()
        {
            return gun != null;
        }
        public bool IsAmmo()
        {
            return ammo != null;
        }
        public bool IsLiquidContainer()
        {
            return liquidcontainer != null;
        }
        public bool IsSpider()
        {
            return spider != null;
        }
        public bool IsAED()
        {
            return IsItem() && item.IsAED();
        }
        public bool IsManualDefibrillator()
        {
            return IsItem() && item.IsManualDefibrillator();
        }
        // Predicted local use: wait for the server's ack and ignore host
        // updates for one round trip. Only the first use per life arms the
        // ignore window.
        public void ArmPredictedUse()
        {
            // Each use adds a pending ack; only the first use since a packet last got through adds
            // the 0.3 s plus round-trip horizon.
            AwaitServerAck();
            if (useIgnoreArmed)
            {
                return; // declaration held; covered value still in transit
            }
            useIgnoreArmed = true;
            SetIgnoreTimeForRoundTrip(0.3f);
        }
        // One pending fact about this object per outbound packet that
        // touched the prediction.
        public void AwaitServerAck()
        {
            // Client only: the deadline is 1.5 s plus twice the RTT, capped at 6 s, so an RTT of
            // 0.2 gives 1.9 s; a new deadline never shortens an earlier one.
            if (!Net.IsClient)
            {
                return;
            }
            float rtt = ClientMain.RTT_IN_SECONDS_with_margin;
            if (rtt < 0f)
            {
                rtt = 0f;
            }
            double timeout = 1.5 + Math.Min(rtt * 2f, 6f);
            pendingAcks++;
            double dl = Time.realtimeSinceStartupAsDouble + timeout;
            if (dl > pendingAckDeadline)
            {
                pendingAckDeadline = dl;
            }
        }
        // Server confirmed the echoed packet: release one prediction fact.
        // Once none are pending, keep ignoring for a short backlog window.
        internal void OnServerAck()
        {
            // When the last pending ack clears, the horizon moves a quarter second of ticks ahead,
            // at least 2 and at most MaxIgnoreLead (15 ticks at 60 per second), and is never
            // pulled back.
            if (pendingAcks <= 0)
            {
                return;
            }
            pendingAcks--;
            if (pendingAcks > 0)
            {
                return;
            }
            int backlog = (int)(Net.ServerEntitySendRate * 0.25f);
            if (backlog < 2)
            {
                backlog = 2;
            }
            if (backlog > MaxIgnoreLead)
            {
                backlog = MaxIgnoreLead;
            }
            ushort tipE = (ushort)(Net.ServerTick + backlog);
            if (LiteEntitySystem.Utils.SequenceDiff(tipE, lastUpdateTick) > 0)
            {
                lastUpdateTick = tipE;
            }
        }
        /// <summary>
        /// Extends the horizon by the RTT, clamped to 0–2 s, plus the extra seconds, converted to
        /// ticks and clamped to 1..MaxIgnoreLead; an RTT of 0.2 s plus 0.3 s at 30 ticks per second
        /// gives about 15 ticks, and the horizon only moves forward.
        /// </summary>
        public void SetIgnoreTimeForRoundTrip(float additional_time_seconds = 0.3f)
        {
            float rtt = ClientMain.RTT_IN_SECONDS_with_margin;
            if (rtt < 0f)
            {
                rtt = 0f;
            }
            if (rtt > 2f)
            {
                rtt = 2f;
            }
            additional_time_seconds += rtt;
            if (additional_time_seconds < 0f)
            {
                additional_time_seconds = 0f;
            }
            int ticks_to_ignore_update = (int)(additional_time_seconds * Net.ServerEntitySendRate);
            if (ticks_to_ignore_update < 1)
            {
                ticks_to_ignore_update = 1;
            }
            if (ticks_to_ignore_update > MaxIgnoreLead)
            {
                ticks_to_ignore_update = MaxIgnoreLead;
            }
            ushort tip = (ushort)(Net.ServerTick + ticks_to_ignore_update);
            if (LiteEntitySystem.Utils.SequenceDiff(tip, lastUpdateTick) > 0)
            {
                lastUpdateTick = tip;
            }
        }
        /// <summary>
        /// Pending acks before their deadline mean ignore; expired ones are dropped. Then the diff
        /// is lastUpdateTick minus ServerTick in wrap-safe math: ServerTick - 1 gives -1, not
        /// ignored, while ServerTick + 12 gives 12, ignored.
        /// </summary>
        public bool IsIgnored()
        {
            // Before the horizon check below: a still-pending prediction is
            // ignored until its deadline passes.
            if (pendingAcks > 0)
            {
                if (Time.realtimeSinceStartupAsDouble < pendingAckDeadline)
                {
                    return true;
                }
                pendingAcks = 0;
            }
            int diff = LiteEntitySystem.Utils.SequenceDiff(lastUpdateTick, Net.ServerTick);
            // Signed horizon so tick wrap never reads a small diff as ignored forever.
            return diff >= 0 && diff <= MaxIgnoreLead;
        }

        /// <summary>
        /// Reports kind, id and resource; an unbound entity reports NULL_OBJ with whatever resource
        /// id it still holds.
        /// </summary>
        public override string ToString()
        {
            if (this == null)
            {
                return "SyncInfo(NULL)";
            }
            if (go == null)
            {
                string id = this.GetItemID();
                if (string.IsNullOrEmpty(id))
                {
                    return $"SyncInfo(NULL_OBJ, id: {syncId})";
                }
                return $"SyncInfo(NULL_OBJ, id: {syncId}, res: {id})";
            }
            return $"SyncInfo({(IsBuilding() ? "building" : IsItem() ? "item" : "UNKNOWN_TYPE")}, id: {syncId}, res: {this.GetItemID() ?? go.ToString()})";
        }
    }
}
