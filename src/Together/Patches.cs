/*
 * Keeps a multiplayer player's character species (0 to 2) in agreement across the pre-run
 * selection, ScavPlayer.selectedCharacter, the SyncBody's synced value and the Body's charType,
 * and gives text a per-species note font. Harmony patches on PreRunScript drive the
 * character-select wait UI, and patches on PlayerCamera, SurvivorNote and ScrollableText align the
 * saved selection and fonts with the local player. CharacterSpawn resolves which species wins,
 * caches one inactive prefab per species, and rebuilds a body mesh by destroying the old root and
 * creating a new character on the retained SyncBody. Skills, camera binding, checkpoints and
 * talker fonts are then reapplied to the new body. TalkerSpeciesFont gives each talker its
 * species' note font, with the other note fonts wired in as fallbacks.
 */
using System.Collections.Generic;
using CasualtiesTogetherUtils;
using HarmonyLib;
using Unity.VisualScripting;
using UnityEngine;
using UnityEngine.UI;

namespace Together;

[HarmonyPatch(typeof(PreRunScript), "Start")]
static class PreRunScript_Start_CharSelectWaitHooksPatch
{
  static void Postfix(PreRunScript __instance)
  {
    _ = Net.IsRunning;
    CharacterSelectWait.EnsureUiHooks(__instance);
  }
}

[HarmonyPatch(typeof(PreRunScript), "Update")]
static class PreRunScript_Update_CharSelectWaitPatch
{
  /// <summary>
  /// Runs every frame, so the hooks are re-checked each time, and they are in place before TickUi
  /// runs.
  /// </summary>
  static void Postfix(PreRunScript __instance)
  {
    CharacterSelectWait.EnsureUiHooks(__instance);
    CharacterSelectWait.TickUi();
  }
}

/// <summary>
/// Species spawning and reconciliation; every species index passes through ClampChar before it
/// indexes the arrays below.
/// </summary>
public static class CharacterSpawn
{
  /// <summary>
  /// Indexed by species: 0 Experiment, 1 Milky, 2 Dune, the same order SaveSpeciesName maps to.
  /// </summary>
  static readonly string[] PrefabPaths = {
    "Special/Characters/Experiment",
    "Special/Characters/Milky",
    "Special/Characters/Dune",
  };
  /// <summary>
  /// One lazily filled slot per species, each holding an inactive template that
  /// InstantiateCharacter clones.
  /// </summary>
  static readonly GameObject?[] PrefabCache = new GameObject[3];
  // Note-font registry.  CacheNoteFonts grabs the array from a SurvivorNote
  // that is still alive; EnsureNoteFonts searches loaded SurvivorNotes and
  // falls back to Resources loads.
  static TMPro.TMP_FontAsset[]? _noteFonts;

  /// <summary>
  /// Pins any value into 0..2, e.g. -1 becomes 0, 5 becomes 2 and 1 stays 1.
  /// </summary>
  public static int ClampChar(int chr)
  {
    if (chr < 0) return 0;
    if (chr > 2) return 2;
    return chr;
  }

  /// <summary>
  /// With both sources present and in agreement, that value is returned. When they differ, a pure
  /// client adopts the SyncBody value and writes it back into the player, e.g. player 0 and body 2
  /// gives 2. A server or host returns the player's 0 and changes nothing. With one source, that
  /// one is used.
  /// </summary>
  public static int ResolveCharForPlayer(ScavPlayer? plr, SyncBody? sb)
  {
    if (plr != null && sb != null)
    {
      int playerChar = ClampChar(plr.selectedCharacter);
      int bodyChar = ClampChar(sb.characterSelected.Value);
      if (playerChar != bodyChar)
      {
        // Client: no authoritative body — trust SyncBody so prefab matches the mesh.
        if (Net.IsClient && !Net.IsServer)
        {
          plr.selectedCharacter = (byte)bodyChar;
          return bodyChar;
        }
        return playerChar;
      }
      return playerChar;
    }
    if (plr != null) return ClampChar(plr.selectedCharacter);
    if (sb != null) return ClampChar(sb.characterSelected.Value);
    // Neither source is known, so the local pre-run choice is used.
    return ClampChar(PreRunScript.characterSelected);
  }

