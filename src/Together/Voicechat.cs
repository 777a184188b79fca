using System;
using System.Linq;
using LiteNetLib;
using LiteNetLib.Utils;
using Unity.VisualScripting;
using UnityEngine;

namespace Together
{
    /// <summary>
    /// Voice chat: the microphone the player picked, push-to-talk through the host to the other players, and the local
    /// mic test.
    /// </summary>
    public static class Voicechat
    {
        public const string VoicechatKeybind = "casualtiestogether_voicechat";
        private const string MicPref = "CasualtiesMP_Microphone";

        /// <summary>While on, the player's own voice is played back and drawn as a waveform (the mic test).</summary>
        public static bool ENABLE_LOCAL_LOOPBACK;

        /// <summary>The microphone's recording while the key is held or the test is on, and how far it was read.</summary>
        private static AudioClip recording;
        private static string recordingMic;
        private static int readPos;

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

        /// <summary>
        /// Each frame, while the push-to-talk key is held in a game or the mic test is on: what the microphone recorded since
        /// the last frame goes to the host (the key) and plays back here (the test).
        /// </summary>
        internal static void Tick()
        {
            bool talk = Net.IsRunning && !Chat.CHAT_textbox_input_focused && Input.GetKey(KeyBinds.GetBind(VoicechatKeybind));
            if (!talk && !ENABLE_LOCAL_LOOPBACK)
            {
                if (recording != null) Microphone.End(recordingMic);
                recording = null;
                return;
            }
            if (recording == null)
            {
                recordingMic = GetMic();
                // A second at the voice output's rate, gone round as it records.
                recording = Microphone.Start(recordingMic, true, 1, 48000);
                readPos = 0;
            }
            int pos = Microphone.GetPosition(recordingMic);
            float[] samples = new float[(pos - readPos + recording.samples) % recording.samples];
            if (samples.Length == 0) return;
            recording.GetData(samples, readPos);
            readPos = pos;
            if (ENABLE_LOCAL_LOOPBACK) Loopback(samples);
            if (!talk) return;
            if (Net.IsServer) Server_Relay(ScavPlayer.LocalPlayer.playerId, samples);
            else
            {
                var writer = Net.CreateWriter(NetmsgId.SERVER_Voice);
                writer.PutArray(samples);
                Net.Client_Send(DeliveryMethod.ReliableOrdered, writer);
            }
        }

        /// <summary>The loudest the player's own voice was since the visualizer last drew (0 to 1).</summary>
        private static float loopbackLevel;

        /// <summary>The mic test: the player's own voice plays back here and raises the visualizer's trace at its next column.</summary>
        private static void Loopback(float[] samples)
        {
            Plugin.main.gameObject.GetOrAddComponent<StreamedAudioOutput>().PushSamples(samples, samples.Length);
            loopbackLevel = Mathf.Max(loopbackLevel, samples.Max(Mathf.Abs));
        }

        /// <summary>The mic test's visualizer draws its next column as high as the voice was loud since the last one.</summary>
        [HarmonyLib.HarmonyPatch(typeof(ECGVisualizer), "Update")]
        private static class ECGVisualizer_Update_MicTestPatch
        {
            private static void Prefix(ECGVisualizer __instance)
            {
                if (UIBullshit.main == null || UIBullshit.main.egg != __instance) return;
                __instance.writeHeight = Mathf.Max(__instance.writeHeight, Mathf.RoundToInt(loopbackLevel * __instance.textureSize.y / 2f));
                loopbackLevel = 0f;
            }
        }

        [ServerReceiver(NetmsgId.SERVER_Voice)]
        private static void Server_Voice(knetid clientId, NetDataReader reader) => Server_Relay(clientId, reader.GetFloatArray());

        /// <summary>The host passes a player's voice on to the other players, and hears it itself, as the voice rules allow.</summary>
        private static void Server_Relay(knetid speaker, float[] samples)
        {
            if (!Multiplayer.rules.VoicechatEnabled || !ScavPlayer.TryGetPlayerAndBodyFromClientId(speaker, out ScavPlayer plr, out Body body)) return;
            if (!body.alive && !Multiplayer.rules.DeadVoicechat) return;
            var writer = Net.CreateWriter(NetmsgId.CLIENT_Voice);
            writer.Put((ushort)speaker);
            writer.PutArray(samples);
            Net.Server_SendToClients(DeliveryMethod.ReliableOrdered, writer, ServerMain.GetListOfClientIdsExceptThis(speaker));
            if (!plr.IsLocal) Hear(body, samples);
        }

        [ClientReceiver(NetmsgId.CLIENT_Voice, true, true)]
        private static void Client_Voice(knetid speaker, NetDataReader reader)
        {
            if (ScavPlayer.TryGetPlayerAndBodyFromClientId(speaker, out _, out Body body)) Hear(body, reader.GetFloatArray());
        }

        /// <summary>Another player's voice plays from their body.</summary>
        private static void Hear(Body body, float[] samples) => body.gameObject.GetOrAddComponent<StreamedAudioOutput>().PushSamples(samples, samples.Length);
    }
}
