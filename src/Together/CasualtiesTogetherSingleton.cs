using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Together;

/// <summary>
/// A part of the mod that runs as one MonoBehaviour for the whole game: each non-abstract subclass is added at
/// start (Multiplayer.Init) to one shared GameObject kept across scenes, so a message sent to one of them reaches
/// all. Each scene change sends them "LanrorexSingletonEvent_OnSceneChange"; the main menu scene sends
/// "UIManager_OnMainMenuLoad" through UIManager. World-only ones get their own object, with a world.
/// </summary>
public abstract class CasualtiesTogetherSingleton : MonoBehaviour
{
    private static readonly List<CasualtiesTogetherSingleton> all = new List<CasualtiesTogetherSingleton>();
    private static readonly List<Type> worldOnly = new List<Type>();
    private static bool hooked;
    private static GameObject holder;

    /// <summary>Creates one of each singleton (world-only ones wait for a world).</summary>
    internal static void CreateAll(Assembly assembly)
    {
        foreach (Type t in HarmonyLib.AccessTools.GetTypesFromAssembly(assembly))
        {
            if (t.IsAbstract || !typeof(CasualtiesTogetherSingleton).IsAssignableFrom(t)) continue;
            if (typeof(CasualtiesTogetherSingletonWorldOnly).IsAssignableFrom(t)) { worldOnly.Add(t); continue; }
            if (holder == null) { holder = new GameObject("CasualtiesTogether"); DontDestroyOnLoad(holder); }
            Create(t, holder);
        }
        if (hooked) return;
        hooked = true;
        SceneManager.activeSceneChanged += (_, __) => OnSceneChange();
    }

    private static void Create(Type t, GameObject go = null)
    {
        try
        {
            if (go == null) { go = new GameObject(t.Name); DontDestroyOnLoad(go); }
            all.Add((CasualtiesTogetherSingleton)go.AddComponent(t));
        }
        catch (Exception e) { log.error($"Singleton {t.Name}: {e}"); }
    }

    /// <summary>Tells every singleton the scene changed; world-only ones come with a world and go with it.</summary>
    private static void OnSceneChange()
    {
        bool inWorld = CasualtiesTogetherUtils.Util.IsInWorld();
        foreach (Type t in worldOnly)
        {
            CasualtiesTogetherSingleton existing = all.Find(s => s != null && s.GetType() == t);
            if (inWorld && existing == null) Create(t);
            else if (!inWorld && existing != null) { all.Remove(existing); Destroy(existing.gameObject); }
        }
        all.RemoveAll(s => s == null);
        var told = new HashSet<GameObject>();
        foreach (CasualtiesTogetherSingleton s in all.ToArray())
            if (told.Add(s.gameObject)) s.SendMessage("LanrorexSingletonEvent_OnSceneChange", SendMessageOptions.DontRequireReceiver);
    }
}
