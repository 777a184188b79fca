using UnityEngine;

namespace Together
{
    /// <summary>A sound cannon's one shot: whether it is spent and where it ended up pointing.</summary>
    public class TrackerSoundCannon : MonoBehaviour
    {
        public bool spent;
        public float endAngle;

        /// <summary>The cannon fired (host) or the host says it did (client): it stays turned to endAngle.</summary>
        public void soundcannon_spent(float angle)
        {
            spent = true;
            endAngle = angle;
            transform.rotation = Quaternion.Euler(0f, 0f, angle);
        }
    }
}
