using UnityEngine;

namespace Together
{
    /// <summary>
    /// On the host, the MP3 player item's speaker: a song chosen on the item (by the host or by a client)
    /// plays from it, in music range, for everyone near the item.
    /// </summary>
    public class MP3PlayerServerAudioStreamer : MP3PlayerAudioStreamPlayerBase
    {
        public AudioClip playing;

        public void Play(AudioClip clip)
        {
            if (clip == null) return;
            playing = clip;
            float[] samples = new float[Mathf.Max(1, clip.samples * clip.channels)];
            clip.GetData(samples, 0);
            PushSamples(samples, samples.Length);
            Multiplayer.DoMultiplayerStatusMessageLog($"MP3: playing {clip.name} on {gameObject.name}");
        }
    }
}
