// Stand-in for the Unity engine's 2D physics module: gravity, rigidbodies and hinge joints keep what is set.
namespace UnityEngine
{
    public static class Physics2D
    {
        public static Vector2 gravity { get; set; } = new Vector2(0f, -9.81f);

        /// <summary>The active colliders on the mask's layers whose object lies within the radius.</summary>
        public static Collider2D[] OverlapCircleAll(Vector2 point, float radius, int layerMask = -1)
        {
            var hits = new System.Collections.Generic.List<Collider2D>();
            foreach (Collider2D c in Object.FindObjectsOfType<Collider2D>())
                if (c.enabled && (layerMask & (1 << c.gameObject.layer)) != 0 && Vector2.Distance(c.transform.position, point) <= radius + c.radius)
                    hits.Add(c);
            return hits.ToArray();
        }

        public static Collider2D OverlapPoint(Vector2 point, int layerMask = -1)
        {
            Collider2D[] hits = OverlapCircleAll(point, 0f, layerMask);
            return hits.Length > 0 ? hits[0] : null;
        }

        /// <summary>No shapes are simulated: a ray hits nothing.</summary>
        public static RaycastHit2D Raycast(Vector2 origin, Vector2 direction, float distance, int layerMask) => default;
    }

    public enum RigidbodyType2D { Dynamic, Kinematic, Static }
    public enum RigidbodyInterpolation2D { None, Interpolate, Extrapolate }

    /// <summary>A collider: a circle of a radius around its object.</summary>
    public class Collider2D : Behaviour
    {
        public float radius = 0.5f;
        public Rigidbody2D attachedRigidbody => GetComponent<Rigidbody2D>();
    }

    public struct RaycastHit2D
    {
        public Collider2D collider { get; set; }
        public Transform transform => collider != null ? collider.transform : null;
        public Vector2 point { get; set; }
    }

    /// <summary>Named layers; a mask has one bit per layer.</summary>
    public struct LayerMask
    {
        static readonly string[] names = { "Default", "TransparentFX", "Ignore Raycast", "Ground", "Water", "UI", "Item", "Limb", "Building", "Background" };
        public static int NameToLayer(string name) => System.Array.IndexOf(names, name);
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames) { int l = NameToLayer(n); if (l >= 0) mask |= 1 << l; }
            return mask;
        }
    }

    public class Rigidbody2D : Component
    {
        public Vector2 velocity { get; set; }
        public float angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public Vector2 position { get => transform.position; set => transform.position = value; }
        public float gravityScale { get; set; } = 1f;
        public bool simulated { get; set; } = true;
        public RigidbodyType2D bodyType { get; set; } = RigidbodyType2D.Dynamic;
        public RigidbodyInterpolation2D interpolation { get; set; }
        public bool IsSleeping() => false;
        /// <summary>No shapes are simulated: a cast hits nothing.</summary>
        public int Cast(Vector2 direction, RaycastHit2D[] results, float distance) => 0;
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
