// Stand-in for the Unity engine's 2D physics module: gravity, rigidbodies and hinge joints keep what is set.
namespace UnityEngine
{
    public static class Physics2D
    {
        public static Vector2 gravity { get; set; } = new Vector2(0f, -9.81f);
    }

    public class Rigidbody2D : Component
    {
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
    }
}