  public static GameObject InstantiateCharacter(int chr, string name)
  {
    chr = ClampChar(chr);
    // The cached template is kept inactive, so the clone is activated explicitly.
    GameObject copy = UnityEngine.Object.Instantiate(GetOrCreatePrefab(chr));
    copy.name = "Character_" + name;
    copy.SetActive(true);
    return copy;
  }

  /// <summary>
  /// The cache is checked by the Body charType inside it, and a mismatching entry is dropped and
  /// rebuilt. Because UnityEngine.Object overloads ==, a destroyed template also reads as null and
  /// falls through.
  /// </summary>
  public static GameObject GetOrCreatePrefab(int chr)
  {
    chr = ClampChar(chr);
    if (PrefabCache[chr] != null)
    {
      var cached = PrefabCache[chr]!.GetComponentInChildren<Body>(true);
      if (cached != null && ClampChar(cached.charType) == chr)
        return PrefabCache[chr]!;
      PrefabCache[chr] = null;
    }

    // Reuse the already-hinged offline prefab for Experiment (stays inactive)
    if (chr == 0 && ServerMain.CHARACTER_PREFAB != null)
    {
      var printBody = ServerMain.CHARACTER_PREFAB.GetComponentInChildren<Body>(true);
      if (printBody != null && ClampChar(printBody.charType) == 0)
      {
        // The existing Experiment prefab is reset to stock before it is adopted as the cached
        // template.
        MpBody.ResetBodyToStock(printBody);
        PrefabCache[0] = ServerMain.CHARACTER_PREFAB;
        return PrefabCache[0]!;
      }
    }

    // A live character is created, its hinge state is recorded, and then it is copied, so the
    // template also carries the SavedHingeJointState components.
    var go = Utils.Create(PrefabPaths[chr], Vector2.zero, 0f);
    CaptureHingeState(go);
    var print = UnityEngine.Object.Instantiate(go);
    // The template is deactivated so it does not simulate or show in the scene.
    print.SetActive(false);
    MpBody.ResetBodyToStock(print.GetComponentInChildren<Body>(true));
    PrefabCache[chr] = print;
    // Publishing the species 0 template here lets the branch above reuse it on a later call.
    if (chr == 0) ServerMain.CHARACTER_PREFAB = print;

    // The live original is destroyed unless it is the root the camera currently follows (the
    // body's parent, or the body itself when it has no parent).
    if (PlayerCamera.main == null || PlayerCamera.main.body == null || (PlayerCamera.main.body.transform.parent != null ? PlayerCamera.main.body.transform.parent.gameObject : PlayerCamera.main.body.gameObject) != go)
      UnityEngine.Object.Destroy(go);

    return PrefabCache[chr]!;
  }

  static void CaptureHingeState(GameObject root)
  {
    // Joints that already carry saved state are skipped, so a repeated call never overwrites the
    // first capture.
    foreach (var j in root.GetComponentsInChildren<HingeJoint2D>())
    {
      if (j.GetComponent<ClientMain.SavedHingeJointState>() != null) continue;
      var s = j.gameObject.AddComponent<ClientMain.SavedHingeJointState>();
      s.a = j.transform.localPosition;
      s.b = j.transform.localRotation;
      s.aa = j.connectedBody.transform.localPosition;
      s.bb = j.connectedBody.transform.localRotation;
      s.useLimits = j.useLimits;
      s.limitsmax = j.limits.max;
      s.limitsmin = j.limits.min;
      s.referenceAngle = j.referenceAngle;
      s.hinge = j;
      s.connectedBody = j.connectedBody;
    }
  }

  /// <summary>
  /// Both the player and the SyncBody receive the resolved species; on a mismatching client this is
  /// the SyncBody's own value.
  /// </summary>
  public static void ApplySelectedToSyncBody(SyncBody? sb, ScavPlayer? plr)
  {
    if (sb == null) return;
    byte chr = (byte)ResolveCharForPlayer(plr, sb);
    if (plr != null) plr.selectedCharacter = chr;
    sb.characterSelected.Value = chr;
  }

