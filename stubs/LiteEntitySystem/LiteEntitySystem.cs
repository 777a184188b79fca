// Replacement of the entity library LiteEntitySystem: only the members the mod calls, doing real replication
// over the mod's own transport. The server owns every entity; each server tick it writes the sync vars of
// every entity and sends each player the entities whose bytes changed since that player's last state, as one
// packet through the player's AbstractNetPeer (first byte 224, the header the mod's receivers route by).
// Clients queue the states by tick (_readyStates), take the next one as _stateB, and commit it to _stateA:
// ReadDiff writes the values into the entities, ExecuteSyncCalls runs the BindOnChange callbacks.
// Controllers (HumanControllerLogic) live on the server and on their owner; the owner sends its pending
// input each tick, the server hands it to the controller as CurrentInput.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using LiteEntitySystem.Internal;
using LiteEntitySystem.Transport;

namespace LiteEntitySystem
{
    [Flags]
    public enum SyncFlags : ushort
    {
        None = 0,
        Interpolated = 1,
        LagCompensated = 2,
        OnlyForOwner = 4,
        OnlyForOtherPlayers = 8,
        AlwaysRollback = 16,
        NeverRollBack = 32,
        SyncGroup1 = 64,
        SyncGroup2 = 128,
        SyncGroup3 = 256,
        SyncGroup4 = 512,
        SyncGroup5 = 1024,
    }

    [Flags]
    public enum SyncGroup : byte
    {
        None = 0,
        SyncGroup1 = 1,
        SyncGroup2 = 2,
        SyncGroup3 = 4,
        SyncGroup4 = 8,
        SyncGroup5 = 16,
        All = 31,
    }

    [Flags]
    public enum EntityFlags
    {
        None = 0,
        UpdateOnClient = 1,
    }

