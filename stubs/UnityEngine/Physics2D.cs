// Stand-in for the Unity engine's 2D physics module: gravity, rigidbodies and hinge joints keep what is set;
// rays and overlaps test the enabled colliders' boxes. Nothing moves by itself.
using System;
using System.Linq;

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
                // Unity tests each collider's real shape, not its box, and by default skips the
                // Ignore Raycast layer, whereas a mask of -1 here includes it.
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
            // For boxes apart diagonally Unity gives the true gap; this gives the larger axis gap,
            // so gaps of 3 on x and 4 on y give 4, not 5.
            Bounds x = a.bounds, y = b.bounds;
            float dx = Mathf.Max(x.min.x - y.max.x, y.min.x - x.max.x);
            float dy = Mathf.Max(x.min.y - y.max.y, y.min.y - x.max.y);
            return new ColliderDistance2D { distance = Mathf.Max(dx, dy) };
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

        static System.Collections.Generic.IEnumerable<Collider2D> Colliders(int mask) =>
            Object.FindObjectsOfType<Collider2D>().Where(c => c.enabled && c.gameObject.activeInHierarchy && ((1 << c.gameObject.layer) & mask) != 0);

        // Where a ray enters a collider's box (slab test), if it does within the distance.
        internal static bool HitBox(Vector2 origin, Vector2 dir, float distance, Bounds b, out float along)
        {
            float tmin = 0f, tmax = distance;
            for (int axis = 0; axis < 2; axis++)
            {
                float o = axis == 0 ? origin.x : origin.y, d = axis == 0 ? dir.x : dir.y;
                float lo = axis == 0 ? b.min.x : b.min.y, hi = axis == 0 ? b.max.x : b.max.y;
                if (Mathf.Abs(d) < 1e-6f) { if (o < lo || o > hi) { along = 0f; return false; } continue; }
                float t1 = (lo - o) / d, t2 = (hi - o) / d;
                if (t1 > t2) { float t = t1; t1 = t2; t2 = t; }
                tmin = Mathf.Max(tmin, t1); tmax = Mathf.Min(tmax, t2);
                if (tmin > tmax) { along = 0f; return false; }
            }
            along = tmin;
            return true;
        }

        /// <summary>
        /// The default mask ~0 includes the Ignore Raycast layer, which Unity's default for 2D ray
        /// queries leaves out.
        /// </summary>
        public static RaycastHit2D[] RaycastAll(Vector2 origin, Vector2 direction, float distance = float.PositiveInfinity, int layerMask = ~0)
        {
            Vector2 dir = direction.normalized;
            var hits = new System.Collections.Generic.List<RaycastHit2D>();
            foreach (Collider2D c in Colliders(layerMask))
                if (HitBox(origin, dir, distance, c.bounds, out float along))
                    hits.Add(new RaycastHit2D { collider = c, point = origin + dir * along, distance = along });
            return hits.OrderBy(h => h.distance).ToArray();
        }

        public static RaycastHit2D Raycast(Vector2 origin, Vector2 direction, float distance = float.PositiveInfinity, int layerMask = ~0)
        {
            RaycastHit2D[] hits = RaycastAll(origin, direction, distance, layerMask);
            return hits.Length > 0 ? hits[0] : default;
        }

        public static RaycastHit2D[] LinecastAll(Vector2 start, Vector2 end, int layerMask = ~0) => RaycastAll(start, end - start, (end - start).magnitude, layerMask);
        public static RaycastHit2D Linecast(Vector2 start, Vector2 end, int layerMask = ~0) => Raycast(start, end - start, (end - start).magnitude, layerMask);
        public static int Linecast(Vector2 start, Vector2 end, ContactFilter2D contactFilter, System.Collections.Generic.List<RaycastHit2D> results)
        {
            // Unity filters by layerMask only when useLayerMask is set; here a nonzero mask is
            // applied even with useLayerMask false.
            int mask = contactFilter.useLayerMask || contactFilter.layerMask.value != 0 ? contactFilter.layerMask.value : ~0;
            results.Clear();
            results.AddRange(LinecastAll(start, end, mask).Where(h => contactFilter.useTriggers || !h.collider.isTrigger));
            return results.Count;
        }


        public static int OverlapCircleNonAlloc(Vector2 point, float radius, Collider2D[] results, int layerMask = ~0)
        {
            Collider2D[] all = OverlapCircleAll(point, radius, layerMask);
            int n = Mathf.Min(all.Length, results.Length);
            Array.Copy(all, results, n);
            return n;
        }


        static readonly System.Collections.Generic.HashSet<(int, int)> ignoredLayers = new System.Collections.Generic.HashSet<(int, int)>();
        /// <summary>
        /// Nothing here adds to ignoredLayers, so this always returns false; Unity returns true for
        /// layer pairs its collision matrix sets not to collide.
        /// </summary>
        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => ignoredLayers.Contains(layer1 < layer2 ? (layer1, layer2) : (layer2, layer1));
    }

    public class Rigidbody2D : Component
    {
        public Vector2 velocity { get; set; }
        public float angularVelocity { get; set; }
        public float rotation { get => transform.eulerAngles.z; set => transform.eulerAngles = new Vector3(0f, 0f, value); }
        public float mass { get; set; } = 1f;
        public float drag { get; set; }
        public Vector2 position { get => transform.position; set => transform.position = value; }
        public RigidbodyInterpolation2D interpolation { get; set; }
        /// <summary>
        /// Sweeps each of this body's colliders along the direction: the other colliders whose box the swept box
        /// touches within the distance, nearest first (a ray from the box's centre against their box grown by its size).
        /// </summary>
        public int Cast(Vector2 direction, RaycastHit2D[] results, float distance)
        {
            Vector2 dir = direction.normalized;
            var hits = new System.Collections.Generic.List<RaycastHit2D>();
            foreach (Collider2D own in GetComponentsInChildren<Collider2D>())
            {
                if (!own.enabled || own.attachedRigidbody != this) continue;
                Bounds box = own.bounds;
                foreach (Collider2D c in Object.FindObjectsOfType<Collider2D>())
                {
                    if (!c.enabled || !c.gameObject.activeInHierarchy || c.attachedRigidbody == this) continue;
                    var grown = new Bounds(c.bounds.center, c.bounds.size + box.size);
                    if (Physics2D.HitBox(box.center, dir, distance, grown, out float along))
                        hits.Add(new RaycastHit2D { collider = c, point = (Vector2)box.center + dir * along, distance = along });
                }
            }
            int n = Mathf.Min(hits.Count, results.Length);
            hits.OrderBy(h => h.distance).Take(n).ToArray().CopyTo(results, 0);
            return n;
        }
        public bool isKinematic { get; set; }
        public bool simulated { get; set; } = true;
        public float gravityScale { get; set; } = 1f;
        public RigidbodyType2D bodyType { get; set; }
        public CollisionDetectionMode2D collisionDetectionMode { get; set; }
        public RigidbodyConstraints2D constraints { get; set; }
        bool sleeping;
        public bool IsSleeping() => sleeping;
        public void WakeUp() => sleeping = false;
        /// <summary>
        /// Unity ignores forces on kinematic bodies and, in Force mode, changes velocity only at
        /// the next physics step; here velocity changes at once.
        /// </summary>
        public void AddForce(Vector2 force, ForceMode2D mode = ForceMode2D.Force) { velocity += mode == ForceMode2D.Impulse ? force / mass : force / mass * Time.fixedDeltaTime; sleeping = false; }
        /// <summary>
        /// position is ignored, so an off-centre push adds no spin; Unity also adds torque from the
        /// offset to the centre of mass.
        /// </summary>
        public void AddForceAtPosition(Vector2 force, Vector2 position, ForceMode2D mode = ForceMode2D.Force) => AddForce(force, mode);
        /// <summary>
        /// Unity moves the body during the next physics step; this sets the transform position at
        /// once.
        /// </summary>
        public void MovePosition(Vector2 position) => this.position = position;
    }

    public struct ColliderDistance2D
    {
        public float distance { get; set; }
        public bool isOverlapped => distance < 0f;
    }

    public enum RigidbodyType2D { Dynamic, Kinematic, Static }
    public enum ForceMode2D { Force, Impulse }
    public enum CollisionDetectionMode2D { Discrete, Continuous }
    [Flags] public enum RigidbodyConstraints2D { None = 0, FreezePositionX = 1, FreezePositionY = 2, FreezePosition = 3, FreezeRotation = 4, FreezeAll = 7 }
    public enum RigidbodyInterpolation2D { None, Interpolate, Extrapolate }

    public struct RaycastHit2D
    {
        public Collider2D collider { get; set; }
        public Vector2 point { get; set; }
        public float distance { get; set; }
        public Transform transform => collider != null ? collider.transform : null;
        public Rigidbody2D rigidbody => collider != null ? collider.attachedRigidbody : null;
        public static implicit operator bool(RaycastHit2D hit) => hit.collider != null;
    }

    public struct ContactPoint2D
    {
        public Vector2 point { get; set; }
        public Collider2D collider { get; set; }
        public Collider2D otherCollider { get; set; }
    }

    public struct ContactFilter2D
    {
        public LayerMask layerMask { get; set; }
        public bool useTriggers { get; set; }
        public bool useLayerMask { get; set; }
        public void SetLayerMask(LayerMask mask) { layerMask = mask; useLayerMask = true; }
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
        public Rigidbody2D rigidbody => collider != null ? collider.attachedRigidbody : null;
    }

    /// <summary>A 2D collider: the box of its GameObject, one unit around its position scaled by the transform.</summary>
    public class Collider2D : Behaviour
    {
        public Vector2 size { get; set; } = Vector2.one;
        public bool isTrigger { get; set; }
        public Rigidbody2D attachedRigidbody => GetComponentInParent<Rigidbody2D>();
        public int OverlapCollider(ContactFilter2D contactFilter, Collider2D[] results)
        {
            int mask = contactFilter.useLayerMask || contactFilter.layerMask.value != 0 ? contactFilter.layerMask.value : ~0;
            int n = 0;
            foreach (Collider2D c in Physics2D.OverlapAreaAll(bounds.min, bounds.max, mask))
            {
                if (c == this || (!contactFilter.useTriggers && c.isTrigger)) continue;
                if (n >= results.Length) break;
                results[n++] = c;
            }
            return n;
        }
        public Bounds bounds
        {
            get
            {
                Vector3 s = transform.lossyScale;
                // The box ignores the transform's rotation; Unity's bounds enclose the rotated
                // shape.
                return new Bounds(transform.position, new Vector3(size.x * Mathf.Abs(s.x), size.y * Mathf.Abs(s.y), 0f));
            }
        }
    }

    public class BoxCollider2D : Collider2D { }
    public class CircleCollider2D : Collider2D { public float radius { get => size.x / 2f; set => size = new Vector2(value * 2f, value * 2f); } }
    public class CapsuleCollider2D : Collider2D { }

    public struct LayerMask
    {
        public int value;
        static readonly string[] names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "Ground", "Body", "Item", "Limb", "Building" };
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
        public bool useMotor { get; set; }
    }
}