  public static string SaveSpeciesName(int chr)
  {
    // Out-of-range input is clamped first, e.g. 7 gives "Dune" and -3 gives "Experiment".
    switch (ClampChar(chr))
    {
      case 1: return "Milky";
      case 2: return "Dune";
      default: return "Experiment";
    }
  }

  // Server: swap species AND rebuild the body mesh when the species differs.
  // dropInventory=true drops the held items before the rebuild; false keeps them.
  // The SyncBody species field is written before any mesh work.
  public static void ServerForceSwapSpecies(ScavPlayer plr, int chr, bool wipeXp, bool dropInventory = true)
  {
    if (!Net.IsServer || plr == null) return;
    chr = ClampChar(chr);
    // Read only for the log line, and taken from the mesh when one exists.
    int oldChr = plr.body != null ? ClampChar(plr.body.charType) : ClampChar(plr.selectedCharacter);

    int oldStr = 0, oldRes = 0, oldInt = 0;
    float oldExpStr = 0f, oldExpRes = 0f, oldExpInt = 0f;
    // A snapshot of levels and experience is taken only when XP is kept and there are skills to
    // copy.
    bool preserveStats = !wipeXp && plr.body != null && plr.body.skills != null;
    if (preserveStats)
    {
      var s = plr.body!.skills;
      oldStr = s.STR;
      oldRes = s.RES;
      oldInt = s.INT;
      oldExpStr = s.expSTR;
      oldExpRes = s.expRES;
      oldExpInt = s.expINT;
    }

    plr.selectedCharacter = (byte)chr;
    if (plr.IsLocal) PreRunScript.characterSelected = chr;

    SyncBody? sb = plr.netBody != null ? plr.netBody!.syncBody : null;
    if (sb != null)
    {
      // The synced species lands before the mesh is rebuilt against it.
      sb.characterSelected.Value = (byte)chr;
    }

    // Three cases: a mesh of another species is rebuilt; a matching mesh is restamped and
    // refreshed; a player with no body gets a new character.
    if (plr.body != null && plr.body!.charType != chr)
      RebuildBodyMesh(plr, chr, dropInventory);
    else if (plr.body != null)
    {
      plr.body!.charType = chr;
      ItemSync.RefreshWearableSpeciesSprites(plr.body);
      if (plr.body.talker != null) TalkerSpeciesFont.Apply(plr.body.talker);
    }
    else
    {
      NetBody.CreateNewPlayerCharacter(plr, sb);
      if (plr.netBody != null) ApplySelectedToSyncBody(plr.netBody.syncBody ?? sb, plr);
    }

    // The first branch resets skills for the new species. The second restores the snapshot,
    // recomputes the experience boundaries and switches to the new species' gain multipliers. The
    // last covers a body that had no snapshot, such as one just created.
    if (plr.body != null && plr.body.skills != null)
    {
      if (wipeXp)
        plr.body.skills.Setup(chr);
      else if (preserveStats)
      {
        var s = plr.body.skills;
        s.STR = oldStr;
        s.RES = oldRes;
        s.INT = oldInt;
        s.expSTR = oldExpStr;
        s.expRES = oldExpRes;
        s.expINT = oldExpInt;
        s.UpdateExpBoundaries();
        // The multiplier array is read as STR, RES, INT in that order.
        var m = Skills.BaseMultipliers(chr);
        s.STRGainMult = m[0];
        s.RESGainMult = m[1];
        s.INTGainMult = m[2];
      }
      else
        plr.body.skills.Setup(chr);
    }

    // A rebuild replaces the Body, so the local camera and moodles must point at the new one.
    RebindLocalCamera(plr);
    if (plr.netBody != null) MedicalSync.ForceHealth(plr.netBody);
    // The checkpoint is updated so a later load restores the forced species.
    PlayerCheckpoint.RememberSpecies(plr.GetPersistentId(), SaveSpeciesName(chr), 0);
    PlayerCheckpoint.WriteOne(plr, false);
    log.warn($"[Species] force-swap \"{plr.playerName}\" {oldChr}->{chr} wipeXp={wipeXp}");
    plr.Server_DoAlertSingle("<key:species_forced> " + SaveSpeciesName(chr), true);
  }

