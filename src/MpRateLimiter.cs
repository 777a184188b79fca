/*
 * Limits calls per client with a fixed window, allowing maxEvents calls per window of seconds. The
 * first call over that limit blocks the client for an escalating penalty. Strikes step through
 * Penalties, cap at the last entry, and reset once a client is StrikeResetSeconds past its block.
 * At most MaxTrackedClients clients are tracked, and idle entries are pruned to make room.
 */
using System;
using System.Collections.Generic;

internal sealed class MpRateLimiter
{
    internal const int MaxTrackedClients = 64;
    internal const float StrikeResetSeconds = 120f;

    // An exact packet crop is deterministic identity, and only the first send
    // of a slot is identity. Repeats matching the latest accepted slot leave
    // this limiter untouched; anything else (a second identity packet, which
    // no conforming client sends, or a flood) lands here.
    internal static readonly float[] Penalties = { 10f, 60f, 300f, 900f };

    private readonly int _maxEvents;
    private readonly float _seconds;
    private readonly Dictionary<uint, ClientState> _clients = new Dictionary<uint, ClientState>();

    internal MpRateLimiter(int maxEvents, float seconds)
    {
        // Clamped so that a zero or negative limit still allows one event in each window of at
        // least 0.1 seconds.
        _maxEvents = Math.Max(1, maxEvents);
        _seconds = Math.Max(0.1f, seconds);
    }

    internal Result Check(uint clientId, float now)
    {
        if (!_clients.TryGetValue(clientId, out ClientState state))
        {
            if (_clients.Count >= MaxTrackedClients)
            {
                Prune(now);
                if (_clients.Count >= MaxTrackedClients)
                {
                    // A new client that cannot be tracked is told to retry after the first
                    // penalty, with no strike and no entry recorded.
                    return new Result { RetryIn = Penalties[0] };
                }
            }

            state = new ClientState { WindowStart = now };
        }

        if (now < state.BlockedUntil)
        {
            return new Result { RetryIn = state.BlockedUntil - now, Strikes = state.Strikes };
        }

        // A client that stays clear for two minutes after its block ends starts over at the first
        // penalty.
        if (now >= state.BlockedUntil + StrikeResetSeconds) { state.Strikes = 0; }

        // The window restarts only when a call arrives after it has elapsed, which makes it fixed
        // rather than sliding.
        if (now - state.WindowStart >= _seconds)
        {
            state.WindowStart = now;
            state.Count = 0;
        }

        if (state.Count < _maxEvents)
        {
            state.Count++;
            _clients[clientId] = state;
            return new Result { Allowed = true, Strikes = state.Strikes };
        }

        // For example, the third overflow gives Strikes 3 and a 300-second block; the fifth and
        // later stay at 900.
        state.Strikes = Math.Min(state.Strikes + 1, Penalties.Length);
        state.BlockedUntil = now + Penalties[state.Strikes - 1];
        state.WindowStart = now;
        state.Count = 0;
        _clients[clientId] = state;
        // The call that overflows gets AcceptOnce, and its window restarts at zero for when the
        // block ends.
        return new Result
        {
            AcceptOnce = true,
            RetryIn = Penalties[state.Strikes - 1],
            Strikes = state.Strikes
        };
    }

    internal void Remove(uint clientId) { _clients.Remove(clientId); }

    internal void Clear() { _clients.Clear(); }

    private void Prune(float now)
    {
        var stale = new List<uint>();
        foreach (KeyValuePair<uint, ClientState> pair in _clients)
        {
            // An entry is stale when its block is over and its window has elapsed; blocked clients
            // are never pruned.
            if (now >= pair.Value.BlockedUntil && now - pair.Value.WindowStart >= _seconds)
            {
                stale.Add(pair.Key);
            }
        }

        foreach (uint clientId in stale) { _clients.Remove(clientId); }
    }

    private struct ClientState
    {
        internal float WindowStart;
        internal int Count;
        internal int Strikes;
        internal float BlockedUntil;
    }

    internal struct Result
    {
        internal bool Allowed;
        internal bool AcceptOnce;
        internal float RetryIn;
        internal int Strikes;
    }
}
