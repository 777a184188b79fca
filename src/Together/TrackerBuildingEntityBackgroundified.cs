using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Together
{
    public class TrackerBuildingEntityBackgroundified : MonoBehaviour
    {
        // every enabled tracker; each one adds itself when enabled and removes itself when disabled.
        public static readonly List<TrackerBuildingEntityBackgroundified> all_instances = new();

        public bool is_backgroundified      = false;
        public bool is_a_background_tilemap = false;

        /// <summary>
        /// Unity calls OnDisable before destroying a component, so destroyed trackers also leave
        /// the list.
        /// </summary>
        void OnEnable()  => all_instances.Add(this);
        void OnDisable() => all_instances.Remove(this);
    }
}