    [Flags]
    public enum BindOnChangeFlags
    {
        ExecuteOnSync = 1,
        ExecuteOnPrediction = 2,
        ExecuteOnNew = 4,
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class SyncVarFlagsAttribute : Attribute
    {
        /// <summary>
        /// The flags are ignored in this stub, so Interpolated, OnlyForOwner, OnlyForOtherPlayers,
        /// the rollback flags and the sync groups have no effect here: every var goes to every
        /// player the entity is sent to, and it takes its new value as soon as a state commits. The
        /// library keeps these flags and acts on them.
        /// </summary>
        public SyncVarFlagsAttribute(SyncFlags flags) { }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class EntityFlagsAttribute : Attribute
    {
        public readonly EntityFlags Flags;
        public EntityFlagsAttribute(EntityFlags flags) { Flags = flags; }
    }

    public interface ILogger
    {
        void Log(string log);
        void LogError(string log);
        void LogWarning(string log);
    }

    public static class Logger
    {
        public static ILogger LoggerImpl;
        internal static void Error(string s) => LoggerImpl?.LogError(s);
    }

    /// <summary>A rotation in degrees, sent as a float.</summary>
    public struct FloatAngle : IEquatable<FloatAngle>
    {
        public float Value;
        public FloatAngle(float value) { Value = value; }
        public static implicit operator FloatAngle(float f) => new FloatAngle(f);
        public static implicit operator float(FloatAngle a) => a.Value;
        public bool Equals(FloatAngle o) => Value.Equals(o.Value);
        public override bool Equals(object o) => o is FloatAngle a && Equals(a);
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        public float Degrees => Value;
        /// <summary>Brings the angle into [-180, 180).</summary>
        public void Normalize() { Value = ((Value + 180f) % 360f + 360f) % 360f - 180f; }
    }

    public static class Utils
    {
        /// <summary>How far newer is ahead of older, across the wrap of the 16-bit sequence.</summary>
        public static int SequenceDiff(ushort newer, ushort older) => (short)(newer - older);
    }

    /// <summary>Anything an entity syncs besides its plain vars: written and read as bytes.</summary>
    public abstract class SyncableField
    {
        internal Action<object> changed;
        internal abstract void Write(List<byte> to);
        internal abstract bool Read(byte[] from, ref int pos);
    }

    /// <summary>
    /// A synced value held in a field of an entity. The entity numbers its vars as it is built, so
    /// BindOnChange finds the var a ref points at by that number.
    /// </summary>
    public struct SyncVar<T> where T : unmanaged
    {
        internal T _value;
        internal T _previous;
        internal ushort _fieldId;

        public T Value
        {
            get => _value;
            set => _value = value;
        }

        /// <summary>The value between the last two received states (the latest on the server).</summary>
        public T InterpolatedValue => _value;

        public static implicit operator T(SyncVar<T> sv) => sv._value;
        public override string ToString() => _value.ToString();
    }

    public class SyncString : SyncableField
    {
        private string _value = string.Empty;
        public event Action<string> ValueChanged;

        public string Value
        {
            get => _value;
            set => _value = value ?? string.Empty;
        }

        internal override void Write(List<byte> to)
        {
            byte[] b = System.Text.Encoding.UTF8.GetBytes(_value);
            to.Add((byte)(b.Length & 255));
            to.Add((byte)(b.Length >> 8));
            to.AddRange(b);
        }

        internal override bool Read(byte[] from, ref int pos)
        {
            int len = from[pos] | (from[pos + 1] << 8);
            string s = System.Text.Encoding.UTF8.GetString(from, pos + 2, len);
            pos += 2 + len;
            if (s == _value) return false;
            string old = _value;
            _value = s;
            ValueChanged?.Invoke(old);
            return true;
        }

        public override string ToString() => _value;
    }

    public class SyncList<T> : SyncableField where T : unmanaged
    {
        private readonly List<T> _items = new List<T>();
        public int Count => _items.Count;
        public T this[int i] { get => _items[i]; set => _items[i] = value; }
        public void Add(T item) => _items.Add(item);
        public void Clear() => _items.Clear();
        public void RemoveAt(int i) => _items.RemoveAt(i);

        internal override void Write(List<byte> to)
        {
            to.Add((byte)(_items.Count & 255));
            to.Add((byte)(_items.Count >> 8));
            foreach (T item in _items) Bytes.Add(to, item);
        }

        internal override bool Read(byte[] from, ref int pos)
        {
            int n = from[pos] | (from[pos + 1] << 8);
            pos += 2;
            bool changed = n != _items.Count;
            var read = new List<T>(n);
            for (int i = 0; i < n; i++)
            {
                T item = Bytes.Get<T>(from, ref pos);
                if (!changed && !EqualityComparer<T>.Default.Equals(item, _items[i])) changed = true;
                read.Add(item);
            }
            if (changed) { _items.Clear(); _items.AddRange(read); }
            return changed;
        }
    }

    public delegate T EntityConstructor<out T>(EntityParams entityParams) where T : InternalEntity;

    /// <summary>What the entity constructors receive: who builds it, under which id.</summary>
    public readonly struct EntityParams
    {
        public readonly ushort Id;
        public readonly ushort ClassId;
        public readonly byte Version;
        public readonly EntityManager EntityManager;

        internal EntityParams(ushort id, ushort classId, byte version, EntityManager manager)
        {
            Id = id; ClassId = classId; Version = version; EntityManager = manager;
        }
    }

    /// <summary>Binds the callbacks an entity wants when a synced var changes on a client.</summary>
    public ref struct RPCRegistrator
    {
        public void BindOnChange<TEntity, T>(TEntity self, ref SyncVar<T> syncVar, Action<T> onChangedAction, BindOnChangeFlags flags = BindOnChangeFlags.ExecuteOnSync)
            where TEntity : InternalEntity where T : unmanaged
        {
            // Only the action is used here. The flags are stored but never read, so ExecuteOnNew
            // and ExecuteOnPrediction do nothing in this stub. A callback runs only when a
            // committed state changes a var of an entity that already existed, because ReadDiff
            // passes no call list when it builds a new entity. In the library, ExecuteOnNew also
            // runs the callback when the entity is created.
            self.BindVar(syncVar._fieldId, old => onChangedAction((T)old), flags);
        }
    }

    public class RegisteredTypeInfo
    {
        public readonly ushort ClassId;
        public readonly string Name;
        public readonly EntityConstructor<InternalEntity> Constructor;

        public RegisteredTypeInfo(ushort classId, string name, EntityConstructor<InternalEntity> constructor)
        {
            ClassId = classId; Name = name; Constructor = constructor;
        }
    }

    public static class EntityClassInfo<T>
    {
        public static ushort ClassId;
    }

    /// <summary>The entity classes both ends know, by class id.</summary>
    public abstract class EntityTypesMap
    {
        protected readonly Dictionary<Type, RegisteredTypeInfo> RegisteredTypes = new Dictionary<Type, RegisteredTypeInfo>();
        protected ushort MaxId;

        internal RegisteredTypeInfo Find(ushort classId)
        {
            foreach (var info in RegisteredTypes.Values)
                if (info.ClassId == classId) return info;
            return null;
        }
    }

    /// <summary>A player connected to the server, with the peer its packets go through.</summary>
    public class NetPlayer
    {
        public readonly byte Id;
        public readonly AbstractNetPeer Peer;
        internal readonly Dictionary<ushort, byte[]> sent = new Dictionary<ushort, byte[]>();

        internal NetPlayer(AbstractNetPeer peer, byte id) { Peer = peer; Id = id; }
        public override string ToString() => "NetPlayer " + Id;
    }

    public enum NetworkMode { Client, Server }

    /// <summary>Base of the server's and the client's entity managers.</summary>
    public abstract class EntityManager
    {
        public const byte ServerPlayerId = 0;
        public const byte HeaderByte = 224;
        public const byte PacketState = 1;
        public const byte PacketInput = 2;

        protected readonly EntityTypesMap TypesMap;
        protected readonly Dictionary<ushort, InternalEntity> EntitiesDict = new Dictionary<ushort, InternalEntity>();
        protected readonly List<InternalEntity> EntitiesList = new List<InternalEntity>();

        public readonly NetworkMode Mode;
        public bool IsServer => Mode == NetworkMode.Server;
        public bool IsClient => Mode == NetworkMode.Client;
        public abstract byte PlayerId { get; }
        public float DeltaTimeF { get; }
        public ushort Tick { get; protected set; }
        public IEnumerable<InternalEntity> AllEntities => EntitiesList;

        private readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
        private double accumulated;
        private long lastTicks;

        protected EntityManager(EntityTypesMap typesMap, NetworkMode mode, byte framesPerSecond)
        {
            TypesMap = typesMap;
            Mode = mode;
            DeltaTimeF = 1f / framesPerSecond;
        }

        public bool TryGetEntityById<T>(ushort id, out T entity) where T : InternalEntity
        {
            entity = EntitiesDict.TryGetValue(id, out var e) ? e as T : null;
            return entity != null;
        }

        public T GetEntityById<T>(ushort id) where T : InternalEntity
        {
            TryGetEntityById(id, out T e);
            return e;
        }

        internal InternalEntity Construct(ushort id, ushort classId, byte version)
        {
            RegisteredTypeInfo info = TypesMap.Find(classId);
            if (info == null) { Logger.Error("unknown entity class " + classId); return null; }
            InternalEntity e = info.Constructor(new EntityParams(id, classId, version, this));
            EntitiesDict[id] = e;
            EntitiesList.Add(e);
            var r = new RPCRegistrator();
            e.CallRegisterRPC(ref r);
            return e;
        }

        internal void Remove(InternalEntity e)
        {
            EntitiesDict.Remove(e.Id);
            EntitiesList.Remove(e);
        }

        /// <summary>Runs the fixed ticks the time since the last call holds (at most 5), then the visual update.</summary>
        public virtual void Update()
        {
            long now = clock.ElapsedTicks;
            accumulated += (now - lastTicks) / (double)System.Diagnostics.Stopwatch.Frequency;
            lastTicks = now;
            int n = 0;
            while (accumulated >= DeltaTimeF && n < 5)
            {
                accumulated -= DeltaTimeF;
                Tick++;
                OnLogicTick();
                n++;
            }
            if (accumulated > DeltaTimeF) accumulated = 0;
            foreach (var e in EntitiesList.ToArray())
                if (!e.IsDestroyed) e.CallVisualUpdate();
        }

        protected abstract void OnLogicTick();

        internal static ushort SeqDiff(ushort a, ushort b) => (ushort)(a - b);
    }

    public sealed class ServerEntityManager : EntityManager
    {
        private readonly NetPlayer[] players = new NetPlayer[256];
        private ushort nextId = 1;
        private byte sendRate;
        public override byte PlayerId => ServerPlayerId;

        private ServerEntityManager(EntityTypesMap typesMap, byte framesPerSecond, byte sendRate)
            : base(typesMap, NetworkMode.Server, framesPerSecond)
        {
            this.sendRate = sendRate;
        }

        public static ServerEntityManager Create(EntityTypesMap typesMap, byte framesPerSecond = 30, byte sendRate = 1)
            => new ServerEntityManager(typesMap, framesPerSecond, sendRate);

        public NetPlayer AddPlayer(AbstractNetPeer peer)
        {
            for (int i = 1; i < 255; i++)
            {
                if (players[i] != null) continue;
                var p = new NetPlayer(peer, (byte)i);
                players[i] = p;
                return p;
            }
            return null;
        }

        public NetPlayer GetPlayer(byte id) => players[id];

        /// <summary>Drops a player and destroys every entity it owns.</summary>
        public bool RemovePlayer(NetPlayer player)
        {
            if (player == null || players[player.Id] != player) return false;
            players[player.Id] = null;
            foreach (var e in EntitiesList.ToArray())
                if (e.OwnerId == player.Id && !e.IsDestroyed) e.Destroy();
            return true;
        }

        public T AddEntity<T>(Action<T> initMethod = null) where T : InternalEntity
        {
            ushort id = nextId++;
            var e = (T)Construct(id, EntityClassInfo<T>.ClassId, 1);
            initMethod?.Invoke(e);
            e.CallConstructed();
            return e;
        }

        public T AddEntity<T>(EntityLogic parent, Action<T> initMethod = null) where T : EntityLogic
        {
            return AddEntity<T>(e =>
            {
                e.ParentId = parent.Id;
                e.OwnerId = parent.OwnerId;
                initMethod?.Invoke(e);
            });
        }

        public T AddController<T>(NetPlayer owner, PawnLogic pawn, Action<T> initMethod = null) where T : ControllerLogic
        {
            pawn.OwnerId = owner.Id;
            return AddEntity<T>(c =>
            {
                c.OwnerId = owner.Id;
                c.ControlledId = pawn.Id;
                initMethod?.Invoke(c);
            });
        }

        /// <summary>A client's packet: its input for its controllers.</summary>
        public void Deserialize(NetPlayer player, ReadOnlySpan<byte> data)
        {
            if (data.Length < 4 || data[0] != HeaderByte || data[1] != PacketInput) return;
            byte[] b = data.ToArray();
            int pos = 2;
            pos += 2; // past the client's tick
            while (pos + 4 <= b.Length)
            {
                ushort id = (ushort)(b[pos] | (b[pos + 1] << 8));
                int len = b[pos + 2] | (b[pos + 3] << 8);
                pos += 4;
                if (pos + len > b.Length) return;
                if (EntitiesDict.TryGetValue(id, out var e) && e is ControllerLogic c && c.OwnerId == player.Id)
                    c.ReadInput(b, pos, len);
                pos += len;
            }
        }

        public void Deserialize(NetPlayer player, byte[] data) => Deserialize(player, new ReadOnlySpan<byte>(data));

        protected override void OnLogicTick()
        {
            foreach (var e in EntitiesList.ToArray())
            {
                if (e.IsDestroyed) continue;
                if (e is ControllerLogic c) c.CallBeforeControlledUpdate();
                e.CallUpdate();
            }
            if (sendRate == 0 || Tick % sendRate == 0) Send();
        }

        /// <summary>Sends each player the entities whose state changed since it last heard of them, and the destroyed ones.</summary>
        private void Send()
        {
            var states = new Dictionary<ushort, byte[]>();
            foreach (var e in EntitiesList)
                if (!e.IsDestroyed) states[e.Id] = e.WriteState();
            foreach (NetPlayer p in players)
            {
                if (p == null) continue;
                var packet = new List<byte> { HeaderByte, PacketState, (byte)(Tick & 255), (byte)(Tick >> 8) };
                int count = 0;
                foreach (var e in EntitiesList)
                {
                    if (e.IsDestroyed || !e.SendsTo(p.Id) || !SendsNow(e, p)) continue;
                    byte[] s = states[e.Id];
                    if (p.sent.TryGetValue(e.Id, out var last) && Bytes.Same(last, s)) continue;
                    p.sent[e.Id] = s;
                    packet.Add(1);
                    Bytes.Add(packet, e.Id);
                    Bytes.Add(packet, e.ClassId);
                    packet.Add(e.Version);
                    packet.Add(e.OwnerId);
                    Bytes.Add(packet, e.ParentId);
                    Bytes.Add(packet, (ushort)s.Length);
                    packet.AddRange(s);
                    count++;
                }
                foreach (ushort id in new List<ushort>(p.sent.Keys))
                {
                    if (EntitiesDict.TryGetValue(id, out var alive) && !alive.IsDestroyed && alive.SendsTo(p.Id)) continue;
                    p.sent.Remove(id);
                    packet.Add(2);
                    Bytes.Add(packet, id);
                    count++;
                }
                if (count == 0) continue;
                p.Peer.SendReliableOrdered(packet.ToArray());
                p.Peer.TriggerSend();
            }
        }

        /// <summary>Whether an entity's changed state goes to the player on this tick (always; the mod's rate cap patches it).</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static bool SendsNow(InternalEntity entity, NetPlayer player) => true;
    }

    public sealed class ClientEntityManager : EntityManager
    {
        /// <summary>One received server state: the entity records it holds, by tick.</summary>
        internal sealed class ServerStateData
        {
            public ushort Tick;
            public byte[] Data;
            internal readonly List<(byte kind, ushort id, ushort classId, byte version, byte owner, ushort parent, int pos, int len)> records = new();

            public void Preload(Dictionary<ushort, InternalEntity> entities)
            {
                records.Clear();
                int pos = 4;
                while (pos < Data.Length)
                {
                    byte kind = Data[pos++];
                    ushort id = (ushort)(Data[pos] | (Data[pos + 1] << 8));
                    pos += 2;
                    if (kind == 2) { records.Add((2, id, 0, 0, 0, 0, 0, 0)); continue; }
                    ushort classId = (ushort)(Data[pos] | (Data[pos + 1] << 8));
                    byte version = Data[pos + 2];
                    byte owner = Data[pos + 3];
                    ushort parent = (ushort)(Data[pos + 4] | (Data[pos + 5] << 8));
                    int len = Data[pos + 6] | (Data[pos + 7] << 8);
                    pos += 8;
                    records.Add((1, id, classId, version, owner, parent, pos, len));
                    pos += len;
                }
            }

            /// <summary>
            /// Empty in this stub: no remote calls are carried or run. The library runs the RPCs
            /// stored with each server state.
            /// </summary>
            public void ExecuteRpcs(ushort prevTick, RPCExecuteMode mode) { }
        }

        internal enum RPCExecuteMode { OnNextState, FirstSync, BetweenStates }

        /// <summary>States waiting to be applied, smallest tick first.</summary>
        internal sealed class StateHeap
        {
            private readonly List<ServerStateData> items = new List<ServerStateData>();
            public int Count => items.Count;

            public void Add(ServerStateData s)
            {
                int i = 0;
                while (i < items.Count && SeqDiff(s.Tick, items[i].Tick) < 32768) i++;
                items.Insert(i, s);
            }

            public ServerStateData ExtractMin()
            {
                var s = items[0];
                items.RemoveAt(0);
                return s;
            }
        }

        private readonly byte localPlayerId;
        private readonly AbstractNetPeer peer;
        private readonly StateHeap _readyStates = new StateHeap();
        private readonly Queue<ServerStateData> _statesPool = new Queue<ServerStateData>();
        private ServerStateData _stateA;
        private ServerStateData _stateB;
        private float _remoteInterpolationTimer;
        private float _remoteInterpolationTotalTime;
        private float _remoteLerpFactor;
        private readonly HashSet<InternalEntity> _changedEntities = new HashSet<InternalEntity>();
        private readonly List<(InternalEntity entity, ushort field, object old)> pendingCalls = new();

        public override byte PlayerId => localPlayerId;
        public ushort ServerTick { get; private set; }

        private ClientEntityManager(EntityTypesMap typesMap, AbstractNetPeer peer, byte localPlayerId, byte framesPerSecond)
            : base(typesMap, NetworkMode.Client, framesPerSecond)
        {
            this.peer = peer;
            this.localPlayerId = localPlayerId;
        }

        public static ClientEntityManager Create(EntityTypesMap typesMap, AbstractNetPeer peer, byte localPlayerId, byte framesPerSecond = 30)
            => new ClientEntityManager(typesMap, peer, localPlayerId, framesPerSecond);

        /// <summary>A server packet: a state to apply at its tick.</summary>
        public bool Deserialize(ReadOnlySpan<byte> data)
        {
            if (data.Length < 4 || data[0] != HeaderByte || data[1] != PacketState) return false;
            ServerStateData s = _statesPool.Count > 0 ? _statesPool.Dequeue() : new ServerStateData();
            s.Data = data.ToArray();
            s.Tick = (ushort)(s.Data[2] | (s.Data[3] << 8));
            _readyStates.Add(s);
            return true;
        }

        public bool Deserialize(byte[] data) => Deserialize(new ReadOnlySpan<byte>(data));

        public override void Update()
        {
            while (_readyStates.Count > 0)
            {
                ServerStateData next = _readyStates.ExtractMin();
                next.Preload(EntitiesDict);
                if (_stateB != null) Commit(_stateB);
                _stateB = next;
            }
            if (_stateB != null)
            {
                Commit(_stateB);
                _stateB = null;
                _remoteInterpolationTimer = 0f;
                _remoteInterpolationTotalTime = DeltaTimeF;
            }
            _remoteInterpolationTimer += DeltaTimeF;
            // Nothing in this stub reads _remoteLerpFactor, so vars jump straight to each
            // committed value. The library moves Interpolated vars smoothly between the last two
            // received states.
            _remoteLerpFactor = _remoteInterpolationTotalTime > 0 ? Math.Min(1f, _remoteInterpolationTimer / _remoteInterpolationTotalTime) : 1f;
            base.Update();
        }

        private void Commit(ServerStateData state)
        {
            ushort prevTick = _stateA != null ? _stateA.Tick : (ushort)0;
            if (_stateA != null && _stateA != state) _statesPool.Enqueue(_stateA);
            _stateA = state;
            ServerTick = state.Tick;
            _changedEntities.Clear();
            state.ExecuteRpcs(prevTick, RPCExecuteMode.OnNextState);
            ReadDiff();
            ExecuteSyncCalls(state);
        }

        /// <summary>Writes _stateA into the entities: builds new ones, updates vars, destroys removed ones.</summary>
        private void ReadDiff()
        {
            var created = new List<InternalEntity>();
            foreach (var r in _stateA.records)
            {
                EntitiesDict.TryGetValue(r.id, out var e);
                if (r.kind == 2)
                {
                    if (e != null && !e.IsDestroyed) e.Destroy();
                    continue;
                }
                if (e != null && (e.ClassId != r.classId || e.Version != r.version))
                {
                    e.Destroy();
                    e = null;
                }
                if (e == null)
                {
                    e = Construct(r.id, r.classId, r.version);
                    if (e == null) continue;
                    e.OwnerId = r.owner;
                    e.ParentId = r.parent;
                    e.ReadState(_stateA.Data, r.pos, r.len, null);
                    created.Add(e);
                    continue;
                }
                e.OwnerId = r.owner;
                e.ParentId = r.parent;
                e.ReadState(_stateA.Data, r.pos, r.len, pendingCalls);
                _changedEntities.Add(e);
            }
            foreach (var e in created) e.CallConstructed();
        }

        private void ExecuteSyncCalls(ServerStateData state)
        {
            var calls = pendingCalls.ToArray();
            pendingCalls.Clear();
            foreach (var (entity, field, old) in calls)
                if (!entity.IsDestroyed) entity.CallOnChange(field, old);
        }

        protected override void OnLogicTick()
        {
            var packet = new List<byte> { HeaderByte, PacketInput, (byte)(ServerTick & 255), (byte)(ServerTick >> 8) };
            bool any = false;
            foreach (var e in EntitiesList.ToArray())
            {
                if (e.IsDestroyed) continue;
                if (e is ControllerLogic c && c.OwnerId == localPlayerId)
                {
                    c.CallBeforeControlledUpdate();
                    byte[] input = c.WriteInput();
                    Bytes.Add(packet, c.Id);
                    Bytes.Add(packet, (ushort)input.Length);
                    packet.AddRange(input);
                    any = true;
                }
                if (e.UpdatesOnClient || e is ControllerLogic) e.CallUpdate();
            }
            if (any)
            {
                peer?.SendUnreliable(packet.ToArray());
                peer?.TriggerSend();
            }
        }
    }

    /// <summary>An entity: its synced vars, its owner and parent, and the calls its manager makes.</summary>
    public abstract class EntityLogic : InternalEntity
    {
        protected EntityLogic(EntityParams entityParams) : base(entityParams) { }

        public T GetParent<T>() where T : EntityLogic
            => ParentId != 0 && EntityManager.TryGetEntityById(ParentId, out T p) ? p : null;

        /// <summary>
        /// In this stub enabledGroups keeps its initial All, since nothing here changes it, so this
        /// is true for every group. The library lets the server switch sync groups per player and
        /// then calls OnSyncGroupsChanged.
        /// </summary>
        public bool IsSyncGroupEnabled(SyncGroup group) => (enabledGroups & group) == group;

        protected virtual void OnSyncGroupsChanged(SyncGroup enabledGroups) { }
        /// <summary>
        /// Never called in this stub, which does no lag compensation. The library calls these hooks
        /// around its lag-compensated checks.
        /// </summary>
        protected virtual void OnLagCompensationStart() { }
        protected virtual void OnLagCompensationEnd() { }
        protected virtual void OnLateConstructed() { }

        internal override void CallConstructed()
        {
            base.CallConstructed();
            OnLateConstructed();
        }
    }

    /// <summary>An entity a player can control through a controller.</summary>
    public abstract class PawnLogic : EntityLogic
    {
        protected PawnLogic(EntityParams entityParams) : base(entityParams) { }
    }

    /// <summary>An entity the server predicts for its owner; replicated like any other here.</summary>
    public abstract class PredictableEntityLogic : EntityLogic
    {
        protected PredictableEntityLogic(EntityParams entityParams) : base(entityParams) { }
    }

    /// <summary>A controller: lives on the server and on its owner, and names the pawn it drives.</summary>
    public abstract class ControllerLogic : InternalEntity
    {
        internal ushort ControlledId;
        protected ControllerLogic(EntityParams entityParams) : base(entityParams) { }

        internal override bool SendsTo(byte player) => player == OwnerId;
        internal override void WriteHeader(List<byte> to) => Bytes.Add(to, ControlledId);
        internal override void ReadHeader(byte[] from, ref int pos) { ControlledId = (ushort)(from[pos] | (from[pos + 1] << 8)); pos += 2; }

        internal virtual void CallBeforeControlledUpdate() { }
        internal virtual byte[] WriteInput() => Array.Empty<byte>();
        internal virtual void ReadInput(byte[] from, int pos, int len) { }
    }

    /// <summary>Controls a pawn with input: the owner fills its pending input, the server receives it as CurrentInput.</summary>
    public abstract class HumanControllerLogic<TInput, TEntity> : ControllerLogic
        where TInput : unmanaged where TEntity : PawnLogic
    {
        private TInput _pendingInput;
        private TInput _currentInput;

        protected HumanControllerLogic(EntityParams entityParams) : base(entityParams) { }

        public TEntity ControlledEntity => EntityManager.TryGetEntityById(ControlledId, out TEntity e) && !e.IsDestroyed ? e : null;

        protected ref TInput CurrentInput => ref _currentInput;

        public ref TInput ModifyPendingInput() => ref _pendingInput;

        protected virtual void BeforeControlledUpdate() { }

        internal override void CallBeforeControlledUpdate()
        {
            if (EntityManager.IsClient) _currentInput = _pendingInput;
            BeforeControlledUpdate();
        }

        internal override byte[] WriteInput()
        {
            var b = new List<byte>();
            Bytes.Add(b, _pendingInput);
            return b.ToArray();
        }

        internal override void ReadInput(byte[] from, int pos, int len)
        {
            if (len != Unsafe.SizeOf<TInput>()) return;
            _currentInput = Bytes.Get<TInput>(from, ref pos);
        }
    }
}

namespace LiteEntitySystem.Internal
{
    /// <summary>The part of an entity the managers use: id, owner, parent, vars and lifecycle.</summary>
    public abstract class InternalEntity
    {
        public readonly ushort Id;
        public readonly ushort ClassId;
        public readonly byte Version;
        public readonly EntityManager EntityManager;
        public byte OwnerId { get; internal set; }
        public ushort ParentId { get; internal set; }
        public bool IsDestroyed { get; private set; }
        internal SyncGroup enabledGroups = SyncGroup.All;

