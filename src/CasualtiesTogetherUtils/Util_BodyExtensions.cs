using Together;
using UnityEngine;

namespace CasualtiesTogetherUtils
{
    /// <summary>Body helpers the multiplayer code shares.</summary>
    public static class Util_BodyExtensions
    {
        /// <summary>The body the local player controls (the camera's body).</summary>
        public static bool IsBodyLocal(this Body body) => body != null && PlayerCamera.main != null && PlayerCamera.main.body == body;

        public static Vector2 GetVelocity(this Body body) => body != null && body.rb != null ? body.rb.velocity : Vector2.zero;

        public static void SetVelocity(this Body body, Vector2 velocity)
        {
            if (body != null && body.rb != null) body.rb.velocity = velocity;
        }
    }
}
