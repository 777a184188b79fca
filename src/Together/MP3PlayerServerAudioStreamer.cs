using LiteNetLib;
using UnityEngine;

namespace Together
{
    /// <summary>
    /// On the host, the MP3 player item's speaker: a song chosen on the item (by the host or by a client)
    /// plays from it, in music range, for everyone near the item; the clients get the samples it plays.
    /// </summary>
    public class MP3PlayerServerAudioStreamer : MP3PlayerAudioStreamPlayerBase
    {
        public AudioClip playing;
        private int position;

        public void Play(AudioClip clip)
        {
            if (clip == null) return;
            playing = clip;
            position = 0;
            frequency = clip.frequency * clip.channels;
            Multiplayer.DoMultiplayerStatusMessageLog($"MP3: playing {clip.name} on {gameObject.name}");
        }

        /// <summary>Feeds the song into the buffer a frame's worth at a time, as it plays, and sends each part to the clients.</summary>
        protected override void Update()
        {
            if (playing != null && position < playing.samples)
            {
                float[] part = new float[Mathf.Min(playing.samples - position, Mathf.CeilToInt(playing.frequency * Time.unscaledDeltaTime)) * playing.channels];
                playing.GetData(part, position);
                position += part.Length / playing.channels;
                PushSamples(part, part.Length);
                if (NetObjectRegistry.TryGetSyncInfo(gameObject, out SyncInfo syncInfo) && syncInfo != null)
                {
                    var writer = Net.CreateWriter(NetmsgId.CLIENT_MP3Samples);
                    writer.Put((ushort)syncInfo.syncId);
                    writer.Put(frequency);
                    writer.PutArray(part);
                    Net.Server_SendToClients(DeliveryMethod.ReliableOrdered, writer, ServerMain.AllClientIdsExceptHost);
                }
            }
            base.Update();
        }
    }
}
