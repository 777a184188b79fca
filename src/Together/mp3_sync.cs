/*
 * Plays the host's MP3 player audio on clients. Each sample packet carries a sync id, a frequency
 * and float samples, and Client_MP3Samples pushes it into a player component on the matching item,
 * adding one the first time. The base class sets hearing distance and marks the stream as
 * non-voice before the base Awake runs. LateUpdate destroys the component once TimeTheBufferEnded
 * passes 30.
 */
using UnityEngine;
using Multiplayer = Together.Multiplayer;
using Unity.VisualScripting;
using CasualtiesTogetherUtils;

namespace Together
{
    public abstract class MP3PlayerAudioStreamPlayerBase : StreamedAudioOutput
    {
        private void Awake()
        {
            // Set before base.Awake so the values are in place when it runs.
            max_hear_distance = 82f;
            is_voice = false;
            base.Awake();
        }
    }

    public class MP3PlayerAudioStreamPlayer_ClientOnly : MP3PlayerAudioStreamPlayerBase
    {
        private void LateUpdate()
        {
            if (TimeTheBufferEnded > 30f)
            {
                TimeTheBufferEnded = 20f;
                Destroy(this);
            }
        }

        /// <summary>The host's MP3 player plays a part of its song: it plays from the same item here.</summary>
        [ClientReceiver(NetmsgId.CLIENT_MP3Samples)]
        private static void Client_MP3Samples(knetid sender, LiteNetLib.Utils.NetDataReader reader)
        {
            // Read order must match the sender: ushort sync id, int frequency, float array.
            knetid syncId = reader.GetUShort();
            int frequency = reader.GetInt();
            float[] samples = reader.GetFloatArray();
            if (!NetObjectRegistry.TryGetSyncInfo(syncId, out var syncInfo) || syncInfo == null || syncInfo.item == null) return;
            var player = syncInfo.item.GetOrAddComponent<MP3PlayerAudioStreamPlayer_ClientOnly>();
            player.frequency = frequency;
            player.PushSamples(samples, samples.Length);
        }
    }
}
