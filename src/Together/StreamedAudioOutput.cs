using UnityEngine;
using CasualtiesTogetherUtils;

namespace Together
{
    /// <summary>
    /// Plays a stream of samples (a voice or music) at its GameObject's place: samples are pushed into a ring
    /// buffer, which an AudioSource of its own plays through a streamed clip at the stream's rate, at the volume
    /// the local body hears it with (within max_hear_distance). TimeTheBufferEnded counts the seconds since the
    /// buffer ran dry.
    /// </summary>
    public class StreamedAudioOutput : MonoBehaviour
    {
        public float max_hear_distance = 40f;
        public bool is_voice = true;
        public int frequency = 48000;
        public float TimeTheBufferEnded;
        /// <summary>Samples pushed into it since it was made.</summary>
        public int received;

        protected float[] buffer;
        private int readPos;
        private int buffered;
        /// <summary>Plays the buffer (its clip's reader takes from it).</summary>
        public AudioSource source;

        protected void Awake()
        {
            buffer = new float[frequency * 4];
        }

        /// <summary>Samples waiting to be played.</summary>
        public int Buffered => buffered;

        public void PushSamples(float[] samples, int count)
        {
            if (buffer == null) Awake();
            for (int i = 0; i < count; i++)
            {
                // A full buffer drops the oldest sample.
                buffer[(readPos + buffered) % buffer.Length] = samples[i];
                if (buffered < buffer.Length) buffered++;
                else readPos = (readPos + 1) % buffer.Length;
            }
            received += count;
            TimeTheBufferEnded = 0f;
            if (source == null) source = gameObject.AddComponent<AudioSource>();
            if (source.clip == null || source.clip.frequency != frequency) source.clip = AudioClip.Create("stream", frequency, 1, frequency, true, Read);
            if (!source.isPlaying) source.Play();
        }

        /// <summary>The streamed clip's reader: the buffer's next samples, silence once it is dry.</summary>
        private void Read(float[] data)
        {
            for (int i = 0; i < data.Length; i++)
            {
                if (buffered == 0) { data[i] = 0f; continue; }
                data[i] = buffer[readPos];
                readPos = (readPos + 1) % buffer.Length;
                buffered--;
            }
        }

        /// <summary>0 (out of range) to 1 (at the listener), falling off linearly with the distance to the local body.</summary>
        public float Volume
        {
            get
            {
                Body local = Util.GetLocalBody();
                if (local == null) return 0f;
                float d = Vector2.Distance(local.transform.position, transform.position);
                return Mathf.Clamp01(1f - d / max_hear_distance);
            }
        }

        protected virtual void Update()
        {
            if (source != null) source.volume = Volume;
            if (buffered > 0) return;
            TimeTheBufferEnded += Time.unscaledDeltaTime;
            if (source != null && source.isPlaying) source.Stop();
        }
    }
}