  // Client: authoritative PresentPlayer/host sets selectedCharacter; keep local mesh in sync.
  public static void ClientRebuildLocalBodyIfNeeded(ScavPlayer plr, SyncBody sb, int want)
  {
    // Only a pure client acts, and only for its own player.
    if (Net.IsServer || plr == null || !plr.IsLocal) return;
    want = ClampChar(want);
    plr.selectedCharacter = (byte)want;
    PreRunScript.characterSelected = want;
    // The mesh already matches, so only sprites and the talker font are refreshed.
    if (plr.body != null && plr.body!.charType == want)
    {
      ItemSync.RefreshWearableSpeciesSprites(plr.body);
      if (plr.body.talker != null) TalkerSpeciesFont.Apply(plr.body.talker);
      return;
    }
    RebuildBodyMesh(plr, want, dropInventory: true);
    RebindLocalCamera(plr);
  }

  static void RebuildBodyMesh(ScavPlayer plr, int want, bool dropInventory)
  {
    if (plr == null || plr.body == null) return;
    want = ClampChar(want);
    // The SyncBody, the NetBody and the position are kept before plr.body is cleared, because the
    // old mesh is destroyed next.
    SyncBody? retainedForce = plr.netBody != null ? plr.netBody!.syncBody : null;
    Vector2 pos = plr.body!.transform.position;
    NetBody? retainedNb = plr.netBody;
    log.warn($"[Species] rebuild \"{plr.playerName}\" {plr.body!.charType}->{want}");
    if (dropInventory)
    {
      // A failure while dropping items is logged, and the rebuild goes on anyway.
      try
      {
        Util.Body_DropAllItems(plr.body);
      }
      catch (System.Exception e)
      {
        log.error(e);
      }
    }
    plr.body = null;
    if (retainedNb != null)
    {
      // Detach the SyncBody from the old mesh before destroying it.
      if (retainedForce != null && retainedForce.nb == retainedNb) retainedForce.nb = null;
      ForceDestroyNetBodyMesh(retainedNb);
    }
    // The new character is built on the retained SyncBody so the synced state carries over.
    NetBody.CreateNewPlayerCharacter(plr, retainedForce);
    if (plr.netBody != null)
    {
      plr.netBody.SetBodyPosition(pos);
      ApplySelectedToSyncBody(plr.netBody.syncBody ?? retainedForce, plr);
      // Stamp the species on the new mesh and refresh its species sprites and talker font.
      if (plr.body != null)
      {
        plr.body!.charType = want;
        ItemSync.RefreshWearableSpeciesSprites(plr.body);
        if (plr.body.talker != null) TalkerSpeciesFont.Apply(plr.body.talker);
      }
    }
  }

  /// <summary>
  /// Does nothing for remote players or when there is no camera; otherwise the camera and the
  /// moodle manager follow the current body.
  /// </summary>
  static void RebindLocalCamera(ScavPlayer plr)
  {
    if (plr == null || !plr.IsLocal || plr.body == null || PlayerCamera.main == null) return;
    PlayerCamera.main.body = plr.body;
    if (MoodleManager.main != null) MoodleManager.main.body = plr.body;
  }

  // Server-side rebuild when the body's species does not match the selected character.
  public static void ServerRebuildBodyIfSpeciesMismatch(ScavPlayer plr)
  {
    // Same teardown as RebuildBodyMesh, but inventory is never dropped and the new body is
    // finished by EnsureBodySpecies.
    if (!Net.IsServer || plr == null || plr.body == null) return;
    int want = ClampChar(plr.selectedCharacter);
    if (plr.body!.charType == want) return;

    SyncBody? retainedForce = plr.netBody != null ? plr.netBody!.syncBody : null;
    Vector2 pos = plr.body!.transform.position;
    NetBody? retainedNb = plr.netBody;

    log.warn($"[Species] rebuild \"{plr.playerName}\" {plr.body!.charType}->{want}");
    plr.body = null;
    if (retainedNb != null)
    {
      // Detach the SyncBody from the old mesh before destroying it.
      if (retainedForce != null && retainedForce.nb == retainedNb) retainedForce.nb = null;
      ForceDestroyNetBodyMesh(retainedNb);
    }
    NetBody.CreateNewPlayerCharacter(plr, retainedForce);
    if (plr.netBody != null)
    {
      plr.netBody.SetBodyPosition(pos);
      ApplySelectedToSyncBody(plr.netBody.syncBody ?? retainedForce, plr);
      EnsureBodySpecies(plr.body!);
    }
  }

