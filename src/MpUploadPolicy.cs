using System.Collections.Generic;

// Host-side decisions for locked sender uploads.
internal sealed class MpUploadPolicy
{
    internal enum Decision
    {
        Reject,
        Accept,
        // A reload fresh into an already running bout: its first upload is taken once.
        AcceptOnce
    }

    private readonly HashSet<uint> _allowance = new HashSet<uint>();
    private readonly HashSet<uint> _seen = new HashSet<uint>();

    /// <summary>
    /// Unlocked uploads pass and leave no record. When locked, a client's first upload with no skin
    /// is accepted and earns one later AcceptOnce. A first upload with a skin, and everything after
    /// it, is rejected unless that allowance remains.
    /// </summary>
    internal Decision Check(uint clientId, bool locked, bool hasSkin)
    {
        if (!locked) { return Decision.Accept; }

        if (!_seen.Contains(clientId))
        {
            _seen.Add(clientId);
            if (!hasSkin)
            {
                // Reload-once needs a real crop after an empty full-state opener.
                _allowance.Add(clientId);
                return Decision.Accept;
            }
        }

        return _allowance.Remove(clientId) ? Decision.AcceptOnce : Decision.Reject;
    }

    internal bool HasAllowance(uint clientId) { return _allowance.Contains(clientId); }

    internal void MarkSeen(uint clientId)
    {
        // Id 0 is never marked here, although Check itself does not exclude it.
        if (clientId != 0) { _seen.Add(clientId); }
    }

    internal void Clear()
    {
        _allowance.Clear();
        _seen.Clear();
    }
}
