/*
 * Holds one shared spectator target. SetCameraFollow stores it and, by reflection, writes it into
 * the camera's following field when that field exists. Each frame, while both camera and target
 * exist, Update writes the target's position into the camera's customLookPos field. Clearing the
 * target stops these writes but leaves customLookPos as last set.
 */
using UnityEngine;
using Newtonsoft.Json;
using BepInEx;
using HarmonyLib;

namespace Together
{
    public class Spectator : CasualtiesTogetherSingletonWorldOnly
    {
        private static Transform SpectatorTarget;

        public static void SetCameraFollow(Transform t)
        {
            SpectatorTarget = t;

            if (PlayerCamera.main != null)
            {
                var tr = Traverse.Create(PlayerCamera.main).Field("following");
                if (tr.FieldExists()) tr.SetValue(SpectatorTarget);
            }
        }

        public static Transform GetCameraFollow() { return SpectatorTarget; }


        void Update()
        {
            if (PlayerCamera.main != null && SpectatorTarget != null)
            {
                var tr = Traverse.Create(PlayerCamera.main).Field("customLookPos");
                if (tr.FieldExists()) tr.SetValue((Vector2?)SpectatorTarget.transform.position);
            }
        }
    }

}