        public bool IsServer => EntityManager.IsServer;
        public bool IsClient => EntityManager.IsClient;
        public bool IsLocalControlled => OwnerId == EntityManager.PlayerId;
        internal bool UpdatesOnClient;

        private readonly List<object> vars = new List<object>();
        private readonly Dictionary<ushort, (Action<object> action, BindOnChangeFlags flags)> onChange = new();

        protected InternalEntity(EntityParams entityParams)
        {
            Id = entityParams.Id;
            ClassId = entityParams.ClassId;
            Version = entityParams.Version;
            EntityManager = entityParams.EntityManager;
            var flags = GetType().GetCustomAttribute<EntityFlagsAttribute>(true);
            UpdatesOnClient = flags != null && (flags.Flags & EntityFlags.UpdateOnClient) != 0;
            foreach (FieldInfo f in Fields(GetType()))
            {
                if (typeof(SyncableField).IsAssignableFrom(f.FieldType))
                {
                    vars.Add(f);
                    continue;
                }
                object boxed = f.GetValue(this);
                f.FieldType.GetField("_fieldId", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(boxed, (ushort)vars.Count);
                f.SetValue(this, boxed);
                vars.Add(f);
            }
        }

        private static readonly Dictionary<Type, List<FieldInfo>> fieldCache = new Dictionary<Type, List<FieldInfo>>();

        /// <summary>The synced fields of a class, base classes first, each in declaration order.</summary>
        private static List<FieldInfo> Fields(Type t)
        {
            lock (fieldCache)
            {
                if (fieldCache.TryGetValue(t, out var list)) return list;
                list = new List<FieldInfo>();
                if (t.BaseType != null && typeof(InternalEntity).IsAssignableFrom(t.BaseType)) list.AddRange(Fields(t.BaseType));
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    bool syncVar = f.FieldType.IsGenericType && f.FieldType.GetGenericTypeDefinition() == typeof(SyncVar<>);
                    if (syncVar || typeof(SyncableField).IsAssignableFrom(f.FieldType)) list.Add(f);
                }
                list.Sort((a, b) => a.DeclaringType == b.DeclaringType ? a.MetadataToken.CompareTo(b.MetadataToken) : 0);
                fieldCache[t] = list;
                return list;
            }
        }

