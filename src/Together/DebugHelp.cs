using UnityEngine;

namespace Together
{
    /// <summary>Developer aids: network events drawn and logged where they happen, and a player's state in one line.</summary>
    public static class DebugHelp
    {
        /// <summary>Set by hand while developing: each network event is logged with its place.</summary>
        public static bool _DEV_VISUALISE_NET_EVENTS;

        public static void OnNetEvent(Vector2 pos, string text, Color? color = null, float duration = 1f)
        {
            if (!_DEV_VISUALISE_NET_EVENTS) return;
            log.devevent(text, pos);
        }

        public static string GetPlayerFullDebugString(knetid id)
        {
            if (!ScavPlayer.TryGetPlayerFromClientId(id, out ScavPlayer plr)) return $"player {id} (unknown)";
            return $"{plr} body:{(plr.body != null ? plr.body.name : "none")} alive:{plr.IsAlive()} loaded:{plr.ServerPlayerState?.is_loaded_in}";
        }
    }
}
