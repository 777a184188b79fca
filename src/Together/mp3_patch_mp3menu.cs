using HarmonyLib;
using System.Linq;
using UnityEngine;
using Unity.VisualScripting;
using CasualtiesTogetherUtils;
using LiteNetLib.Utils;
using LiteNetLib;



namespace Together
{
    /// <summary>
    /// On a client with song sharing on, the first open asks the server for the list and lets the
    /// game build its own. Later rebuilds are skipped.
    /// </summary>
    [HarmonyPatch(typeof(MP3Menu), nameof(MP3Menu.UpdateList))]
    public static class MP3Menu_UpdateList_MultiplayerPatch
    {
        /// <summary>
        /// Play uses this item as the target. Exit clears it. While it is null, Play reports an
        /// error and runs the game's own Play.
        /// </summary>
        public static Item? last_locally_used_mp3_player = null;
        public static bool Prefix(MP3Menu __instance)
        {
            if (Net.IsRunning == false) return true;
            if (Net.IsServer) return true;
            if (Multiplayer.rules.EnableMP3Sync == false) return true;
            if (MP3Menu.dropdownList == null)
            {
                // send requests for music list (assumed from the server)
                Multiplayer.DoMultiplayerStatusMessageLog("CLIENT: Requesting server for the music list.");
                var writer = Net.CreateWriter(NetmsgId.SERVER_MP3RequestMusicList);
                writer.Put(1);
                Net.Client_Send(DeliveryMethod.ReliableUnordered, writer);
                return true;
            }

            return false;
        }
    }
    [HarmonyPatch(typeof(MP3Menu), nameof(MP3Menu.Play))]
    public static class MP3Menu_Play_MultiplayerPatch
    {
        public static void Server_PlayThisSongOnThisMp3Player(AudioClip audio, Item mp3player)
        {
            MP3PlayerServerAudioStreamer audioStreamer = mp3player.GetOrAddComponent<MP3PlayerServerAudioStreamer>();
            audioStreamer.Play(audio);
        }

        /// <summary>
        /// A client sends the dropdown index and the player's sync id, while the host plays the
        /// clip itself. The game's Play is skipped either way.
        /// </summary>
        public static bool Prefix(MP3Menu __instance)
        {
            if (Net.IsRunning == false) return true;

            if (Multiplayer.rules.EnableMP3Sync == false) return true;


            if (MP3Menu_UpdateList_MultiplayerPatch.last_locally_used_mp3_player != null)
            {
                int value = __instance.dropdown.value;

                if (Net.IsClient)
                {
                    if (NetObjectRegistry.TryGetSyncInfoOrRegister(MP3Menu_UpdateList_MultiplayerPatch.last_locally_used_mp3_player, out var syncInfo))
                    {
                        var writer = Net.CreateWriter(NetmsgId.SERVER_MP3PlayCustomMusic);
                        // Only the index is sent, so it names the same song only when both lists
                        // share one order.
                        writer.Put(value);
                        writer.Put((ushort)syncInfo.syncId);
                        Net.Client_Send(DeliveryMethod.ReliableUnordered, writer);
                    }
                    else
                        NetObjectRegistry.AlertObjectNotRegistered(true);
                }
                else
                {
                    Server_PlayThisSongOnThisMp3Player(MP3Menu.clips[value], MP3Menu_UpdateList_MultiplayerPatch.last_locally_used_mp3_player);
                }
                return false;
            }
            else
            {
                Multiplayer.DoMultiplayerStatusMessageError("MP3Menu.Play -> Failed to play a song? Unknown mp3player item?????");
            }
            return true;
        }
    }
    [HarmonyPatch(typeof(MP3Menu), nameof(MP3Menu.Exit))]
    public static class MP3Menu_Exit_MultiplayerPatch
    {
        public static bool Prefix(MP3Menu __instance)
        {
            // Cleared on every exit so a later Play cannot target a closed menu's item.
            MP3Menu_UpdateList_MultiplayerPatch.last_locally_used_mp3_player = null;
            return true;
        }
    }
}