        internal void BindVar(ushort fieldId, Action<object> action, BindOnChangeFlags flags) => onChange[fieldId] = (action, flags);

        internal void CallOnChange(ushort fieldId, object old)
        {
            if (onChange.TryGetValue(fieldId, out var c)) c.action(old);
        }

        internal virtual bool SendsTo(byte player) => true;
        internal virtual void WriteHeader(List<byte> to) { }
        internal virtual void ReadHeader(byte[] from, ref int pos) { }

        internal byte[] WriteState()
        {
            var b = new List<byte>();
            WriteHeader(b);
            foreach (FieldInfo f in vars.ConvertAll(v => (FieldInfo)v))
            {
                object v = f.GetValue(this);
                if (v is SyncableField sf) { sf.Write(b); continue; }
                Bytes.AddBoxedSyncVar(b, v);
            }
            return b.ToArray();
        }

        internal void ReadState(byte[] from, int pos, int len, List<(InternalEntity, ushort, object)> calls)
        {
            ReadHeader(from, ref pos);
            for (ushort i = 0; i < vars.Count; i++)
            {
                var f = (FieldInfo)vars[i];
                object v = f.GetValue(this);
                if (v is SyncableField sf)
                {
                    sf.Read(from, ref pos);
                    continue;
                }
                object old = Bytes.ReadBoxedSyncVar(v, from, ref pos, out bool changed);
                f.SetValue(this, v);
                if (changed && calls != null) calls.Add((this, i, old));
            }
        }

