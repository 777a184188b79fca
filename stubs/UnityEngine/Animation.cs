// Stand-in for the Unity engine's animation module: an Animator that keeps the state it was told to play.
namespace UnityEngine
{
    public class RuntimeAnimatorController : Object { }

    public class AnimationClip : Object { }

    public struct AnimatorClipInfo
    {
        public AnimationClip clip { get; set; }
        public float weight { get; set; }
    }

    public struct AnimatorStateInfo
    {
        public float speed { get; set; }
    }

    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }

    public class Animator : Behaviour
    {
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public float speed { get; set; } = 1f;
        public AnimatorCullingMode cullingMode { get; set; }
        /// <summary>The state last played.</summary>
        public string currentState { get; private set; }

        public void Play(string stateName) => currentState = stateName;
        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex) =>
            currentState == null ? new AnimatorClipInfo[0] : new[] { new AnimatorClipInfo { clip = new AnimationClip { name = currentState }, weight = 1f } };
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => new AnimatorStateInfo { speed = speed };
        public float normalizedTime;
        public void Play(string stateName, int layer, float normalizedTime) { currentState = stateName; this.normalizedTime = normalizedTime; }
    }
}
