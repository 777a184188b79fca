// Stand-in for the Unity engine's audio module: clips with a name, a length and samples, and the machine's one microphone,
// which hears a WAV file that host/ is given (--mic FILE), and audio sources that read their clips as time passes; nothing is heard.
namespace UnityEngine
{
    public class AudioClip : Object
    {
        public float length { get; set; }
        public int frequency { get; set; } = 44100;
        public int channels { get; set; } = 2;
        public int samples => (int)(length * frequency);
        /// <summary>The clip's samples, channels interleaved; null for a silent clip.</summary>
        internal float[] pcm;

        /// <summary>Copies the clip's samples from an offset (in samples of each channel), going round to its start.</summary>
        public bool GetData(float[] data, int offsetSamples)
        {
            for (int i = 0; i < data.Length; i++) data[i] = pcm == null || pcm.Length == 0 ? 0f : pcm[(offsetSamples * channels + i) % pcm.Length];
            return true;
        }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, channels = channels, frequency = frequency, length = (float)lengthSamples / frequency };

        /// <summary>Fills the array with the clip's next samples, channels interleaved.</summary>
        public delegate void PCMReaderCallback(float[] data);
        internal PCMReaderCallback reader;

        /// <summary>A streamed clip: what plays it asks the reader for its samples as it needs them.</summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback)
        {
            AudioClip clip = Create(name, lengthSamples, channels, frequency, stream);
            clip.reader = pcmreadercallback;
            return clip;
        }
    }

    /// <summary>
    /// The machine's one microphone: from when it starts recording it hears the samples of the WAV file in <see cref="file"/>
    /// (at the rate asked for, its first channel), and nothing after them.
    /// </summary>
    public static class Microphone
    {
        public static string file;
        static float[] heard = new float[0];
        static AudioClip recording;
        static float startedAt;
        static int written;

        /// <summary>The names of the recording devices.</summary>
        public static string[] devices => new[] { "Microphone" };

        /// <summary>Records into a clip of lengthSec seconds, which it goes round (any name is the one device).</summary>
        public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency)
        {
            heard = file != null ? Wav(System.IO.File.ReadAllBytes(file)) : new float[0];
            recording = AudioClip.Create("Microphone", lengthSec * frequency, 1, frequency, false);
            recording.pcm = new float[lengthSec * frequency];
            startedAt = Time.unscaledTime;
            written = 0;
            return recording;
        }

        public static void End(string deviceName) => recording = null;

        /// <summary>Where in its clip the recording is: what was heard until now is written into the clip.</summary>
        public static int GetPosition(string deviceName)
        {
            if (recording == null) return 0;
            int now = Mathf.Min(heard.Length, (int)((Time.unscaledTime - startedAt) * recording.frequency));
            for (; written < now; written++) recording.pcm[written % recording.pcm.Length] = heard[written];
            return now % recording.pcm.Length;
        }

        /// <summary>The first channel of a 16-bit PCM WAV file, from -1 to 1.</summary>
        static float[] Wav(byte[] bytes)
        {
            int channels = System.BitConverter.ToInt16(bytes, 22), at = 12;
            while (System.Text.Encoding.ASCII.GetString(bytes, at, 4) != "data") at += 8 + System.BitConverter.ToInt32(bytes, at + 4);
            var samples = new float[System.BitConverter.ToInt32(bytes, at + 4) / 2 / channels];
            for (int i = 0; i < samples.Length; i++) samples[i] = System.BitConverter.ToInt16(bytes, at + 8 + i * 2 * channels) / 32768f;
            return samples;
        }
    }

    /// <summary>Plays its clip: while playing, it reads the clip's samples (from a streamed clip's reader) as time passes.</summary>
    public class AudioSource : Behaviour
    {
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool isPlaying { get; private set; }
        public AudioClip clip { get; set; }
        /// <summary>The samples it has read from its clips (what the speaker played; nothing is heard).</summary>
        public int samplesRead { get; private set; }
        float due;
        public void Play() => isPlaying = true;
        public void Stop() => isPlaying = false;

        void Update()
        {
            if (!isPlaying || clip == null) return;
            due += clip.frequency * clip.channels * Time.unscaledDeltaTime;
            var data = new float[(int)due];
            due -= data.Length;
            if (clip.reader != null) clip.reader(data);
            else clip.GetData(data, samplesRead / clip.channels);
            samplesRead += data.Length;
        }
    }
}
