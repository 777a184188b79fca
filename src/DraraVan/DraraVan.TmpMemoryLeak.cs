/*
 * Logs when a TextMeshPro text's character info array grows large. Arm patches SetArraySizes on
 * TextMeshPro and TextMeshProUGUI. The prefix stores the array length in Harmony's __state, and
 * the postfix compares it with the length after the call. A growth is logged only when it reaches
 * at least 160 entries and exceeds the largest size already logged for that instance. At most 40
 * lines are written in total, each with the object path and the start of the text.
 */
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace DraraVan
{
    internal static class EvidenceTmpMemoryLeak
    {
        internal static int Lines;

        private const int MinEntries = 160;
        private const int MaxLines = 40;

        /// <summary>
        /// Largest logged length per instance id. It is never cleared, so each instance logs only
        /// new highs.
        /// </summary>
        private static readonly Dictionary<int, int> Seen = new Dictionary<int, int>();

        internal static string Evidence()
        {
            return "tmpGrow=" + Lines;
        }

        internal static void Arm(Harmony harmony)
        {
            Bind(harmony, typeof(TextMeshPro));
            Bind(harmony, typeof(TextMeshProUGUI));
        }

        private static void Bind(Harmony harmony, System.Type type)
        {
            var target = AccessTools.Method(type, "SetArraySizes");
            if (target == null)
            {
                FindTheBug.Write("tmp grow log missed SetArraySizes on " + type.Name);
                return;
            }
            harmony.Patch(target,
                new HarmonyMethod(typeof(EvidenceTmpMemoryLeak), nameof(Prefix)),
                new HarmonyMethod(typeof(EvidenceTmpMemoryLeak), nameof(Postfix)));
        }

        private static void Prefix(TMP_Text __instance, ref int __state)
        {
            var info = __instance.textInfo != null ? __instance.textInfo.characterInfo : null;
            // The prefix runs even while On is false, because the hook stays patched; the On check
            // is in the postfix.
            __state = info != null ? info.Length : 0;
        }

        private static void Postfix(TMP_Text __instance, int __state)
        {
            if (!FindTheBug.On || Lines >= MaxLines || __instance == null)
            {
                return;
            }

            var info = __instance.textInfo != null ? __instance.textInfo.characterInfo : null;
            int now = info != null ? info.Length : 0;
            // For example, 128 growing to 256 logs, 64 to 128 is under the floor, and an unchanged
            // length is skipped.
            if (now < MinEntries || now <= __state)
            {
                return;
            }

            int id = __instance.GetInstanceID();
            int previous;
            if (Seen.TryGetValue(id, out previous) && now <= previous)
            {
                return;
            }
            Seen[id] = now;
            Lines++;

            string shown = __instance.text ?? "";
            int cut = shown.IndexOf('\n');
            // Cuts at the first newline if it falls within 80 characters, else at 80 or the text
            // length if shorter. For example, 200 characters with a newline at 120 gives 80.
            if (cut < 0 || cut > 80)
            {
                cut = shown.Length < 80 ? shown.Length : 80;
            }
            string snippet = shown.Substring(0, cut);

            FindTheBug.Write("tmp grow path=" + PathOf(__instance) + " old=" + __state + " new=" + now + " chars=" + shown.Length + " \"" + snippet + "\"");
        }

        private static string PathOf(Component component)
        {
            var t = component.transform;
            string path = t.name;
            // At most six ancestors are added, so deep objects show only the nearest part of their
            // path.
            for (int i = 0; t.parent != null && i < 6; i++)
            {
                t = t.parent;
                path = t.name + "/" + path;
            }
            return path;
        }
    }
}
