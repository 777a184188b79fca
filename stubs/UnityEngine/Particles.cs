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

        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constant, constantMin, constantMax;
            public MinMaxCurve(float constant) { mode = ParticleSystemCurveMode.Constant; this.constant = constant; constantMin = constantMax = constant; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        /// <summary>How many particles a second (and per unit moved) the system emits.</summary>
        public struct EmissionModule
        {
            internal ParticleSystem system;
            public bool enabled { get => system.emissionEnabled; set => system.emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => system.rateOverTime; set => system.rateOverTime = value; }
            public MinMaxCurve rateOverDistance { get => system.rateOverDistance; set => system.rateOverDistance = value; }
        }

        bool emissionEnabled = true;
        MinMaxCurve rateOverTime = 10f, rateOverDistance;
        public EmissionModule emission => new EmissionModule { system = this };
        /// <summary>Live particles: a playing system holds what it emitted, cleared when stopped with clearing.</summary>
        public int particleCount { get; set; }
        public bool isStopped => !isPlaying;
        public void Play(bool withChildren) => Play();
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            isPlaying = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) particleCount = 0;
        }
    }

    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
}
