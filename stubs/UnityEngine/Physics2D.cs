// Stand-in for the Unity engine's 2D physics module: gravity, rigidbodies and hinge joints keep what is set.
namespace UnityEngine
{
    public static class Physics2D
    {
        public static Vector2 gravity { get; set; } = new Vector2(0f, -9.81f);

        /// <summary>The enabled colliders on the mask's layers whose box lies within the radius of the point.</summary>
        public static Collider2D[] OverlapCircleAll(Vector2 point, float radius, int layerMask = -1)
        {
            var hits = new System.Collections.Generic.List<Collider2D>();
            foreach (Collider2D c in Object.FindObjectsOfType<Collider2D>())
            {
                if (!c.enabled || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
                Bounds b = c.bounds;
                float dx = Mathf.Max(0f, Mathf.Max(b.min.x - point.x, point.x - b.max.x));
                float dy = Mathf.Max(0f, Mathf.Max(b.min.y - point.y, point.y - b.max.y));
                if (dx * dx + dy * dy <= radius * radius) hits.Add(c);
            }
            return hits.ToArray();
        }

        public static Collider2D OverlapPoint(Vector2 point, int layerMask = -1)
        {
            Collider2D[] hits = OverlapCircleAll(point, 0f, layerMask);
            return hits.Length > 0 ? hits[0] : null;
        }

        /// <summary>No shapes are simulated: a ray hits nothing.</summary>
        public static RaycastHit2D Raycast(Vector2 origin, Vector2 direction, float distance, int layerMask) => default;

        static readonly System.Collections.Generic.HashSet<(Collider2D, Collider2D)> ignored = new System.Collections.Generic.HashSet<(Collider2D, Collider2D)>();

        public static void IgnoreCollision(Collider2D a, Collider2D b, bool ignore = true)
        {
            if (ignore) { ignored.Add((a, b)); ignored.Add((b, a)); }
            else { ignored.Remove((a, b)); ignored.Remove((b, a)); }
        }

        public static bool GetIgnoreCollision(Collider2D a, Collider2D b) => ignored.Contains((a, b));

        /// <summary>How far apart two colliders' boxes are (negative: they overlap).</summary>
        public static ColliderDistance2D Distance(Collider2D a, Collider2D b)
        {
            Bounds x = a.bounds, y = b.bounds;
            float dx = Mathf.Max(x.min.x - y.max.x, y.min.x - x.max.x);
            float dy = Mathf.Max(x.min.y - y.max.y, y.min.y - x.max.y);
            return new ColliderDistance2D { distance = Mathf.Max(dx, dy), isValid = true };
        }

        /// <summary>The enabled colliders on the mask's layers whose box touches the area between the corners.</summary>
        public static Collider2D[] OverlapAreaAll(Vector2 pointA, Vector2 pointB, int layerMask)
        {
            Vector2 min = Vector2.Min(pointA, pointB), max = Vector2.Max(pointA, pointB);
            var list = new System.Collections.Generic.List<Collider2D>();
            foreach (Collider2D c in Object.FindObjectsOfType<Collider2D>())
            {
                if (!c.enabled || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
                Bounds b = c.bounds;
                if (b.max.x >= min.x && b.min.x <= max.x && b.max.y >= min.y && b.min.y <= max.y) list.Add(c);
            }
            return list.ToArray();
        }
    }

    public class Rigidbody2D : Component
    {
        public Vector2 velocity { get; set; }
        public float angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public float drag { get; set; }
        public Vector2 position { get => transform.position; set => transform.position = value; }
        public RigidbodyInterpolation2D interpolation { get; set; }
        public bool IsSleeping() => false;
        /// <summary>No shapes are simulated: a cast hits nothing.</summary>
        public int Cast(Vector2 direction, RaycastHit2D[] results, float distance) => 0;
        public bool isKinematic { get; set; }
        public bool simulated { get; set; } = true;
        public float gravityScale { get; set; } = 1f;
        public RigidbodyType2D bodyType { get; set; }
    }

    public struct ColliderDistance2D
    {
        public float distance { get; set; }
        public bool isValid { get; set; }
        public bool isOverlapped => distance < 0f;
    }

    public enum RigidbodyType2D { Dynamic, Kinematic, Static }
    public enum RigidbodyInterpolation2D { None, Interpolate, Extrapolate }

    public struct RaycastHit2D
    {
        public Collider2D collider { get; set; }
        public Transform transform => collider != null ? collider.transform : null;
        public Vector2 point { get; set; }
    }

    /// <summary>A contact the physics engine reports to OnCollisionEnter2D.</summary>
    public class Collision2D
    {
        public Collider2D collider;
        public Vector2 relativeVelocity;
        public int contactCount;
    }

    /// <summary>A 2D collider: the box of its GameObject, one unit around its position scaled by the transform.</summary>
    public class Collider2D : Behaviour
    {
        public Vector2 size { get; set; } = Vector2.one;
        public bool isTrigger { get; set; }
        public Bounds bounds
        {
            get
            {
                Vector3 s = transform.lossyScale;
                return new Bounds(transform.position, new Vector3(size.x * Mathf.Abs(s.x), size.y * Mathf.Abs(s.y), 0f));
            }
        }
    }

    public class BoxCollider2D : Collider2D { }

    public struct LayerMask
    {
        public int value;
        static readonly string[] names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "Ground", "Body", "Item" };
        public static int NameToLayer(string name) => System.Array.IndexOf(names, name);
        public static int GetMask(params string[] layerNames)
        {
            int m = 0;
            foreach (string n in layerNames) { int i = NameToLayer(n); if (i >= 0) m |= 1 << i; }
            return m;
        }
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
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
    }
}
