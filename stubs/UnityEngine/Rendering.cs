// Stand-in for the Unity engine's 2D render pipeline (URP): 2D lights keep their settings; nothing is lit.
namespace UnityEngine.Rendering.Universal
{
    public class Light2D : Behaviour
    {
        public float intensity { get; set; } = 1f;
        public Color color { get; set; } = Color.white;
        public float pointLightOuterRadius { get; set; } = 1f;
        public float volumeIntensity { get; set; }
        public bool volumeIntensityEnabled { get; set; }
        public float falloffIntensity { get; set; } = 0.5f;
    }
}