  // Hard destroy: drops the player from the living/dead lists and destroys the mesh root.
  static void ForceDestroyNetBodyMesh(NetBody npc)
  {
    // The player leaves both player lists before the mesh goes away.
    if (npc == null) return;
    if (npc.IsPlayer && npc.plr != null)
    {
      ScavPlayer.AllLivingPlayers.Remove(npc.plr);
      ScavPlayer.AllDeadPlayers.Remove(npc.plr);
    }
    // The parent is destroyed when present, which is the same root rule GetOrCreatePrefab uses for
    // the camera body.
    UnityEngine.Object.Destroy(npc.transform.parent != null ? npc.transform.parent!.gameObject : npc.gameObject);
  }

  public static void EnsureBodySpecies(Body body)
  {
    // Acts only while networking runs, and only on bodies whose NetBody has a player or a
    // SyncBody.
    if (body == null || !Net.IsRunning) return;
    if (!body.TryGetNetBody(out var nb) || nb == null) return;
    if (nb.plr == null && nb.syncBody == null) return;
    int want = ResolveCharForPlayer(nb.plr, nb.syncBody);
    if (body.charType == want) return;
    int oldChr = body.charType;
    log.warn($"[Species] body.charType {oldChr}->{want} on \"{body.name}\"");

    // On the server, the player's own body is rebuilt as a whole mesh instead of being restamped
    // in place.
    if (Net.IsServer && nb.plr != null && nb.plr!.body == body)
    {
      ServerRebuildBodyIfSpeciesMismatch(nb.plr!);
      return;
    }

    body.charType = want;
    ItemSync.RefreshWearableSpeciesSprites(body);
    if (body.skills != null)
    {
      var oldBase = Skills.BaseSkills(ClampChar(oldChr));
      var s = body.skills;
      // Skills are reset only when they still equal the old species' base values, so trained stats
      // survive a species stamp.
      if (s.STR == oldBase[0] && s.RES == oldBase[1] && s.INT == oldBase[2])
        s.Setup(want);
    }
    if (body.talker != null) TalkerSpeciesFont.Apply(body.talker);
  }

  // ------------------------------------------------------------------
  // Per-character note / speech fonts.  The fonts array is cached once any
  // SurvivorNote holds it, then served from the cache.
  // ------------------------------------------------------------------

  // Cache the fonts array the first time a non-empty one is seen.
  public static void CacheNoteFonts(TMPro.TMP_FontAsset[]? fonts)
  {
    // The first non-empty array wins, and later calls are ignored.
    if (fonts == null || fonts.Length == 0 || _noteFonts != null) return;
    _noteFonts = fonts;
    var names = new string[fonts.Length];
    for (int i = 0; i < fonts.Length; i++) names[i] = fonts[i] != null ? fonts[i]!.name : "null";
    log.warn($"[TalkerFont] cached note fonts [{string.Join(", ", names)}]");
  }

  /// <summary>
  /// Search order: a scene SurvivorNote (inactive ones included), then any loaded SurvivorNote that
  /// has fonts, then the listed Resources paths.
  /// </summary>
  static void EnsureNoteFonts()
  {
    if (_noteFonts != null) return;

    SurvivorNote? note = UnityEngine.Object.FindObjectOfType<SurvivorNote>(true);
    if (note == null || note.fonts == null || note.fonts.Length == 0)
    {
      // Resources.FindObjectsOfTypeAll also returns loaded assets and prefabs that are not in a
      // scene.
      var all = UnityEngine.Resources.FindObjectsOfTypeAll<SurvivorNote>();
      for (int i = 0; i < all.Length; i++)
      {
        if (all[i] != null && all[i]!.fonts != null && all[i]!.fonts.Length > 0)
        {
          note = all[i];
          break;
        }
      }
    }
    if (note == null)
    {
      // Last resort: try the note prefab from Resources.
      foreach (var path in new[] { "LoreNote", "Special/LoreNote", "Special/survivornote", "survivornote" })
      {
        var go = UnityEngine.Resources.Load<GameObject>(path);
        if (go == null) continue;
        note = go.GetComponent<SurvivorNote>();
        if (note == null) note = go.GetComponentInChildren<SurvivorNote>(true);
        if (note != null && note.fonts != null && note.fonts.Length > 0) break;
        // Cleared so a note found at one path with no fonts is not kept as the result.
        note = null;
      }
    }
    if (note != null && note.fonts != null && note.fonts.Length > 0)
    {
      CacheNoteFonts(note.fonts);
    }
  }