        internal void CallRegisterRPC(ref RPCRegistrator r) => RegisterRPC(ref r);
        internal virtual void CallConstructed() => OnConstructed();
        internal void CallUpdate() => Update();
        internal void CallVisualUpdate() => VisualUpdate();

        protected virtual void RegisterRPC(ref RPCRegistrator r) { }
        protected virtual void OnConstructed() { }
        protected virtual void OnDestroy() { }
        protected virtual void Update() { }
        protected virtual void VisualUpdate() { }

        /// <summary>Destroys the entity: on the server the clients drop it at their next state.</summary>
        public void Destroy()
        {
            if (IsDestroyed) return;
            IsDestroyed = true;
            EntityManager.Remove(this);
            OnDestroy();
        }
    }

    /// <summary>Copies unmanaged values to and from bytes.</summary>
    internal static class Bytes
    {
        public static void Add<T>(List<byte> to, T value) where T : unmanaged
        {
            var span = MemoryMarshal.AsBytes(MemoryMarshal.CreateReadOnlySpan(ref value, 1));
            foreach (byte b in span) to.Add(b);
        }

        public static T Get<T>(byte[] from, ref int pos) where T : unmanaged
        {
            T v = MemoryMarshal.Read<T>(new ReadOnlySpan<byte>(from, pos, Unsafe.SizeOf<T>()));
            pos += Unsafe.SizeOf<T>();
            return v;
        }

