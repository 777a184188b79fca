/*
 * Gathers position samples for synced objects per sync id and, about once a second of unscaled
 * time, writes one summary line for the worst row before clearing all rows. Host passes the
 * object's own position as both pos and raw, so error is zero and the worst host row is the one
 * with the longest gap between writes. Client compares the current transform with the last synced
 * target, and its worst row has the largest error plus update age. Both sides go through Note,
 * which keeps per-row maxima and calls Flush itself, so nothing is written unless samples keep
 * arriving.
 */
using CasualtiesTogetherUtils;
using HarmonyLib;
using System.Collections.Generic;
using Together;
using UnityEngine;

namespace DraraVan
{
    /// <summary>
    /// The crystal walks and jumps where the client is told it does. Say how
    /// late and how far off, once a second.
    /// </summary>
    internal static class EvidenceCrystal
    {
        /// <summary>
        /// The capacity of 8 is only an initial size; the map grows as needed.
        /// </summary>
        private readonly static Dictionary<int, Sample> Rows = new Dictionary<int, Sample>(8);
        private static float _next = -1f;

        /// <summary>
        /// Gap, Err and Age are maxima since the last flush, Pos and Raw hold the latest sample,
        /// and Have marks a row that has been written.
        /// </summary>
        private struct Sample
        {
            internal int Id;
            internal int Writes;
            internal float Gap;
            internal float Err;
            internal float Age;
            internal Vector2 Pos;
            internal Vector2 Raw;
            internal float Last;
            internal bool Stuck;
            internal bool Static;
            internal bool Have;
        }

        internal static void Host(SyncInfo si)
        {
            if (si == null || si.go == null) return;
            Vector2 at = si.go.transform.position;
            Note(si, at, at, true);
        }

        internal static void Client(SyncInfo si)
        {
            if (si == null || si.go == null) return;
            Vector2 target = si._position.Value;
            Note(si, si.go.transform.position, target, false);
        }

        private static void Note(SyncInfo si, Vector2 pos, Vector2 raw, bool host)
        {
            float now = Time.unscaledTime;
            // The first sample schedules the first flush one second later.
            if (_next < 0f) _next = now + 1f;
            int key = si.syncId.id;
            Sample row;
            if (!Rows.TryGetValue(key, out row)) { row = new Sample(); row.Id = key; }
            // Gap is measured only from the second write on, because the first write has no
            // earlier time.
            if (row.Have)
            {
                float step = now - row.Last;
                if (step > row.Gap) row.Gap = step;
            }
            row.Have = true;
            row.Last = now;
            row.Writes++;
            row.Pos = pos;
            row.Raw = raw;
            float err = Vector2.Distance(pos, raw);
            if (err > row.Err) row.Err = err;
            // Seconds since this sync info last got a position update, measured on the realtime
            // clock.
            float age = (float)(UnityEngine.Time.realtimeSinceStartupAsDouble - si.lastPositionUpdateTime);
            if (age > row.Age) row.Age = age;
            CrystalEnemy enemy;
            // Traverse reads the "stuck" field; any value other than a boolean true counts as not
            // stuck.
            if (si.go.TryGetComponent<CrystalEnemy>(out enemy)) row.Stuck = TraverseStuck(enemy);
            Rigidbody2D body;
            if (si.go.TryGetComponent(out body))
                row.Static = body.bodyType != RigidbodyType2D.Dynamic || !body.simulated;
            // Sample is a struct, so the modified copy must be stored back or every update is
            // lost.
            Rows[key] = row;
            // The host flag of the call that triggers the flush labels the whole batch.
            if (now >= _next) Flush(now, host);
        }

        private static bool TraverseStuck(CrystalEnemy enemy)
        {
            object value = Traverse.Create(enemy).Field("stuck").GetValue();
            return value is bool && (bool)value;
        }

        private static void Flush(float now, bool host)
        {
            _next = now + 1f;
            // With no logger the rows are not cleared, so their maxima keep accumulating.
            if (Rows.Count == 0 || Together.Plugin.log == null) return;
            Sample worst = new Sample();
            int total = 0;
            int writes = 0;
            foreach (KeyValuePair<int, Sample> pair in Rows)
            {
                Sample row = pair.Value;
                if (!row.Have) continue;
                total++;
                writes += row.Writes;
                float on = host ? row.Gap : row.Err + row.Age;
                float best = host ? worst.Gap : worst.Err + worst.Age;
                // The total == 1 test seeds worst with the first written row; ties keep the
                // earlier one. On a client, rows scoring 0.3 and 0.8 pick the second.
                if (total == 1 || on > best) worst = row;
            }
            if (total == 0) return;
            // Average writes per object over the roughly one-second interval. For example, 60, 58
            // and 62 writes print hz=60.0.
            float hz = (float)writes / total;
            Together.log.l("[findthebuginator] crystal side=" + (host ? "host" : "client") + " n=" + total +
                " hz=" + hz.ToString("0.0") + " gap=" + worst.Gap.ToString("0.000") +
                " err=" + worst.Err.ToString("0.00") + " age=" + worst.Age.ToString("0.00") +
                " worst=" + worst.Id +
                " pos=" + worst.Pos.x.ToString("0.0") + "," + worst.Pos.y.ToString("0.0") +
                " raw=" + worst.Raw.x.ToString("0.0") + "," + worst.Raw.y.ToString("0.0") +
                " stuck=" + (worst.Stuck ? 1 : 0) + " frozen=" + (worst.Static ? 1 : 0), false);
            // Clearing means the next line covers only the following interval.
            Rows.Clear();
        }
    }
}
