// Stand-in for the Unity engine's audio module: clips with a name and a length, and the machine's microphones (none
// on the stand-in); nothing is heard.
namespace UnityEngine
{
    public class AudioClip : Object
    {
        public float length { get; set; }
        public int frequency { get; set; } = 44100;
        public int channels { get; set; } = 2;
        public int samples => (int)(length * frequency);

        /// <summary>Copies the clip's samples from an offset; the stand-in's clips are silent.</summary>
        public bool GetData(float[] data, int offsetSamples)
        {
            System.Array.Clear(data, 0, data.Length);
            return true;
        }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, channels = channels, frequency = frequency, length = (float)lengthSamples / frequency };
    }

    public static class Microphone
    {
        /// <summary>The names of the recording devices; the stand-in machine has none.</summary>
        public static string[] devices => new string[0];
    }

    public class AudioSource : Behaviour
    {
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool isPlaying { get; private set; }
        public void Play() => isPlaying = true;
        public void Stop() => isPlaying = false;
    }
}
