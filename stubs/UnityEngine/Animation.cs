// Stand-in for the Unity engine's animation module: an Animator that keeps the state it was told to play.
namespace UnityEngine
{
    public class RuntimeAnimatorController : Object { }

    public class AnimationClip : Object { }

    public struct AnimatorClipInfo
    {
        public AnimationClip clip { get; set; }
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
        /// <summary>
        /// Unity returns the clips of the playing state; this stub makes one clip named after the
        /// last state played.
        /// </summary>
        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex) =>
            currentState == null ? new AnimatorClipInfo[0] : new[] { new AnimatorClipInfo { clip = new AnimationClip { name = currentState } } };
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => new AnimatorStateInfo { speed = speed };
        public void Play(string stateName, int layer, float normalizedTime) { currentState = stateName; }
    }

    public struct Keyframe
    {
        public float time { get; set; }
        public float value { get; set; }
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    /// <summary>A curve through its keys, read by straight lines between them.</summary>
    public class AnimationCurve
    {
        readonly System.Collections.Generic.List<Keyframe> keys = new System.Collections.Generic.List<Keyframe>();
        public AnimationCurve(params Keyframe[] keys) { this.keys.AddRange(keys); }
        public int AddKey(float time, float value) { keys.Add(new Keyframe(time, value)); keys.Sort((a, b) => a.time.CompareTo(b.time)); return keys.Count - 1; }
        /// <summary>
        /// Straight lines between keys here, unlike Unity, which interpolates with each key's
        /// tangents.
        /// </summary>
        public float Evaluate(float time)
        {
            if (keys.Count == 0) return 0f;
            if (time <= keys[0].time) return keys[0].value;
            for (int i = 1; i < keys.Count; i++)
                if (time <= keys[i].time)
                    return Mathf.Lerp(keys[i - 1].value, keys[i].value, (time - keys[i - 1].time) / Mathf.Max(keys[i].time - keys[i - 1].time, 1e-6f));
            return keys[keys.Count - 1].value;
        }
    }
}
