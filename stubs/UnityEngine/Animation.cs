// Stand-in for the Unity engine's animation module: an animator that keeps the state it was told to play.
namespace UnityEngine
{
    public class Animator : Behaviour
    {
        public float speed { get; set; } = 1f;
        public string playing;
        public float normalizedTime;
        public void Play(string stateName, int layer, float normalizedTime) { playing = stateName; this.normalizedTime = normalizedTime; }
    }
}