  /// <summary>
  /// Returns null when no fonts are cached or the array is too short, e.g. a two-font array with
  /// species 2.
  /// </summary>
  public static TMPro.TMP_FontAsset? GetNoteFont(int chr)
  {
    EnsureNoteFonts();
    chr = ClampChar(chr);
    if (_noteFonts != null && chr < _noteFonts.Length) return _noteFonts[chr];
    return null;
  }

  /// <summary>
  /// Precedence: the local body's charType, then the local player's selection, then the pre-run
  /// choice; GetNoteFont clamps the result.
  /// </summary>
  public static TMPro.TMP_FontAsset? GetLocalNoteFont()
  {
    int chr = PreRunScript.characterSelected;
    if (Util.TryGetLocalBody(out Body body))
      chr = body.charType;
    else if (ScavPlayer.LocalPlayer != null)
      chr = ScavPlayer.LocalPlayer.selectedCharacter;
    return GetNoteFont(chr);
  }
}

// Read the per-character note fonts once SurvivorNote exists.
[HarmonyPatch(typeof(SurvivorNote), "Start")]
static class SurvivorNote_Start_CacheFonts_MultiplayerPatch
{
  static void Postfix(SurvivorNote __instance)
  {
    if (!Net.IsRunning || __instance == null) return;
    CharacterSpawn.CacheNoteFonts(__instance.fonts);
  }
}

// Keep lastchar honest in MP: UI/scroll reads paths that use PreRunScript.characterSelected
// or PlayerPrefs.GetInt("lastchar", …).  Those must match the local player's selected character,
// otherwise the local body can rebuild as the wrong mesh.
[HarmonyPatch(typeof(PlayerCamera), "Awake")]
static class PlayerCamera_Awake_CharacterSelect_MultiplayerPatch
{
  /// <summary>
  /// With no local player yet, the current pre-run value is written back to PlayerPrefs unchanged.
  /// </summary>
  static void Prefix(PlayerCamera __instance)
  {
    if (!Net.IsRunning) return;
    int chr = PreRunScript.characterSelected;
    if (ScavPlayer.LocalPlayer != null)
      chr = CharacterSpawn.ClampChar(ScavPlayer.LocalPlayer.selectedCharacter);
    PreRunScript.characterSelected = chr;
    PlayerPrefs.SetInt("lastchar", chr);
  }
}

// In MP, scrollable text without an explicit font uses the local character's note font.
[HarmonyPatch(typeof(ScrollableText), "CreateText")]
static class ScrollableText_CreateText_CharFont_MultiplayerPatch
{
  /// <summary>
  /// Only an unspecified font is filled in; cover text and cutscenes keep the default.
  /// </summary>
  static void Prefix(bool cover, ref TMPro.TMP_FontAsset? font)
  {
    if (!Net.IsRunning || font != null || cover || SharedMain.IsInCutscene) return;
    var local = CharacterSpawn.GetLocalNoteFont();
    if (local != null) font = local;
  }
}

// ------------------------------------------------------------------
// Per-character TALK fonts: talkers get the note font of their body's
// species, with the other note fonts wired in as fallbacks.
// ------------------------------------------------------------------

public static class TalkerSpeciesFont
{
  /// <summary>
  /// -1 marks the size as not yet read.
  /// </summary>
  static float _experimentTalkSize = -1f;

