/*
 * Builds diagnostic log lines about traders during a networked session and limits how often they
 * are written. Tick is called with a trader and a site label: it compares the trader's hostile
 * flag, reputation and hostility with the last recorded values and writes an "event" line on a
 * change or a "beat" line once the heartbeat interval has passed. Swing counts attack attempts,
 * both allowed and refused, and writes a line only when the allow flag or the reason changes.
 * State holds per-trader values keyed by instance ID. Describe puts together one text line from
 * the trader, its TrackerTrader, the nearest living body and the local body.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using CasualtiesTogetherUtils;
using UnityEngine;

namespace Together
{
    // Diagnostics only.
    internal static class TraderProbe
    {
        /// <summary>
        /// Minimum gap, in unscaled seconds, between two "beat" lines for the same trader.
        /// </summary>
        private const float Heartbeat = 0.5f;
        /// <summary>
        /// Distance below which a living body makes a calm trader worth logging.
        /// </summary>
        private const float Near = 18f;

        /// <summary>
        /// Last values recorded for one trader. Have is false in a default value, so the first Tick
        /// for a trader always counts as a change. Swings and Allowed build up between logged Tick
        /// lines.
        /// </summary>
        private struct Prev
        {
            internal float Next;
            internal float Rep;
            internal float Hostility;
            internal bool Hostile;
            internal bool Have;
            internal string SwingWhy;
            internal int Swings;
            internal int Allowed;
        }

        /// <summary>
        /// Keyed by the trader's GetInstanceID, so Prev values are not shared between trader
        /// objects.
        /// </summary>
        private static readonly Dictionary<int, Prev> State = new Dictionary<int, Prev>(8);
        /// <summary>
        /// Passed by reference to StaleIds.Prune, which can move this threshold.
        /// </summary>
        private static int _prunePendingAt = 8;

        // Calm traders are not logged every half second.
        internal static void Tick(TraderScript trader, string site)
        {
            if (!Net.IsRunning || trader == null)
            {
                return;
            }

            int id = trader.GetInstanceID();
            Prev prev = Get(id);
            // A move of more than 0.4 in reputation or hostility counts as a change. For example,
            // reputation going from 92.0 to 91.5 differs by 0.5 and gives an "event" line, while
            // 92.0 to 91.7 waits for the next beat.
            bool changed =
                !prev.Have ||
                prev.Hostile != trader.hostile ||
                Mathf.Abs(prev.Rep - trader.reputation) > 0.4f ||
                Mathf.Abs(prev.Hostility - trader.hostility) > 0.4f;
            float now = Time.unscaledTime;
            if (!changed && now < prev.Next)
            {
                // Prev is written back because Get does not insert an entry on a miss.
                State[id] = prev;
                return;
            }

            // Describe returns null for calm traders, and Tick then handles it in the branch
            // below.
            string line = Describe(trader, changed ? "event" : "beat", site, prev);
            if (line == null)
            {
                // The baseline is updated without logging. Swings and Allowed are kept, so counts
                // from a calm period show up on the next line that is written.
                prev.Have = true;
                prev.Rep = trader.reputation;
                prev.Hostility = trader.hostility;
                prev.Hostile = trader.hostile;
                prev.Next = now + Heartbeat;
                State[id] = prev;
                return;
            }

            Log(line);
            prev.Have = true;
            prev.Rep = trader.reputation;
            prev.Hostility = trader.hostility;
            prev.Hostile = trader.hostile;
            // The counters are reset after each written line, so each line reports swings since
            // the previous written Tick line.
            prev.Swings = 0;
            prev.Allowed = 0;
            prev.Next = now + Heartbeat;
            State[id] = prev;
        }

        // Local attack windows.
        internal static void Swing(TraderScript trader, bool allow, string why)
        {
            if (!Net.IsRunning || trader == null)
            {
                return;
            }

            int id = trader.GetInstanceID();
            Prev prev = Get(id);
            prev.Swings++;
            if (allow)
            {
                prev.Allowed++;
            }

            // The key joins the allow flag and the reason. For example, allow=true with why
            // "range" gives "1:range", and a refused swing for the same reason gives "0:range",
            // which counts as a change.
            string key = (allow ? "1:" : "0:") + why;
            bool change = prev.SwingWhy != key;
            prev.SwingWhy = key;
            State[id] = prev;
            if (!change)
            {
                return;
            }

            // Passing kind "swing" skips Describe's calm-trader filter.
            Log(Describe(trader, "swing", why, prev) ?? "[trader] swing " + why);
        }

        private static Prev Get(int id)
        {
            // StaleIds.Prune is called only when an ID is not found, so it runs when a new trader
            // is seen and not on every lookup. The default value returned on a miss is not stored
            // here.
            if (!State.TryGetValue(id, out Prev value))
            {
                StaleIds.Prune<TraderScript, Prev>(State, ref _prunePendingAt);
                value = default;
            }

            return value;
        }

        private static string Describe(TraderScript trader, string kind, string site, Prev prev)
        {
            TrackerTrader tt = trader.GetComponent<TrackerTrader>();
            Body target = tt != null ? tt.focused_body : null;
            Body near = null;
            try
            {
                // ClosestLiving may throw. It is wrapped so that a failure leaves near null, and
                // nd becomes -1.
                near = TrackerTrader.ClosestLiving(trader.transform.position);
            }
            catch
            {
            }

            // -1 marks "no body found". Later code prints it as "-".
            float nd = near != null ? Vector2.Distance(trader.transform.position, near.transform.position) : -1f;
            // A trader that is not hostile, has hostility at most 5 and reputation at least 90,
            // and has no living body closer than Near, gives no line unless the call comes from a
            // swing.
            if (!trader.hostile && trader.hostility <= 5f && trader.reputation >= 90f &&
                (nd < 0f || nd >= Near) && kind != "swing")
            {
                return null;
            }

            Body cam = Util.GetLocalBody();
            float cd = cam != null ? Vector2.Distance(trader.transform.position, cam.transform.position) : -1f;
            string sync = "0";
            float hp = -1f;
            if (tt != null && tt.si != null)
            {
                sync = tt.si.syncId.ToString();
            }

            if (tt != null && tt.build != null)
            {
                try
                {
                    // hp stays -1 and prints as "-" when there is no building entity or the health
                    // getter throws.
                    hp = BuildingEntityGetters.GetHealth(tt.build);
                }
                catch
                {
                    hp = -1f;
                }
            }

            bool vis = false;
            // Inactive child renderers are included, and visible=1 is set if any of them is
            // currently visible to some camera.
            Renderer[] renderers = trader.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                if (renderers[i] != null && renderers[i].isVisible)
                {
                    vis = true;
                    break;
                }
            }

            string atk = AttackText(trader);
            var sb = new StringBuilder(280);
            sb.Append("[trader] ").Append(kind);
            sb.Append(" site=").Append(site ?? "-");
            sb.Append(" sync=").Append(sync);
            sb.Append(" side=").Append(Net.IsServer ? "host" : "client");
            sb.Append(" rep=").Append(trader.reputation.ToString("0.0"));
            sb.Append(" hostil=").Append(trader.hostility.ToString("0.0"));
            sb.Append(" hostile=").Append(trader.hostile ? 1 : 0);
            // The remaining fields are space-separated key=value pairs. Missing values are printed
            // as "-", and booleans are printed as 1 or 0.
            sb.Append(" hp=").Append(hp < 0f ? "-" : hp.ToString("0"));
            sb.Append(" active=").Append(trader.gameObject.activeInHierarchy ? 1 : 0);
            sb.Append(" visible=").Append(vis ? 1 : 0);
            sb.Append(" focus=").Append(BodyName(target));
            sb.Append(" focusDist=").Append(target == null ? "-" : Vector2.Distance(trader.transform.position, target.transform.position).ToString("0.0"));
            sb.Append(" focusLocal=").Append(target != null && target.IsBodyLocal() ? 1 : 0);
            sb.Append(" near=").Append(BodyName(near));
            sb.Append(" nearDist=").Append(nd < 0f ? "-" : nd.ToString("0.0"));
            sb.Append(" nearLocal=").Append(near != null && near.IsBodyLocal() ? 1 : 0);
            sb.Append(" camDist=").Append(cd < 0f ? "-" : cd.ToString("0.0"));
            sb.Append(" swings=").Append(prev.Swings);
            sb.Append(" allowed=").Append(prev.Allowed);
            sb.Append(' ').Append(atk);
            sb.Append(" pos=");
            sb.Append(trader.transform.position.x.ToString("0.0")).Append(',');
            sb.Append(trader.transform.position.y.ToString("0.0"));
            return sb.ToString();
        }

        private static string AttackText(TraderScript trader)
        {
            GameObject root = trader.attackAnimation;
            // atk=1 only when the attack animation object exists and is active itself, whatever
            // its parents' state.
            int attack = root != null && root.activeSelf ? 1 : 0;
            // The Animator under the attack animation is preferred. If there is none, any Animator
            // under the trader is used.
            Animator anim = root != null ? root.GetComponentInChildren<Animator>(true) : null;
            if (anim == null)
            {
                anim = trader.GetComponentInChildren<Animator>(true);
            }

            if (anim == null)
            {
                return "atk=" + attack + " anim=none";
            }

            string clip = "-";
            float speed = 0f;
            try
            {
                // Clip and state speed are read from layer 0 only when a controller is assigned
                // and the Animator is active and enabled. Otherwise the line shows "-" and 0.00.
                if (anim.runtimeAnimatorController != null && anim.isActiveAndEnabled)
                {
                    AnimatorClipInfo[] clips = anim.GetCurrentAnimatorClipInfo(0);
                    if (clips != null && clips.Length > 0 && clips[0].clip != null)
                    {
                        clip = clips[0].clip.name;
                    }

                    speed = anim.GetCurrentAnimatorStateInfo(0).speed;
                }
            }
            catch
            {
                // If reading the clip or state info throws, the line shows "err". The state speed
                // keeps whatever value it had reached.
                clip = "err";
            }

            return "atk=" + attack +
                   " anim=" + clip +
                   " animOn=" + (anim.enabled ? 1 : 0) +
                   " animSpd=" + anim.speed.ToString("0.00") +
                   " stateSpd=" + speed.ToString("0.00") +
                   " cull=" + anim.cullingMode;
        }

        private static string BodyName(Body body)
        {
            if (body == null)
            {
                return "-";
            }

            try
            {
                // A body that belongs to a player is shown by playerName. Any other body is shown
                // as "body", and a null body as "-".
                if (ScavPlayer.BodyToPlayerDict != null && ScavPlayer.BodyToPlayerDict.TryGetValue(body, out ScavPlayer player) && player != null)
                {
                    return player.playerName;
                }
            }
            catch
            {
            }

            return "body";
        }

        private static void Log(string line)
        {
            // The line is dropped when the plugin logger is not set or the text is empty.
            if (Plugin.log == null || string.IsNullOrEmpty(line))
            {
                return;
            }

            Plugin.log.LogInfo(line);
        }
    }
}
