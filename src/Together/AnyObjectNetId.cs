using UnityEngine;

namespace Together;

/// <summary>The net id of any networked object (a body or a synced object), with what kind it is; zero is none.</summary>
public struct AnyObjectNetId : INetSerializeByMemcpy, System.IEquatable<AnyObjectNetId>
{
    public enum Kind : byte { None, Body, SyncObject }

    public Kind kind;
    public knetid netId;

    public AnyObjectNetId(Kind kind, knetid netId)
    {
        this.kind = kind;
        this.netId = netId;
    }

    /// <summary>The id of a networked object's GameObject; none for anything else.</summary>
    public static AnyObjectNetId GetNetId(Component c) => c == null ? default : GetNetIdFromGameObject(c.gameObject);

    public static AnyObjectNetId GetNetIdFromGameObject(GameObject go)
    {
        if (go == null) return default;
        Body body = go.GetComponentInParent<Body>();
        if (body != null && body.TryGetComponent(out NetBody nb)) return new AnyObjectNetId(Kind.Body, nb.netId);
        return default;
    }

    /// <summary>The GameObject the id names on this side, if it is here.</summary>
    public bool TryGetGameObject(out GameObject go)
    {
        go = null;
        if (kind == Kind.Body && NetBody.TryGetNetBodyFromId(netId, out NetBody nb) && nb.body != null) go = nb.body.gameObject;
        return go != null;
    }

    public bool Equals(AnyObjectNetId o) => kind == o.kind && netId.Equals(o.netId);
    public override bool Equals(object o) => o is AnyObjectNetId a && Equals(a);
    public override int GetHashCode() => (int)kind << 16 | netId.id;
    public override string ToString() => $"{kind}:{netId}";
}
