// Stand-in for the Unity engine's 2D physics module: gravity, rigidbodies, hinge joints and colliders keep what is set;
// queries (rays, overlaps) test the circle round each active collider's bounds. Nothing moves by itself.
using System;
using System.Linq;

namespace UnityEngine
{
    public static class Physics2D
    {
        public static Vector2 gravity { get; set; } = new Vector2(0f, -9.81f);

        static readonly System.Collections.Generic.HashSet<(int, int)> ignoredPairs = new System.Collections.Generic.HashSet<(int, int)>();
        static readonly System.Collections.Generic.HashSet<(int, int)> ignoredLayers = new System.Collections.Generic.HashSet<(int, int)>();

        // Every active collider of the scene whose layer the mask holds; each is read as the circle round its bounds.
        static System.Collections.Generic.IEnumerable<Collider2D> Colliders(int mask) =>
            Object.FindObjectsOfType<Collider2D>().Where(c => c.enabled && c.gameObject.activeInHierarchy && ((1 << c.gameObject.layer) & mask) != 0);

        static bool HitCircle(Vector2 origin, Vector2 dir, float distance, Collider2D c, out float along)
        {
            Vector2 centre = c.bounds.center;
            float radius = c.bounds.extents.magnitude;
            along = Mathf.Clamp(Vector2.Dot(centre - origin, dir), 0f, distance);
            return (origin + dir * along - centre).sqrMagnitude <= radius * radius;
        }

        public static RaycastHit2D[] RaycastAll(Vector2 origin, Vector2 direction, float distance = float.PositiveInfinity, int layerMask = ~0)
        {
            Vector2 dir = direction.normalized;
            var hits = new System.Collections.Generic.List<RaycastHit2D>();
            foreach (Collider2D c in Colliders(layerMask))
                if (HitCircle(origin, dir, distance, c, out float along))
                    hits.Add(new RaycastHit2D { collider = c, point = origin + dir * along, distance = along, normal = -dir });
            return hits.OrderBy(h => h.distance).ToArray();
        }

        public static RaycastHit2D Raycast(Vector2 origin, Vector2 direction, float distance = float.PositiveInfinity, int layerMask = ~0)
        {
            RaycastHit2D[] hits = RaycastAll(origin, direction, distance, layerMask);
            return hits.Length > 0 ? hits[0] : default;
        }

        public static RaycastHit2D[] LinecastAll(Vector2 start, Vector2 end, int layerMask = ~0) => RaycastAll(start, end - start, (end - start).magnitude, layerMask);
        public static RaycastHit2D Linecast(Vector2 start, Vector2 end, int layerMask = ~0) => Raycast(start, end - start, (end - start).magnitude, layerMask);

        public static Collider2D[] OverlapCircleAll(Vector2 point, float radius, int layerMask = ~0) =>
            Colliders(layerMask).Where(c => ((Vector2)c.bounds.center - point).magnitude <= radius + c.bounds.extents.magnitude).ToArray();

        public static int OverlapCircleNonAlloc(Vector2 point, float radius, Collider2D[] results, int layerMask = ~0)
        {
            Collider2D[] all = OverlapCircleAll(point, radius, layerMask);
            int n = Mathf.Min(all.Length, results.Length);
            Array.Copy(all, results, n);
            return n;
        }

        public static Collider2D[] OverlapAreaAll(Vector2 pointA, Vector2 pointB, int layerMask = ~0)
        {
            Vector2 min = Vector2.Min(pointA, pointB), max = Vector2.Max(pointA, pointB);
            return Colliders(layerMask).Where(c => c.bounds.center.x >= min.x && c.bounds.center.x <= max.x && c.bounds.center.y >= min.y && c.bounds.center.y <= max.y).ToArray();
        }

        public static Collider2D OverlapPoint(Vector2 point, int layerMask = ~0) =>
            Colliders(layerMask).FirstOrDefault(c => ((Vector2)c.bounds.center - point).magnitude <= c.bounds.extents.magnitude);

