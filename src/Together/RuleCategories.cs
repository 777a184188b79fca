/*
 * Sorts reflected rule fields into titled, ordered categories for a settings panel, remembers
 * which categories are open, and tells whether a rule still holds its default value. Group walks
 * the fixed category table in order and claims each named field once, then puts any unclaimed
 * fields into a trailing "other" bucket. IsExpanded, SetExpanded and SetAllExpanded share one
 * static dictionary keyed by category id, so the open state lasts only as long as the process.
 * Default values are read by reflection from one rule set that is built once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Together
{
    // Category layout of the Game Rules panel.
    // Every MultiplayerGameRules field appears exactly once: its
    // category, or "other" for rules not listed here.
    public static class RuleCategories
    {
        /// <summary>
        /// An immutable record holding the id used for lookups, a fallback title and the ordered
        /// names of the rules it shows.
        /// </summary>
        public sealed class Category
        {
            public readonly string id;
            public readonly string englishTitle;
            public readonly string[] ruleNames;

            /// <summary>
            /// Passing no names gives an empty array, as the "other" category does; its members are
            /// found only when Group runs.
            /// </summary>
            public Category(string id, string englishTitle, params string[] ruleNames)
            {
                this.id = id;
                this.englishTitle = englishTitle;
                this.ruleNames = ruleNames;
            }

            public string Title
            {
                get
                {
                    // For example, id "hud" gives the key "rule_cat_hud"; if Lang.Get returns
                    // null, the English title is shown instead.
                    string key = "rule_cat_" + id;
                    bool en = true;
                    return Lang.Get(key, en) ?? englishTitle;
                }
            }
        }

        public const string OtherId = "other";

        /// <summary>
        /// The array order is the panel order. Using nameof means a renamed or removed rule field
        /// stops the build, so a category cannot silently lose a rule.
        /// </summary>
        public static readonly Category[] All =
        {
            new Category("lobby", "Lobby and Joining",
                nameof(MultiplayerGameRules.PLAYER_COUNT_LIMIT),
                nameof(MultiplayerGameRules.LateJoinAllowed),
                nameof(MultiplayerGameRules.LateJoinSpectate),
                nameof(MultiplayerGameRules.SpawnOnPlayer),
                nameof(MultiplayerGameRules.UnchippedIsIndividual)),
            new Category("hud", "Nametags and HUD",
                nameof(MultiplayerGameRules.ShowPlayerDirections),
                nameof(MultiplayerGameRules.EnableNametags),
                nameof(MultiplayerGameRules.EnableStatusIcons),
                nameof(MultiplayerGameRules.UnchippedHideNametags),
                nameof(MultiplayerGameRules.TeammateListUsesRange)),
            new Category("text", "Text Chat",
                nameof(MultiplayerGameRules.EnableChatbox),
                nameof(MultiplayerGameRules.OnlyProximityChat),
                nameof(MultiplayerGameRules.UnchippedProximityChat),
                nameof(MultiplayerGameRules.SpeechImpairedChat),
                nameof(MultiplayerGameRules.HearingLossChat),
                nameof(MultiplayerGameRules.MindwipeDisablesChat),
                nameof(MultiplayerGameRules.DeadTextchat)),
            new Category("voice", "Voice and Audio",
                nameof(MultiplayerGameRules.VoicechatEnabled),
                nameof(MultiplayerGameRules.VoicechatQuality),
                nameof(MultiplayerGameRules.ProximityHearDistance),
                nameof(MultiplayerGameRules.SpeechImpairedVC),
                nameof(MultiplayerGameRules.HearingLossVC),
                nameof(MultiplayerGameRules.DeadVoicechat),
                nameof(MultiplayerGameRules.SleepingMute),
                nameof(MultiplayerGameRules.CharacterYapPublic),
                nameof(MultiplayerGameRules.EnableMP3Sync)),
            new Category("death", "Death and Revival",
                nameof(MultiplayerGameRules.Permadeath),
                nameof(MultiplayerGameRules.ReviveOnNextLevel),
                nameof(MultiplayerGameRules.ReviveFromTrader),
                nameof(MultiplayerGameRules.RespawnKeepInventory),
                nameof(MultiplayerGameRules.RespawnKeepSkills),
                nameof(MultiplayerGameRules.TrackPlayerDeaths),
                nameof(MultiplayerGameRules.LastStandAllowed),
                nameof(MultiplayerGameRules.SpectateWhileUnconscious),
                nameof(MultiplayerGameRules.AllowSpectatorFreecam)),
            new Category("coop", "Teamwork and Carrying",
                nameof(MultiplayerGameRules.AllowPush),
                nameof(MultiplayerGameRules.AlwaysAllowCarry),
                nameof(MultiplayerGameRules.PiggybackMaxStack),
                nameof(MultiplayerGameRules.PiggybackWeightMultiplier),
                nameof(MultiplayerGameRules.NoInventoryLock),
                nameof(MultiplayerGameRules.ConsentForFeeding),
                nameof(MultiplayerGameRules.MinigameMaxPlayers)),
            new Category("pvp", "PVP and Teams",
                nameof(MultiplayerGameRules.Teams),
                nameof(MultiplayerGameRules.PVP),
                nameof(MultiplayerGameRules.PVPCombatDismember),
                nameof(MultiplayerGameRules.PVPMoodDebuff),
                nameof(MultiplayerGameRules.PVPDamageMultiplier),
                nameof(MultiplayerGameRules.AmputateHealthyPlayers)),
            new Category("health", "Health and Recovery",
                nameof(MultiplayerGameRules.AdditionalBrainRegen),
                nameof(MultiplayerGameRules.AdditionalHealthRegen),
                nameof(MultiplayerGameRules.AdditionalHealthDecay),
                nameof(MultiplayerGameRules.SelfharmWitnessMoodDebuff)),
            new Category("world", "World and Progression",
                nameof(MultiplayerGameRules.LayerFinishPlrPercent),
                nameof(MultiplayerGameRules.LayerFinishKeepXOffset),
                nameof(MultiplayerGameRules.ScatterMinGroupSize),
                nameof(MultiplayerGameRules.ScatterPunishDistance),
                nameof(MultiplayerGameRules.StragglerRadlinePercent),
                nameof(MultiplayerGameRules.RadlineExtraDamage),
                nameof(MultiplayerGameRules.EnableSleep),
                nameof(MultiplayerGameRules.EnableTimeManipulation)),
            new Category("saving", "Saving",
                nameof(MultiplayerGameRules.SavePlayerState),
                nameof(MultiplayerGameRules.SavePlayerInventory),
                nameof(MultiplayerGameRules.SavePlayerPosition)),
            new Category("cheats", "Cheats and Debug",
                nameof(MultiplayerGameRules.sv_cheats),
                nameof(MultiplayerGameRules.AllowClientCheatCommands),
                nameof(MultiplayerGameRules.DebugWorldSaveSystem)),
            new Category("dedicated", "Dedicated Server",
                nameof(MultiplayerGameRules.AutoContinue),
                nameof(MultiplayerGameRules.AutoMinPlrsToStart),
                nameof(MultiplayerGameRules.AutoExitWhenAllDied),
                nameof(MultiplayerGameRules.AutoExitWhenAllLeft))
        };

        /// <summary>
        /// This category is kept out of All, so Group's table loop never fills it; Group adds it
        /// only when fields are left over.
        /// </summary>
        static readonly Category OtherCategory =
            new Category(OtherId, "Other");

        /// <summary>
        /// DefaultValue reads from this instance, so writing to any of its fields would change what
        /// counts as default for every caller.
        /// </summary>
        static readonly MultiplayerGameRules Defaults =
            new MultiplayerGameRules();

        /// <summary>
        /// Static and never saved, so every category starts closed in a new session.
        /// </summary>
        static readonly Dictionary<string, bool> expanded =
            new Dictionary<string, bool>();

        // Session only. A category with no entry counts as closed.
        public static bool IsExpanded(Category category)
        {
            bool open;
            return expanded.TryGetValue(category.id, out open) && open;
        }

        public static void SetExpanded(Category category, bool open)
        {
            expanded[category.id] = open;
        }

        public static void SetAllExpanded(bool open)
        {
            // Append yields a new sequence and leaves All unchanged; it includes "other" so that
            // category toggles too, even when Group has not produced it.
            foreach (Category category in All.Append(OtherCategory))
            {
                expanded[category.id] = open;
            }
        }

        // The value a freshly constructed rule set holds.
        public static object DefaultValue(FieldInfo field)
        {
            // The field must belong to MultiplayerGameRules or a base type; reflection throws
            // ArgumentException for a FieldInfo from an unrelated type.
            return field.GetValue(Defaults);
        }

        // Exact comparison, except floats, which count as default
        // when within 0.05 of it.
        public static bool IsDefault(FieldInfo field, object current)
        {
            object def = DefaultValue(field);

            // Both values must be floats. For example, default 1.0 and current 1.03 count as
            // default, while 1.1 does not; double or int fields fall through to exact comparison.
            if (current is float a && def is float b)
            {
                return Math.Abs(a - b) < 0.05f;
            }

            // The static object.Equals treats two nulls as equal and compares boxed values through
            // the type's own Equals, so two boxed ints with equal values match, but a boxed int
            // never equals a boxed long.
            return Equals(current, def);
        }

        // Category order and rule order from the tables above, with
        // every leftover rule in "other".
        public static List<(Category category, List<FieldInfo> fields)>
            Group(IEnumerable<FieldInfo> fields)
        {
            // ToDictionary throws on duplicate field names. The fields sequence is enumerated
            // again further down, so it must give the same items both times.
            Dictionary<string, FieldInfo> byName =
                fields.ToDictionary(f => f.Name);

            List<(Category, List<FieldInfo>)> ordered =
                new List<(Category, List<FieldInfo>)>();

            HashSet<string> placed = new HashSet<string>();

            foreach (Category category in All)
            {
                List<FieldInfo> kin = new List<FieldInfo>();

                foreach (string name in category.ruleNames)
                {
                    // placed.Add returns false for a name that an earlier category already
                    // claimed, so a name listed twice goes to its first category. Names missing
                    // from the given fields are skipped.
                    if (byName.TryGetValue(name, out FieldInfo field)
                        && placed.Add(name))
                    {
                        kin.Add(field);
                    }
                }

                // A category with none of its rules present is left out of the result entirely.
                if (kin.Count > 0)
                {
                    ordered.Add((category, kin));
                }
            }

            // This keeps the caller's field order. If the input is A, PVP, B and only PVP is
            // listed in a category, "other" holds A then B.
            List<FieldInfo> other = fields.Where(f => !placed.Contains(f.Name))
                .ToList();

            if (other.Count > 0)
            {
                ordered.Add((OtherCategory, other));
            }

            // Listed categories come first in table order, each holding its rules in listed order,
            // and "other" comes last when it exists.
            return ordered;
        }
    }
}
