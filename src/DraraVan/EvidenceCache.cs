/*
 * Traces the prefab cache pass, world generation, player placement, corpse starts, prefab resolves
 * and Resources Load/LoadAll calls through Harmony patches. Each line goes through Say, which
 * appends the frame, managed memory, thread, load nesting depth, time since world generation
 * began, the generating flag and the scene name. Targets from other assemblies are found by type
 * name, and any that are missing are skipped. BeforeResolve stores the last id so the tryinit line
 * can name it. The first finished TryInitialize sets _done, after which the corpse, resolve and
 * tryinit hooks stop logging while the load, worldgen, place and spawn-id hooks keep going.
 */
using CasualtiesTogetherUtils;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Threading;
using Together;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace DraraVan
{
    /// <summary>
    /// Traces the prefab pass itself: memory and thread before and after,
    /// with the duration and the nested load enter/exit.
    /// </summary>
    internal static class EvidenceCache
    {
        /// <summary>
        /// True between BeforeTryInit and AfterTryInit; it keeps a second tryinit line from opening
        /// while one is already open.
        /// </summary>
        private static bool _inside;
        /// <summary>
        /// Once set, it silences the corpse, resolve and tryinit hooks for the rest of the process.
        /// </summary>
        private static bool _done;
        /// <summary>
        /// Nesting level of patched Resources loads: prefixes raise it and postfixes lower it.
        /// </summary>
        private static int _depth;
        private static int _mainThread;
        /// <summary>
        /// A negative value means GenerateWorld has not been entered yet, so SinceGen prints "na".
        /// </summary>
        private static float _genStart = -1f;
        /// <summary>
        /// Id from the most recent ResolvePrefab, reused by the tryinit line.
        /// </summary>
        private static string _lastId = "";
        private static int _lines;

        internal static string Evidence() { return "cacheTrace=" + _lines; }

        internal static void Arm(Harmony harmony)
        {
            // Say compares every thread against this one to print main=1 or main=0, so "main"
            // means the thread that called Arm.
            _mainThread = Thread.CurrentThread.ManagedThreadId;
            MethodInfo start = AccessTools.Method(typeof(CorpseScript), "Start");
            if (start != null)
                harmony.Patch(start, new HarmonyMethod(typeof(EvidenceCache), "BeforeCorpse") { priority = Priority.First }, null, null);
            // Looking the type up by name means that, if it is absent, this hook is simply left
            // unpatched.
            Type custom = AccessTools.TypeByName("CUCoreLib.Helpers.CustomInstantiate");
            MethodInfo resolve = custom == null ? null : AccessTools.Method(custom, "ResolvePrefab");
            if (resolve != null)
                harmony.Patch(resolve, new HarmonyMethod(typeof(EvidenceCache), "BeforeResolve"), null);
            Type cache = AccessTools.TypeByName("CUCoreLib.Helpers.ResourceCache");
            MethodInfo full = cache == null ? null : AccessTools.Method(cache, "TryInitialize");
            if (full != null)
                harmony.Patch(full, new HarmonyMethod(typeof(EvidenceCache), "BeforeTryInit"),
                                    new HarmonyMethod(typeof(EvidenceCache), "AfterTryInit"));
            Type console = AccessTools.TypeByName("CUCoreLib.Patches.ConsolePatch");
            MethodInfo spawn = console == null ? null : AccessTools.Method(console, "GetVanillaSpawnIds");
            if (spawn != null)
                harmony.Patch(spawn, new HarmonyMethod(typeof(EvidenceCache), "BeforeSpawnIds"),
                                     new HarmonyMethod(typeof(EvidenceCache), "AfterSpawnIds"));
            MethodInfo genWorld = AccessTools.Method(typeof(WorldGeneration), "GenerateWorld");
            if (genWorld != null)
                harmony.Patch(genWorld, new HarmonyMethod(typeof(EvidenceCache), "WorldGenEnter"),
                                        new HarmonyMethod(typeof(EvidenceCache), "WorldGenExit"));
            MethodInfo place = AccessTools.Method(typeof(WorldGeneration), "WorldPlacePlayer");
            if (place != null)
                harmony.Patch(place, new HarmonyMethod(typeof(EvidenceCache), "PlaceEnter"),
                                     new HarmonyMethod(typeof(EvidenceCache), "PlaceExit"));
            // Only the (string, Type) overload of Load is patched.
            MethodInfo load = AccessTools.Method(typeof(Resources), "Load", new[] { typeof(string), typeof(Type) });
            if (load != null)
                harmony.Patch(load, new HarmonyMethod(typeof(EvidenceCache), "BeforeLoad"),
                                    new HarmonyMethod(typeof(EvidenceCache), "AfterLoad"));
            MethodInfo loadAll = null;
            // Takes the first public static generic LoadAll that reflection returns, as LoadAll<Object>,
            // whose code every reference type shares. Any other generic overload stays unpatched.
            MethodInfo[] all = typeof(Resources).GetMethods(BindingFlags.Public | BindingFlags.Static);
            for (int i = 0; i < all.Length; i++)
                if (all[i].Name == "LoadAll" && all[i].IsGenericMethod)
                {
                    loadAll = all[i].MakeGenericMethod(typeof(UnityEngine.Object));
                    break;
                }
            if (loadAll != null)
                harmony.Patch(loadAll, new HarmonyMethod(typeof(EvidenceCache), "BeforeLoadAll"),
                                       new HarmonyMethod(typeof(EvidenceCache), "AfterLoadAll"));
            // Printed even when some targets were not found and left unpatched.
            FindTheBug.Write("cache trace on");
        }

        private static void BeforeCorpse(CorpseScript __instance)
        {
            // Corpses are reported only until the cache pass has finished.
            if (_done || __instance == null) return;
            string cats = "null";
            if (__instance.categories != null)
            {
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < __instance.categories.Length; i++)
                {
                    if (i > 0) sb.Append(",");
                    sb.Append(__instance.categories[i]);
                }
                // For example, categories {A, B} give "2:A,B", and a null array gives "null".
                cats = __instance.categories.Length + ":" + sb;
            }
            Vector3 p = __instance.transform.position;
            Say("corpse id=" + __instance.GetInstanceID() + " name=" + __instance.name +
                " animal=" + (__instance.animalCorpse ? "1" : "0") +
                " cats=" + cats + " pos=" + p.x.ToString("0.0") + "," + p.y.ToString("0.0"));
        }

        private static void BeforeResolve(string id)
        {
            if (_done) return;
            _lastId = id ?? "";
            Say("resolve id=" + _lastId);
        }

        private static void BeforeTryInit()
        {
            // A call that arrives while a pass is open, or after one is done, logs nothing.
            if (_inside || _done) return;
            _inside = true;
            Say("tryinit id=" + _lastId + " stack=" + ShortStack());
            Say("full before");
        }

        private static void AfterTryInit()
        {
            if (!_inside) return;
            // PrefabCount is read after the pass, so it shows how many prefabs the pass left in
            // the cache.
            Say("full after prefabs=" + PrefabCount());
            _inside = false;
            // After this, only the first pass is ever traced.
            _done = true;
        }

        private static void BeforeSpawnIds() { Say("spawnids before"); }
        private static void AfterSpawnIds() { Say("spawnids after"); }

        private static void WorldGenEnter()
        {
            // Wall-clock realtimeSinceStartup is used, so the timing ignores time scale.
            _genStart = Time.realtimeSinceStartup;
            Say("worldgen enter");
        }

        private static void WorldGenExit() { Say("worldgen exit ms=" + SinceGen()); }
        private static void PlaceEnter() { Say("place enter"); }
        private static void PlaceExit() { Say("place exit"); }

        private static void BeforeLoad(string path, Type systemTypeInstance)
        {
            // Depth is raised before logging and lowered after logging, so an enter and its exit
            // print the same number. A Load nested in a Load prints enter 1, enter 2, exit 2, exit
            // 1.
            _depth++;
            string type = systemTypeInstance == null ? "" : systemTypeInstance.Name;
            Say("load enter depth=" + _depth + " kind=Load path=" + path + " type=" + type);
        }

        /// <summary>
        /// Harmony binds postfix parameters by name, so only path is taken here.
        /// </summary>
        private static void AfterLoad(string path)
        {
            Say("load exit depth=" + _depth + " kind=Load path=" + path);
            _depth--;
        }

        private static void BeforeLoadAll(string path)
        {
            _depth++;
            Say("load enter depth=" + _depth + " kind=LoadAll path=" + path);
        }

        private static void AfterLoadAll(string path)
        {
            Say("load exit depth=" + _depth + " kind=LoadAll path=" + path);
            _depth--;
        }

        private static int PrefabCount()
        {
            // Returns -1 when the type or field is missing or the value is not an IDictionary.
            Type cache = AccessTools.TypeByName("CUCoreLib.Helpers.ResourceCache");
            FieldInfo field = cache == null ? null : AccessTools.Field(cache, "AllPrefabs");
            if (field == null) return -1;
            IDictionary dict = field.GetValue(null) as IDictionary;
            return dict == null ? -1 : dict.Count;
        }

        private static string ShortStack()
        {
            // Keeps up to six frames, skipping frames from this class and from System.Environment,
            // and joins them with " | ".
            string[] lines = Environment.StackTrace.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            StringBuilder sb = new StringBuilder();
            int kept = 0;
            for (int i = 0; i < lines.Length && kept < 6; i++)
            {
                string at = lines[i].Trim();
                if (at.IndexOf("EvidenceCache", StringComparison.Ordinal) >= 0) continue;
                if (at.IndexOf("System.Environment", StringComparison.Ordinal) >= 0) continue;
                if (sb.Length > 0) sb.Append(" | ");
                sb.Append(at);
                kept++;
            }
            return sb.ToString();
        }

        private static string SinceGen()
        {
            if (_genStart < 0f) return "na";
            // Milliseconds since the last GenerateWorld entry. For example, start 12.0 and now
            // 12.35 give "350". The value keeps growing after exit because the start is never
            // reset.
            return ((Time.realtimeSinceStartup - _genStart) * 1000f).ToString("0");
        }

        private static void Say(string detail)
        {
            string gen = "?";
            string scene = "";
            try
            {
                scene = SceneManager.GetActiveScene().name;
                WorldGeneration world = WorldGeneration.world;
                gen = world == null ? "noworld" : (world.generatingWorld ? "1" : "0");
            }
            catch (Exception) { gen = "err"; }
            int thr = Thread.CurrentThread.ManagedThreadId;
            FindTheBug.Write("cache " + detail +
                " f=" + Time.frameCount +
                " mem=" + GC.GetTotalMemory(false) / 1048576L +
                " thr=" + thr + " main=" + (thr == _mainThread ? "1" : "0") +
                " depth=" + _depth +
                " since=" + SinceGen() +
                " gen=" + gen +
                " scene=" + scene);
            _lines++;
        }
    }
}