  static TMPro.TMP_FontAsset? _expTalkFont;
  /// <summary>
  /// Font asset instance IDs, so the punctuation log and the fallback wiring each run once per
  /// asset.
  /// </summary>
  static readonly System.Collections.Generic.HashSet<int> _fontsLogged = new System.Collections.Generic.HashSet<int>();
  static readonly System.Collections.Generic.HashSet<int> _fontsFallbackReady = new System.Collections.Generic.HashSet<int>();
  /// <summary>
  /// The missing-font warning is logged once per session.
  /// </summary>
  static bool _missingFontLogged;
  const string ProbePunctuation = ".,!?;:'\"-";

  /// <summary>
  /// A NetBody's IsPlayer flag decides first; without a NetBody, the player dictionary is
  /// consulted.
  /// </summary>
  public static bool IsPlayerTalker(Talker talker)
  {
    if (talker == null) return false;
    var body = (talker.body != null) ? talker.body : talker.GetComponentInParent<Body>();
    if (body == null) return false;
    if (body.TryGetNetBody(out var nb))
      return nb.IsPlayer;
    return ScavPlayer.BodyToPlayerDict.ContainsKey(body);
  }

  public static bool UseDefaultTalkerFonts() => UIBullshit.USE_DEFAULT_TALKER_FONT;
  /// <summary>
  /// Species fonts need their own toggle on and the default-font toggle off.
  /// </summary>
  public static bool CustomFontsOn() => UIBullshit.USE_TALKER_SPECIES_FONT && !UseDefaultTalkerFonts();

  /// <summary>
  /// Turning fonts off tears down the exemptions even when networking is not running.
  /// </summary>
  public static void RefreshAll()
  {
    if (!CustomFontsOn())
    {
      TalkerPixelExempt.Teardown();
      return;
    }
    if (!Net.IsRunning) return;
    foreach (var talker in UnityEngine.Object.FindObjectsOfType<Talker>())
      Apply(talker);
  }

  public static void Apply(Talker talker)
  {
    if (!Net.IsRunning || talker == null || talker.text == null) return;
    var body = (talker.body != null) ? talker.body : talker.GetComponent<Body>();
    if (body == null) return;
    if (!CustomFontsOn())
    {
      TalkerPixelExempt.Teardown();
      return;
    }
    // The species is reconciled first so the font matches it; on the server this can rebuild the
    // mesh.
    CharacterSpawn.EnsureBodySpecies(body);
    EnsureExperimentTalkSize();

    int chr = CharacterSpawn.ClampChar(body.charType);

    TMPro.TMP_FontAsset? font = CharacterSpawn.GetNoteFont(chr);
    if (font == null)
    {
      if (!_missingFontLogged)
      {
        _missingFontLogged = true;
        log.warn("[TalkerFont] note fonts missing on this peer; talker is on the default font");
      }
    }
    else
    {
      WireNoteFontFallbacks(font, chr);

      // Remember the talker's original font and size before switching to the species font.
      var container = talker.GetOrAddComponent<AnyDataContainerComponent>();
      // The original font and size are stored only while the talker still shows another font, so
      // the species font is never recorded as the default.
      if (talker.text.font != null && talker.text.font != font)
      {
        container.GetOrAdd<TMPro.TMP_FontAsset>("DefaultTalkerFont", talker.text.font);
        container.GetOrAdd<float>("DefaultTalkerFontSize", talker.text.fontSize);
      }
      if (talker.text.font != font)
        talker.text.font = font;
    }

    // These text settings and the exemption are applied even when no note font was found.
    talker.text.richText = true;
    talker.text.enableAutoSizing = false;
    talker.text.extraPadding = true;

    TalkerPixelExempt.Exempt(talker);
  }

  // Lazily reads the Experiment talk font and size from the ExpTalkText prefab;
  // the size falls back to 3 when the prefab can't be resolved.
  static void EnsureExperimentTalkSize()
  {
    // Returns early only when both values are cached; otherwise each call tries the loads again.
    if (_experimentTalkSize > 0f && _expTalkFont != null) return;
    UnityEngine.GameObject? prefab = UnityEngine.Resources.Load<GameObject>("Special/ExpTalkText");
    if (prefab == null)
      prefab = UnityEngine.Resources.Load<GameObject>("ExpTalkText");
    if (prefab != null)
    {
      var tmp = prefab.GetComponent<TMPro.TextMeshPro>();
      if (tmp == null) tmp = prefab.GetComponentInChildren<TMPro.TextMeshPro>(true);
      if (tmp != null)
      {
        if (_expTalkFont == null) _expTalkFont = tmp.font;
        if (_experimentTalkSize <= 0f && tmp.fontSize > 0f) _experimentTalkSize = tmp.fontSize;
      }
    }
    // The size defaults to 3 when no positive size was read.
    if (_experimentTalkSize <= 0f) _experimentTalkSize = 3f;
  }