        public static bool Same(byte[] a, byte[] b) => new ReadOnlySpan<byte>(a).SequenceEqual(b);

        private static readonly Dictionary<Type, MethodInfo> writers = new Dictionary<Type, MethodInfo>();
        private static readonly Dictionary<Type, MethodInfo> readers = new Dictionary<Type, MethodInfo>();

        public static void AddBoxedSyncVar(List<byte> to, object syncVar)
        {
            Type t = syncVar.GetType();
            MethodInfo m;
            lock (writers)
                if (!writers.TryGetValue(t, out m))
                    writers[t] = m = typeof(Bytes).GetMethod(nameof(AddVar), BindingFlags.Static | BindingFlags.NonPublic).MakeGenericMethod(t.GetGenericArguments()[0]);
            m.Invoke(null, new object[] { to, syncVar });
        }

        public static object ReadBoxedSyncVar(object syncVar, byte[] from, ref int pos, out bool changed)
        {
            Type t = syncVar.GetType();
            MethodInfo m;
            lock (readers)
                if (!readers.TryGetValue(t, out m))
                    readers[t] = m = typeof(Bytes).GetMethod(nameof(ReadVar), BindingFlags.Static | BindingFlags.NonPublic).MakeGenericMethod(t.GetGenericArguments()[0]);
            var args = new object[] { syncVar, from, pos, false };
            object old = m.Invoke(null, args);
            pos = (int)args[2];
            changed = (bool)args[3];
            return old;
        }

