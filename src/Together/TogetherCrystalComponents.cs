/*
 * Declares two MonoBehaviour components with no behavior: an empty marker type, and a field-only
 * holder of crystal effect, color, heater, radius and light settings.
 */
using System;
using Unity.VisualScripting;
using UnityEngine;

namespace Together
{
    public class TogetherCrystalLocalMarker : MonoBehaviour
    {
    }

    public class TogetherCrystalProps : MonoBehaviour
    {
        public byte[] EffectIds;
        // Per-effect smear strength, parallel to EffectIds.
        public float[] EffectForceMults;
        public string EffectsCsv;
        public string ColorR;
        public string ColorG;
        public string ColorB;
        public float Volume;
        public float Falloff;

        public float HeaterTemp;

        public float HeaterLerp;

        public float OuterRadius;

        public byte Flags;

        public bool Initialized;
        public bool HasAuthoredColor;
        /// <summary>
        /// Sprite and light colors default to opaque white, and Intensity and CrystalSize default
        /// to 1.
        /// </summary>
        public Color32 SpriteColor = new Color32(255, 255, 255, 255);
        public Color32 LightColor = new Color32(255, 255, 255, 255);
        public float Intensity = 1f;
        public float CrystalSize = 1f;
    }
}