        static (int, int) Pair(Object a, Object b) { int x = a.GetInstanceID(), y = b.GetInstanceID(); return x < y ? (x, y) : (y, x); }
        public static void IgnoreCollision(Collider2D collider1, Collider2D collider2, bool ignore = true)
        {
            if (ignore) ignoredPairs.Add(Pair(collider1, collider2)); else ignoredPairs.Remove(Pair(collider1, collider2));
        }
        public static bool GetIgnoreCollision(Collider2D collider1, Collider2D collider2) => ignoredPairs.Contains(Pair(collider1, collider2));
        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true)
        {
            var key = layer1 < layer2 ? (layer1, layer2) : (layer2, layer1);
            if (ignore) ignoredLayers.Add(key); else ignoredLayers.Remove(key);
        }
        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => ignoredLayers.Contains(layer1 < layer2 ? (layer1, layer2) : (layer2, layer1));
        public static ColliderDistance2D Distance(Collider2D colliderA, Collider2D colliderB)
        {
            float d = ((Vector2)colliderA.bounds.center - (Vector2)colliderB.bounds.center).magnitude - colliderA.bounds.extents.magnitude - colliderB.bounds.extents.magnitude;
            return new ColliderDistance2D { distance = d, isOverlapped = d < 0f };
        }
    }

    public struct ColliderDistance2D
    {
        public float distance { get; set; }
        public bool isOverlapped { get; set; }
    }

    /// <summary>The layers by name: a fixed table of the game's layers.</summary>
    public struct LayerMask
    {
        static readonly string[] Names = { "Default", "TransparentFX", "Ignore Raycast", "Ground", "Water", "UI", "Body", "Limb", "Item", "Building", "Background" };
        public int value { get; set; }
        public static int NameToLayer(string layerName) => Array.IndexOf(Names, layerName);
        public static string LayerToName(int layer) => layer >= 0 && layer < Names.Length ? Names[layer] : "";
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames) { int l = NameToLayer(n); if (l >= 0) mask |= 1 << l; }
            return mask;
        }
        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int value) => new LayerMask { value = value };
    }

    public struct RaycastHit2D
    {
        public Collider2D collider { get; set; }
        public Vector2 point { get; set; }
        public Vector2 normal { get; set; }
        public float distance { get; set; }
        public float fraction { get; set; }
        public Transform transform => collider != null ? collider.transform : null;
        public Rigidbody2D rigidbody => collider != null ? collider.attachedRigidbody : null;
        public static implicit operator bool(RaycastHit2D hit) => hit.collider != null;
    }

    public struct ContactPoint2D
    {
        public Vector2 point { get; set; }
        public Vector2 normal { get; set; }
        public Collider2D collider { get; set; }
        public Collider2D otherCollider { get; set; }
        public Vector2 relativeVelocity { get; set; }
    }

    public struct ContactFilter2D
    {
        public LayerMask layerMask { get; set; }
        public bool useTriggers { get; set; }
    }

    public enum ForceMode2D { Force, Impulse }
    public enum RigidbodyType2D { Dynamic, Kinematic, Static }
    public enum CollisionDetectionMode2D { Discrete, Continuous }
    [Flags] public enum RigidbodyConstraints2D { None = 0, FreezePositionX = 1, FreezePositionY = 2, FreezePosition = 3, FreezeRotation = 4, FreezeAll = 7 }

    public class Rigidbody2D : Component
    {
        public RigidbodyType2D bodyType { get; set; }
        public bool isKinematic { get => bodyType == RigidbodyType2D.Kinematic; set => bodyType = value ? RigidbodyType2D.Kinematic : RigidbodyType2D.Dynamic; }
        public bool simulated { get; set; } = true;
        public float gravityScale { get; set; } = 1f;
        public CollisionDetectionMode2D collisionDetectionMode { get; set; }
        public RigidbodyConstraints2D constraints { get; set; }
        bool sleeping;
        public bool IsSleeping() => sleeping;
        public void Sleep() => sleeping = true;
        public void WakeUp() => sleeping = false;
        public void AddForce(Vector2 force, ForceMode2D mode = ForceMode2D.Force) { velocity += mode == ForceMode2D.Impulse ? force / mass : force / mass * Time.fixedDeltaTime; sleeping = false; }
        public void AddForceAtPosition(Vector2 force, Vector2 position, ForceMode2D mode = ForceMode2D.Force) => AddForce(force, mode);
        public void MovePosition(Vector2 position) => this.position = position;
        public Vector2 velocity { get; set; }
        public float angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public Vector2 position { get => transform.position; set => transform.position = value; }
    }

    public struct JointAngleLimits2D
    {
        public float min { get; set; }
        public float max { get; set; }
    }

    public class Joint2D : Behaviour
    {
        public Rigidbody2D connectedBody { get; set; }
    }

    public class HingeJoint2D : Joint2D
    {
        public bool useLimits { get; set; }
        public JointAngleLimits2D limits { get; set; }
        public float referenceAngle { get; set; }
        public bool useMotor { get; set; }
    }

    public class Collider2D : Behaviour
    {
        public Rigidbody2D attachedRigidbody => GetComponentInParent<Rigidbody2D>();
        public bool isTrigger { get; set; }
        public Vector2 offset { get; set; }
        protected virtual Vector2 Extents => new Vector2(0.5f, 0.5f);
        public Bounds bounds => new Bounds((Vector3)((Vector2)transform.position + offset), (Vector3)(Extents * 2f));
        public int OverlapCollider(ContactFilter2D contactFilter, Collider2D[] results)
        {
            int mask = contactFilter.layerMask.value == 0 ? ~0 : contactFilter.layerMask.value;
            int n = 0;
            foreach (Collider2D c in Physics2D.OverlapCircleAll(bounds.center, bounds.extents.magnitude, mask))
            {
                if (c == this || (!contactFilter.useTriggers && c.isTrigger)) continue;
                if (n >= results.Length) break;
                results[n++] = c;
            }
            return n;
        }
    }

    public class CircleCollider2D : Collider2D
    {
        public float radius { get; set; } = 0.5f;
        protected override Vector2 Extents => new Vector2(radius, radius) * 0.7071f;
    }

    public class BoxCollider2D : Collider2D
    {
        public Vector2 size { get; set; } = Vector2.one;
        protected override Vector2 Extents => size / 2f;
    }

    public class CapsuleCollider2D : Collider2D
    {
        public Vector2 size { get; set; } = Vector2.one;
        protected override Vector2 Extents => size / 2f;
    }

    /// <summary>A contact between two colliders, as the game's collision messages receive it.</summary>
    public class Collision2D
    {
        public Collider2D collider;
        public Collider2D otherCollider;
        public Vector2 relativeVelocity;
        public ContactPoint2D[] contacts = new ContactPoint2D[0];
        public int contactCount => contacts.Length;
        public ContactPoint2D GetContact(int index) => contacts[index];
        public GameObject gameObject => collider != null ? collider.gameObject : null;
        public Transform transform => collider != null ? collider.transform : null;
        public Rigidbody2D rigidbody => collider != null ? collider.attachedRigidbody : null;
    }
}
