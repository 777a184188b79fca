// Stand-in for the Unity engine's particle system module: a system with its emission shape that can be played.
namespace UnityEngine
{
    public class ParticleSystem : Component
    {
        public struct ShapeModule
        {
            public Texture2D texture { get; set; }
            public Sprite sprite { get; set; }
        }

        public ShapeModule shape => new ShapeModule();
        public bool isPlaying { get; private set; }
        public void Play() { isPlaying = true; }
    }
}
