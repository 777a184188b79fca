/*
 * Measures per-frame CPU time by inserting systems into Unity's player loop and logs a summary
 * every ten seconds. Install puts BeginFrame first and EndFrame last in the root loop, and wraps
 * each direct child of the top-level systems in begin and end phase markers. Between those
 * bookends, Scope values charge elapsed Stopwatch ticks to one of fourteen named counters, and
 * frame time they do not account for goes to the game counter. EndFrame folds each frame into
 * totals, maxima and duration bands; Report logs counters, Steam traffic rates and the hottest
 * phases, then resets the window.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Threading;
using UnityEngine;
using UnityEngine.LowLevel;

namespace Together;

internal static class FindTheBugInator
{
    /// <summary>
    /// Counter ids index Frame, Total, Max, Hist and Names; Game must stay last because Add refuses
    /// it and EndFrame fills it from the unclaimed remainder.
    /// </summary>
    internal const int SteamCb = 0, Transport = 1, Les = 2, Plugin = 3, Chunks = 4;
    internal const int FixedStep = 5, Late = 6, Opt = 7, Roster = 8, Crystals = 9, Players = 10, Icons = 11, Ui = 12, Shared = 13, Game = 14;
    private const int Count = 15, Bands = 6;  // bands: <1ms, 1-4, 4-8, 8-16, 16-33, >33ms
    private static readonly string[] Names = { "steamcb", "transport", "les", "plugin", "chunks", "fixed", "late", "opt", "roster", "crystals", "players", "icons", "ui", "shared", "game" };

    private static readonly long[] Frame = new long[Count];
    private static readonly long[] Total = new long[Count];
    private static readonly long[] Max = new long[Count];
    private static readonly int[,] Hist = new int[Count, Bands];

    private static long _frameStart, _frameMod; // _frameMod = time already charged to other counters
    /// <summary>
    /// _open is true only between BeginFrame and EndFrame; Add and EndPhase ignore time outside
    /// that span.
    /// </summary>
    private static bool _open, _installed;
    private static int _frames;
    private static long _windowStart;
    /// <summary>
    /// Steam traffic counters are changed only through Interlocked, and Report swaps them to zero
    /// atomically.
    /// </summary>
    private static long _inBytes, _outBytes, _inMsgs, _outMsgs;
    private static readonly StringBuilder _sb = new(2048);

    // Per-phase timing of the player loop's subsystems.
    private const int PhaseCap = 128;
    private static readonly string[] PhaseNames = new string[PhaseCap];
    private static readonly long[] PhaseStart = new long[PhaseCap];
    private static readonly long[] PhaseFrame = new long[PhaseCap];
    private static readonly long[] PhaseTotal = new long[PhaseCap];
    private static readonly long[] PhaseMax = new long[PhaseCap];
    /// <summary>
    /// Scratch list of phase indices that AppendPhases filters and sorts.
    /// </summary>
    private static readonly int[] PhaseRank = new int[PhaseCap];
    private static int _phaseCount;

    /// <summary>
    /// Dispose charges the ticks elapsed since construction to counter _id; nothing is recorded if
    /// the scope closes outside an open frame.
    /// </summary>
    internal readonly struct Scope : IDisposable
    {
        private readonly int _id;
        private readonly long _t;
        internal Scope(int id) { _id = id; _t = Stopwatch.GetTimestamp(); }
        public void Dispose() => Add(_id, Stopwatch.GetTimestamp() - _t);
    }

    internal static void Mark(string evt) { }
    internal static void Mark(string evt, string detail) { }

    internal static void NoteSyncCreate(SyncInfo si) { }

    internal static void NoteSyncDestroy(SyncInfo si) { }

    internal static void NoteBodyCreate(SyncBody body) { }

    internal static void NoteBodyDestroy(SyncBody body) { }

    internal static void NotePlayerCreate(BasePlayer player) { }

    internal static void NotePlayerDestroy(BasePlayer player) { }

    internal static void NoteCreateObject(SyncInfo si, bool ok) { }

    internal static void NoteNewGO(GameObject obj) { }

    internal static void NoteMove(string why, NetBody nb, Vector2 pos, string detail) { }

    internal static void Tick() { DraraVan.FindTheBug.Tick(); }

    internal static Scope Time(int id) => new Scope(id);

    // Wraps the player loop with frame bookends and times each subsystem.
    // No game system is replaced or removed.
    internal static void Install()
    {
        // Guards against wrapping the loop twice, which would add duplicate bookends and phases.
        if (_installed) return;
        try
        {
            var root = PlayerLoop.GetCurrentPlayerLoop();
            // An empty root loop is left untouched and _installed stays false, so a later call can
            // try again.
            if (root.subSystemList == null || root.subSystemList.Length == 0) return;
            var subs = new PlayerLoopSystem[root.subSystemList.Length + 2];
            subs[0] = new PlayerLoopSystem { type = typeof(FindTheBugInator), updateDelegate = BeginFrame };
            Array.Copy(root.subSystemList, 0, subs, 1, root.subSystemList.Length);
            // Only the copied systems, not the two bookends, get their children wrapped.
            for (var i = 1; i < subs.Length - 1; i++) TimeChildren(ref subs[i]);
            subs[subs.Length - 1] = new PlayerLoopSystem { type = typeof(FrameEnd), updateDelegate = EndFrame };
            root.subSystemList = subs;
            PlayerLoop.SetPlayerLoop(root);
            _installed = true;
            _windowStart = Stopwatch.GetTimestamp();
        }
        catch (Exception e) { log.l("[findthebuginator] install failed " + e.Message); }
    }

    internal static void NoteSteamIn(int bytes)
    {
        if (bytes <= 0) return;
        Interlocked.Add(ref _inBytes, bytes);
        Interlocked.Increment(ref _inMsgs);
    }

    internal static void NoteSteamOut(int bytes)
    {
        if (bytes <= 0) return;
        Interlocked.Add(ref _outBytes, bytes);
        Interlocked.Increment(ref _outMsgs);
    }

    private static void Add(int id, long ticks)
    {
        // The uint cast rejects negative ids as well as Game and above in one test.
        if (!_open || (uint)id >= Game || ticks <= 0) return;
        Frame[id] += ticks;
        _frameMod += ticks;
    }

    private static void BeginFrame()
    {
        _frameStart = Stopwatch.GetTimestamp();
        _frameMod = 0;
        Array.Clear(Frame, 0, Frame.Length);
        // Only the registered part of the phase arrays is cleared; clearing PhaseStart stops a
        // begin from a previous frame being paired with an end in this one.
        if (_phaseCount > 0) { Array.Clear(PhaseFrame, 0, _phaseCount); Array.Clear(PhaseStart, 0, _phaseCount); }
        _open = true;
    }

    private static void EndFrame()
    {
        if (!_open) return;
        _open = false;
        var fdt = Stopwatch.GetTimestamp() - _frameStart;
        if (fdt < 0) fdt = 0;
        // Example: a 20 ms frame with 5 ms charged through scopes gives the game counter 15 ms;
        // the clamp keeps it at zero if charged time exceeds the frame, as overlapping scopes can
        // cause.
        var gameOwn = fdt - _frameMod;
        if (gameOwn < 0) gameOwn = 0;
        Frame[Game] = gameOwn;
        for (var id = 0; id < Count; id++)
        {
            var dt = Frame[id];
            Total[id] += dt;
            if (dt > Max[id]) Max[id] = dt;
            Hist[id, Band(dt)]++;
        }
        // Phases are nested inside the counters above; only the hottest get printed.
        for (var p = 0; p < _phaseCount; p++)
        {
            var pt = PhaseFrame[p];
            PhaseTotal[p] += pt;
            if (pt > PhaseMax[p]) PhaseMax[p] = pt;
        }
        _frames++;
        var now = Stopwatch.GetTimestamp();
        if (now - _windowStart < Stopwatch.Frequency * 10) return;  // 10s bucket
        Report(now);
    }

    private static int Band(long ticks)
    {
        // Example: at a Frequency of 10,000,000, 50,000 ticks is 5 ms and lands in band 2, the 4
        // to 8 ms band.
        var ms = ticks * 1000.0 / Stopwatch.Frequency;
        if (ms < 1) return 0;
        if (ms < 4) return 1;
        if (ms < 8) return 2;
        if (ms < 16) return 3;
        if (ms < 33) return 4;
        return 5;
    }

    private static void Report(long now)
    {
        var secs = (now - _windowStart) / (double)Stopwatch.Frequency;
        // The floor avoids dividing by a near-zero window when computing per-second rates.
        if (secs < 0.1) secs = 0.1;
        // Averages divide by at least one frame, while the header prints the raw count.
        var frames = _frames > 0 ? _frames : 1;
        var inB = Interlocked.Exchange(ref _inBytes, 0);
        var outB = Interlocked.Exchange(ref _outBytes, 0);
        var inM = Interlocked.Exchange(ref _inMsgs, 0);
        var outM = Interlocked.Exchange(ref _outMsgs, 0);
        _sb.Clear();
        _sb.Append("[findthebuginator] ");
        _sb.Append(secs.ToString("0.0")); _sb.Append("s frames="); _sb.Append(_frames);
        _sb.Append(" bands <1 1-4 4-8 8-16 16-33 33+");
        // Example: 512,000 bytes out over a 10 s window prints 50.0KB/s.
        _sb.Append(" steamOut="); _sb.Append((outB / 1024.0 / secs).ToString("0.0")); _sb.Append("KB/s");
        _sb.Append(" in="); _sb.Append((inB / 1024.0 / secs).ToString("0.0")); _sb.Append("KB/s");
        _sb.Append(" msgs "); _sb.Append((outM / secs).ToString("0")); _sb.Append("/s out "); _sb.Append((inM / secs).ToString("0")); _sb.Append("/s in");
        for (var id = 0; id < Count; id++)
        {
            _sb.Append('\n');
            _sb.Append(Names[id]); _sb.Append(' ');
            // Each counter line prints average ms per frame, the window's worst frame, then the
            // six band counts.
            _sb.Append((Total[id] * 1000.0 / Stopwatch.Frequency / frames).ToString("0.00")); _sb.Append('/');
            _sb.Append((Max[id] * 1000.0 / Stopwatch.Frequency).ToString("0.00")); _sb.Append("ms");
            for (var b = 0; b < Bands; b++) { _sb.Append(' '); _sb.Append(Hist[id, b]); }
        }
        AppendPhases(frames);
        log.l(_sb.ToString());
        // Totals, maxima and histograms reset per window, so each report covers only the frames
        // since the last one.
        Array.Clear(Total, 0, Total.Length); Array.Clear(Max, 0, Max.Length); Array.Clear(Hist, 0, Hist.Length);
        if (_phaseCount > 0) { Array.Clear(PhaseTotal, 0, _phaseCount); Array.Clear(PhaseMax, 0, _phaseCount); }
        _frames = 0; _windowStart = now;
    }

    // Registers a named phase; returns -1 once the table is full.
    private static int AddPhase(string name)
    {
        // Systems met after 128 phases are registered get no id, and TimeChildren then leaves them
        // unwrapped.
        if (_phaseCount >= PhaseCap) return -1;
        var id = _phaseCount++;
        PhaseNames[id] = name;
        return id;
    }

    private static void TimeChildren(ref PlayerLoopSystem parent)
    {
        var subs = parent.subSystemList;
        if (subs == null || subs.Length == 0) return;
        var loop = parent.type != null ? parent.type.Name : "loop";
        // Worst case is a begin marker, the child and an end marker for every child; the array
        // shrinks when some children got no phase id.
        var wrapped = new PlayerLoopSystem[subs.Length * 3];
        var n = 0;
        for (var i = 0; i < subs.Length; i++)
        {
            var child = subs[i];
            var childName = child.type != null ? child.type.Name : "sys";
            // Names join the parent and child type names with a dot; children with no type are
            // named sys.
            var id = AddPhase(loop + "." + childName);
            if (id >= 0) wrapped[n++] = Bookend(id, true);
            wrapped[n++] = child;
            if (id >= 0) wrapped[n++] = Bookend(id, false);
        }
        if (n < wrapped.Length) Array.Resize(ref wrapped, n);
        parent.subSystemList = wrapped;
    }

    private static PlayerLoopSystem Bookend(int id, bool begin)
    {
        var captured = id;
        // Each delegate closes over its own phase id so every marker updates the right slot.
        if (begin) return new PlayerLoopSystem { type = typeof(PhaseBegin), updateDelegate = () => BeginPhase(captured) };
        return new PlayerLoopSystem { type = typeof(PhaseEnd), updateDelegate = () => EndPhase(captured) };
    }

    private static void BeginPhase(int id) { PhaseStart[id] = Stopwatch.GetTimestamp(); }

    private static void EndPhase(int id)
    {
        var start = PhaseStart[id];
        PhaseStart[id] = 0;
        // A zero start means no begin ran since the last end or frame start, so the sample is
        // dropped.
        if (start <= 0 || !_open) return;
        var dt = Stopwatch.GetTimestamp() - start;
        if (dt > 0) PhaseFrame[id] += dt;
    }

    // Up to eight hot phases, slowest first; quiet phases are left out.
    private static void AppendPhases(int frames)
    {
        var hot = 0;
        for (var i = 0; i < _phaseCount; i++)
        {
            var avg = PhaseTotal[i] * 1000.0 / Stopwatch.Frequency / frames;
            var max = PhaseMax[i] * 1000.0 / Stopwatch.Frequency;
            // A phase counts as hot when it averages at least 1 ms per frame or peaked at 16 ms or
            // more; example: a 0.4 ms average with a 20 ms spike is kept.
            if (avg < 1.0 && max < 16.0) continue;
            PhaseRank[hot++] = i;
        }
        // Selection sort over the hot list, descending by total time, which is cheap with at most
        // 128 entries.
        for (var i = 0; i < hot; i++)
        {
            var best = i;
            for (var j = i + 1; j < hot; j++) if (PhaseTotal[PhaseRank[j]] > PhaseTotal[PhaseRank[best]]) best = j;
            var tmp = PhaseRank[i]; PhaseRank[i] = PhaseRank[best]; PhaseRank[best] = tmp;
        }
        var shown = hot < 8 ? hot : 8;
        for (var i = 0; i < shown; i++)
        {
            var id = PhaseRank[i];
            _sb.Append('\n'); _sb.Append("phase "); _sb.Append(PhaseNames[id]); _sb.Append(' ');
            _sb.Append((PhaseTotal[id] * 1000.0 / Stopwatch.Frequency / frames).ToString("0.00")); _sb.Append('/');
            _sb.Append((PhaseMax[id] * 1000.0 / Stopwatch.Frequency).ToString("0.00")); _sb.Append("ms");
        }
    }

    // Marker types that name the systems inserted into the player loop.
    private sealed class FrameEnd { }
    private sealed class PhaseBegin { }
    private sealed class PhaseEnd { }
}
