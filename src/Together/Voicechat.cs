using System;
using UnityEngine;

namespace Together
{
    /// <summary>Voice chat's local side: the microphone the player picked and the local mic test.</summary>
    public static class Voicechat
    {
        public const string VoicechatKeybind = "casualtiestogether_voicechat";
        private const string MicPref = "CasualtiesMP_Microphone";

        /// <summary>While on, the player's own voice is played back and drawn as a waveform (the mic test).</summary>
        public static bool ENABLE_LOCAL_LOOPBACK;

        /// <summary>Registers the push-to-talk key with the game's key binds (V unless the player changed it).</summary>
        internal static void RegisterKeybind()
        {
            CasualtiesTogetherUtils.Settings_DefaultSettings_Patch.AddCustomBind(VoicechatKeybind, KeyCode.V);
        }

        /// <summary>The saved microphone's name, or "" for the system's default one.</summary>
        public static string GetMic() => PlayerPrefs.GetString(MicPref, "");

        public static void SetMicrophone(string mic)
        {
            PlayerPrefs.SetString(MicPref, mic ?? "");
            PlayerPrefs.Save();
        }
    }
}
