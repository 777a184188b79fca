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
            // Set before base.Awake so the base setup uses the music range and non-voice mode.
            max_hear_distance = 82f;
            is_voice = false;
            base.Awake();
        }
    }

    public class MP3PlayerAudioStreamPlayer_ClientOnly : MP3PlayerAudioStreamPlayerBase
    {
        private void LateUpdate()
        {
            // Removes only this component, once its buffer has been ended for more than 30.
            if (TimeTheBufferEnded > 30f)
            {
                TimeTheBufferEnded = 20f;
                Destroy(this);
            }
        }
    }
}