        private static void AddVar<T>(List<byte> to, SyncVar<T> v) where T : unmanaged => Add(to, v._value);

        /// <summary>Reads a value into the boxed var; gives the value it held before.</summary>
        private static object ReadVar<T>(object boxed, byte[] from, ref int pos, out bool changed) where T : unmanaged
        {
            var v = (SyncVar<T>)boxed;
            T old = v._value;
            int start = pos;
            T read = Get<T>(from, ref pos);
            var oldBytes = MemoryMarshal.AsBytes(MemoryMarshal.CreateReadOnlySpan(ref old, 1));
            changed = !oldBytes.SequenceEqual(new ReadOnlySpan<byte>(from, start, pos - start));
            typeof(SyncVar<T>).GetField("_value", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(boxed, read);
            typeof(SyncVar<T>).GetField("_previous", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(boxed, old);
            return old;
        }
    }

    internal static class Unsafe
    {
        public static int SizeOf<T>() where T : unmanaged => MemoryMarshal.AsBytes(new ReadOnlySpan<T>(new T[1])).Length;
    }
}

namespace LiteEntitySystem.Transport
{
    /// <summary>The way an entity manager reaches one remote end: the mod implements it over its transport.</summary>
    public abstract class AbstractNetPeer
    {
        public abstract void TriggerSend();
        public abstract void SendReliableOrdered(ReadOnlySpan<byte> data);
        public abstract void SendUnreliable(ReadOnlySpan<byte> data);
        public abstract int GetMaxUnreliablePacketSize();
    }
}

namespace LiteEntitySystem.Extensions
{
}
