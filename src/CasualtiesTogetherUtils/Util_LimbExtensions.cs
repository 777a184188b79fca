/*
 * Limb extensions that check whether a limb belongs to the local player's body and read where the
 * limb is.
 */
using UnityEngine;

namespace CasualtiesTogetherUtils
{
    /// <summary>Limb helpers the multiplayer code shares.</summary>
    public static class Util_LimbExtensions
    {
        public static bool IsBodyLocal(this Limb limb) => limb != null && Util_BodyExtensions.IsBodyLocal(limb.body);

        /// <summary>
        /// Uses the rigidbody's position when the limb has one, else the transform's position.
        /// </summary>
        public static Vector2 GetPosition(this Limb limb) => limb.rb != null ? limb.rb.position : (Vector2)limb.transform.position;
    }
}