  // Once per font asset: logs which punctuation the font has, then adds the
  // first two note fonts and the Experiment talk font to its fallback table.
  static void WireNoteFontFallbacks(TMPro.TMP_FontAsset noteFont, int charType)
  {
    if (noteFont == null) return;
    int id = noteFont.GetInstanceID();
    if (!_fontsLogged.Contains(id))
    {
      _fontsLogged.Add(id);
      var missing = new System.Collections.Generic.List<string>();
      var native = new System.Collections.Generic.List<string>();
      for (int i = 0; i < ProbePunctuation.Length; i++)
      {
        char probe = ProbePunctuation[i];
        // The double quote is labelled "quot" in the log.
        string label = probe == '"' ? "quot" : probe.ToString();
        if (noteFont.HasCharacter(probe, false, false))
          native.Add(label);
        else
          missing.Add(label);
      }
      log.warn($"[TalkerFont] charType={charType} font=\"{noteFont.name}\" native=[{string.Join(" ", native)}] missing=[{string.Join(" ", missing)}]");
    }
    if (_fontsFallbackReady.Contains(id))
      return;
    _fontsFallbackReady.Add(id);

    // Existing fallbacks, minus the font itself and duplicates, come first, followed by note fonts
    // 0 and 1 and the Experiment talk font. For example, the Dune font gains all three of these.
    var table = new System.Collections.Generic.List<TMPro.TMP_FontAsset>();
    if (noteFont.fallbackFontAssetTable != null)
      for (int i = 0; i < noteFont.fallbackFontAssetTable.Count; i++)
      {
        var f = noteFont.fallbackFontAssetTable[i];
        if (f != null && f != noteFont && !table.Contains(f))
          table.Add(f);
      }
    TMPro.TMP_FontAsset? noteI = CharacterSpawn.GetNoteFont(0);
    TMPro.TMP_FontAsset? noteII = CharacterSpawn.GetNoteFont(1);
    if (noteI != null && noteI != noteFont && !table.Contains(noteI)) table.Add(noteI);
    if (noteII != null && noteII != noteFont && !table.Contains(noteII)) table.Add(noteII);
    if (_expTalkFont != null && _expTalkFont != noteFont && !table.Contains(_expTalkFont)) table.Add(_expTalkFont);
    // The table is replaced on the shared asset, so every text using this font sees the new
    // fallbacks.
    noteFont.fallbackFontAssetTable = table;
  }

  public static float ExperimentTalkSize => (_experimentTalkSize > 0f) ? _experimentTalkSize : 3f;

  // Prefab ExpTalkText font.
  public static TMPro.TMP_FontAsset? ExperimentTalkFont => _expTalkFont;

  // A message is yelling when it has letters and every letter outside rich-text
  // tags is capitalized ("WHY ARE YOU HERE", "IT'S A TRAP"); "Hello" or a mixed
  // "It's A TRAP" are not.
  public static bool IsYelling(string? msg)
  {
    // Tags are skipped and non-letters are ignored, e.g. "<b>HI!</b>" is true and "123!" is false
    // because it has no letters. An unclosed '<' hides the rest of the string.
    if (string.IsNullOrEmpty(msg)) return false;
    bool hasLetter = false;
    bool inTag = false;
    for (int i = 0; i < msg!.Length; i++)
    {
      char c = msg[i];
      if (c == '<') { inTag = true; continue; }
      if (inTag) { if (c == '>') inTag = false; continue; }
      if (!char.IsLetter(c)) continue;
      hasLetter = true;
      if (!char.IsUpper(c)) return false;
    }
    return hasLetter;
  }
}
