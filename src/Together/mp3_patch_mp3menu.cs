/*
 * Harmony patches that route the MP3 player menu through the host while networking runs and MP3
 * sync is enabled. Open records the item the menu belongs to in last_locally_used_mp3_player and
 * Exit clears it; Play reads that item. A client's UpdateList asks the host for its song list. The
 * host answers with clip names, which Client_MP3MusicList stores in MP3Menu.dropdownList and shows
 * in the dropdown. On Play a client sends the chosen index and the item's sync id, and the host
 * plays its own clip through a streamer component on that item.
 */
using HarmonyLib;
using System.Linq;
using UnityEngine;
using Unity.VisualScripting;
using CasualtiesTogetherUtils;
using LiteNetLib.Utils;
using LiteNetLib;



namespace Together
{
    [HarmonyPatch(typeof(MP3Menu), nameof(MP3Menu.UpdateList))]
    public static class MP3Menu_UpdateList_MultiplayerPatch
    {
        public static Item? last_locally_used_mp3_player = null;
        /// <summary>
        /// Returning true lets the game's UpdateList run: off-network, on the host, with sync
        /// disabled, and on the first request, while the host's reply is still pending. Once
        /// dropdownList is set, returning false skips the game's rebuild and keeps the host's
        /// names.
        /// </summary>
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
            // GetOrAddComponent reuses an existing streamer on the item, so a new song goes to the
            // same component.
            MP3PlayerServerAudioStreamer audioStreamer = mp3player.GetOrAddComponent<MP3PlayerServerAudioStreamer>();
            audioStreamer.Play(audio);
        }

        /// <summary>A client chose a song of the list on its MP3 player: the host plays it from that item.</summary>
        [ServerReceiver(NetmsgId.SERVER_MP3PlayCustomMusic)]
        private static void Server_MP3PlayCustomMusic(knetid clientId, NetDataReader reader)
        {
            // Read order must match the client's writes in Play: the int index, then the ushort
            // sync id.
            int value = reader.GetInt();
            knetid syncId = reader.GetUShort();
            if (Multiplayer.rules.EnableMP3Sync == false) return;
            // The index comes from a client's menu, so it is checked against the host's own clips
            // before use.
            if (MP3Menu.clips == null || value < 0 || value >= MP3Menu.clips.Count) return;
            if (!NetObjectRegistry.TryGetSyncInfo(syncId, out var syncInfo) || syncInfo == null || syncInfo.item == null) return;
            Server_PlayThisSongOnThisMp3Player(MP3Menu.clips[value], syncInfo.item);
        }

        /// <summary>A client opened its MP3 player: the host builds its own song list and answers with its song names.</summary>
        [ServerReceiver(NetmsgId.SERVER_MP3RequestMusicList)]
        private static void Server_MP3RequestMusicList(knetid clientId, NetDataReader reader)
        {
            if (Multiplayer.rules.EnableMP3Sync == false) return;
            // The true argument includes inactive objects. If clips are still null, UpdateList
            // runs here; on the host its prefix returns true, so the game builds the list. An
            // empty array is sent if clips stay null.
            MP3Menu menu = UnityEngine.Object.FindObjectOfType<MP3Menu>(true);
            if (MP3Menu.clips == null && menu != null) menu.UpdateList();
            var writer = Net.CreateWriter(NetmsgId.CLIENT_MP3MusicList);
            writer.PutArray((MP3Menu.clips ?? new System.Collections.Generic.List<AudioClip>()).Select(c => c.name).ToArray());
            Net.Server_SendTo(DeliveryMethod.ReliableOrdered, writer, clientId);
        }

        /// <summary>The host's song names: the client's menu lists them, so the index it sends names the host's song.</summary>
        [ClientReceiver(NetmsgId.CLIENT_MP3MusicList)]
        private static void Client_MP3MusicList(knetid sender, NetDataReader reader)
        {
            // Stored even when no menu is found, so the next UpdateList on this client skips the
            // game's rebuild.
            MP3Menu.dropdownList = reader.GetStringArray().Select(name => new TMPro.TMP_Dropdown.OptionData(name)).ToList();
            MP3Menu menu = UnityEngine.Object.FindObjectOfType<MP3Menu>(true);
            if (menu == null || menu.dropdown == null) return;
            menu.dropdown.ClearOptions();
            menu.dropdown.AddOptions(MP3Menu.dropdownList);
        }

        /// <summary>
        /// With a recorded item, returning false skips the game's local playback. A client sends
        /// the dropdown index and the item's sync id, registering the item if needed. The host
        /// plays the clip directly. Without a recorded item an error is shown and the game's Play
        /// runs.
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
    /// <summary>The menu opened from an MP3 player item: that item is the one a song plays on.</summary>
    [HarmonyPatch(typeof(MP3Menu), nameof(MP3Menu.Open))]
    public static class MP3Menu_Open_MultiplayerPatch
    {
        /// <summary>
        /// Harmony binds this parameter by name, so it must stay mp3player to receive the item Open
        /// was called with.
        /// </summary>
        public static void Postfix(Item mp3player)
        {
            MP3Menu_UpdateList_MultiplayerPatch.last_locally_used_mp3_player = mp3player;
        }
    }

    [HarmonyPatch(typeof(MP3Menu), nameof(MP3Menu.Exit))]
    public static class MP3Menu_Exit_MultiplayerPatch
    {
        public static bool Prefix(MP3Menu __instance)
        {
            MP3Menu_UpdateList_MultiplayerPatch.last_locally_used_mp3_player = null;
            return true;
        }
    }
}
