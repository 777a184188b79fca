/*
 * Draws each talker's speech text as a screen-space copy on an overlay canvas under the player
 * camera's main canvas, and hides the talker's own text renderer while that copy exists. Harmony
 * patches drive it: Start and Talk apply TalkerSpeciesFont, LateUpdate calls SyncOne every frame,
 * and OnDestroy calls Remove. Exempt builds one Mirror per talker in a shared static list, made of
 * eight black offset copies plus a front text. SyncOne copies text, font, color and position into
 * the mirror and sizes it from world scale, camera projection and font cap height. Teardown
 * restores saved fonts and sizes, re-enables renderers and destroys everything; it runs when
 * custom fonts are off, networking stops, the main menu shows, and on every scene load.
 */
using CasualtiesTogetherUtils;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using Unity.VisualScripting;
using UnityEngine;
using UnityEngine.Experimental.Rendering.Universal;
using UnityEngine.SceneManagement;

namespace Together;
public static class TalkerPixelExempt
{
    /// <summary>
    /// Four side and four diagonal unit directions; CopyOutline scales entry i by the separation
    /// and uses it to shift outline[i], so this array's order and length define the outline copies.
    /// </summary>
    private static readonly Vector2[] OutlineOffsets =
    [
        new(-1f, 0f), new(1f, 0f), new(0f, -1f), new(0f, 1f),
        new(-1f, -1f), new(1f, -1f), new(-1f, 1f), new(1f, 1f),
    ];

    /// <summary>
    /// Shared parent of every mirror, created lazily by EnsureCanvas and destroyed when the last
    /// mirror is removed or on Teardown.
    /// </summary>
    private static RectTransform _canvas;
    /// <summary>
    /// At most one entry per talker, since Exempt refuses duplicates; Find and SweepDead drop
    /// entries whose talker or face text has been destroyed.
    /// </summary>
    private static readonly List<Mirror> _mirrors = [];
    /// <summary>
    /// Static state outlives scenes, so this flag keeps the sceneLoaded handler from being added
    /// more than once.
    /// </summary>
    private static bool _sceneHooked;

    /// <summary>
    /// The root parents the outline copies and the face; yelling is set by SetYelling and
    /// recomputed by SyncOne each frame.
    /// </summary>
    private class Mirror
    {
        public Talker talker;
        public RectTransform root;
        public TextMeshProUGUI ui;
        public TextMeshProUGUI[] outline;
        public bool yelling;
    }

    /// <summary>
    /// Returns early when a mirror already exists or no canvas can be made. With custom fonts off
    /// it tears down every mirror, not only this talker's. A new mirror starts inactive until
    /// SyncOne finds text to show.
    /// </summary>
    public static void Exempt(Talker talker)
    {
        if (talker == null || talker.text == null)
            return;
        if (!TalkerSpeciesFont.CustomFontsOn())
        {
            Teardown();
            return;
        }

        EnsureCanvas();
        if (_canvas == null)
            return;
        var existing = _mirrors.FirstOrDefault(x => x.talker == talker);
        if (existing != null)
            return;

        var go = new GameObject("MP_TalkMirror", typeof(RectTransform));
        go.transform.SetParent(_canvas.transform, false);
        var root = go.GetComponent<RectTransform>();

        // One synced "face" + 8 black "rim" copies; LateUpdate calls SyncOne every frame.
        var outline = new TextMeshProUGUI[OutlineOffsets.Length];
        for (int i = 0; i < OutlineOffsets.Length; i++)
            outline[i] = CreateMirrorText(root, "outline", Color.black);
        // The face is created after the outlines so it is the last sibling, and Unity UI draws it
        // on top of the black copies.
        var ui = CreateMirrorText(root, "face", Color.white);

        go.SetActive(false);
        existing = new Mirror { talker = talker, root = root, ui = ui, outline = outline, yelling = false };
        _mirrors.Add(existing);
    }

    /// <summary>
    /// Stretch anchors with zero offsets make the text fill its parent; CopyOutline later moves
    /// both offsets by the same amount to shift a copy. With raycastTarget off, the text does not
    /// catch pointer events.
    /// </summary>
    private static TextMeshProUGUI CreateMirrorText(RectTransform parent, string name, Color color)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var rt = go.GetComponent<RectTransform>();
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = Vector2.zero;
        rt.offsetMax = Vector2.zero;
        var tmp = go.AddComponent<TextMeshProUGUI>();
        tmp.raycastTarget = false;
        tmp.enableWordWrapping = true;
        tmp.overflowMode = TextOverflowModes.Overflow;
        tmp.alignment = TextAlignmentOptions.Center;
        tmp.color = color;
        tmp.extraPadding = true;
        return tmp;
    }

    /// <summary>
    /// Makes sure a mirror exists, then stores the yell state; SyncOne recomputes it from
    /// currentString on its next run.
    /// </summary>
    public static void SetYelling(Talker talker, string fullLine)
    {
        if (talker == null)
            return;
        Exempt(talker);
        var m = Find(talker);
        if (m != null)
            m.yelling = TalkerSpeciesFont.IsYelling(fullLine);
    }

    /// <summary>
    /// Also removes mirrors whose talker is already destroyed and destroys the canvas once the list
    /// is empty. Unlike Teardown, it does not restore fonts or renderers.
    /// </summary>
    public static void Remove(Talker talker)
    {
        for (int i = _mirrors.Count - 1; i >= 0; i--)
        {
            var m = _mirrors[i];
            // Unity's == makes a destroyed talker compare equal to null, so such entries fall
            // through and are removed too.
            if (m.talker != null && m.talker != talker)
                continue;
            DestroyMirror(m);
            _mirrors.RemoveAt(i);
        }
        if (_mirrors.Count == 0 && _canvas != null)
        {
            UnityEngine.Object.Destroy(_canvas.gameObject);
            _canvas = null;
        }
    }

    /// <summary>
    /// Runs after each Talker LateUpdate. Nothing happens unless Exempt has made a mirror for this
    /// talker. Steps run in order: guards, hide the original, position, font, size, then the
    /// outline copies, which need the face's final values.
    /// </summary>
    public static void SyncOne(Talker talker)
    {
        if (talker == null || talker.text == null)
            return;
        // Any of these conditions tears down all mirrors and restores original fonts.
        if (!Net.IsRunning || Util.IsInMainMenu() || PlayerCamera.main == null || !TalkerSpeciesFont.CustomFontsOn())
        {
            Teardown();
            return;
        }

        var mirror = Find(talker);
        if (mirror == null || mirror.ui == null)
            return;

        var cam = ResolveMainCamera();
        if (cam == null)
        {
            HideMirror(mirror);
            return;
        }

        // The original is disabled before the empty-text and behind-camera checks, so it stays
        // hidden even while the mirror is hidden.
        var origRenderer = talker.text.renderer;
        if (origRenderer != null)
            origRenderer.enabled = false;

        string text = talker.text.text;
        if (string.IsNullOrEmpty(text))
        {
            HideMirror(mirror);
            return;
        }

        Vector3 anchor = cam.WorldToScreenPoint(talker.text.rectTransform.position);
        // A negative z means the point is behind the camera, where the screen position would be
        // meaningless.
        if (anchor.z < 0f)
        {
            HideMirror(mirror);
            return;
        }

        var data = talker.GetOrAddComponent<AnyDataContainerComponent>();
        if (mirror.root != null)
            mirror.root.gameObject.SetActive(true);
        else
            mirror.ui.gameObject.SetActive(true);

        Body body = talker.body != null ? talker.body : talker.GetComponent<Body>();
        TMP_FontAsset targetFont = body != null ? CharacterSpawn.GetNoteFont(body.charType) : null;
        if (targetFont == null)
            targetFont = talker.text.font;

        // Stores the talker's current font and size under the keys that the size code and Teardown
        // read back.
        if (targetFont == null || talker.text.font != targetFont)
        {
            data.GetOrAdd("DefaultTalkerFont", talker.text.font);
            data.GetOrAdd("DefaultTalkerFontSize", talker.text.fontSize);
        }

        // The talker's own text is switched to the target font as well, even though its renderer
        // stays off.
        if (targetFont != null)
        {
            if (talker.text.font != targetFont)
                talker.text.font = targetFont;
            if (mirror.ui.font != targetFont)
                mirror.ui.font = targetFont;
            if (targetFont.material != null && mirror.ui.fontSharedMaterial != targetFont.material)
                mirror.ui.fontSharedMaterial = targetFont.material;
        }

        mirror.ui.text = text;
        mirror.ui.color = talker.text.color;
        mirror.ui.alignment = talker.text.alignment;
        mirror.ui.enableAutoSizing = false;
        mirror.ui.enableWordWrapping = true;
        mirror.ui.overflowMode = TextOverflowModes.Overflow;

        if (mirror.root != null)
            mirror.root.position = anchor;
        else
            mirror.ui.rectTransform.position = anchor;

        // Prefers the stored size and falls back to the current size when none is stored or it is
        // not positive.
        float gamePt = data.GetOrDefault<float>("DefaultTalkerFontSize", talker.text.fontSize);
        if (gamePt <= 0f)
            gamePt = talker.text.fontSize;
        // The cap ratio is taken from the stored font, then ExperimentTalkFont, then 1; CapFactor
        // returns 0 on failure, so values under 0.01 count as unusable.
        float capFactor = CapFactor(data.GetOrDefault<TMP_FontAsset>("DefaultTalkerFont", null));
        if (capFactor < 0.01f)
            capFactor = CapFactor(TalkerSpeciesFont.ExperimentTalkFont);
        if (capFactor < 0.01f)
            capFactor = 1f;
        // Cap height in world units: size times the absolute vertical world scale times the cap
        // ratio.
        float fontPx = gamePt * Mathf.Abs(talker.text.transform.lossyScale.y) * capFactor;
        if (!talker.text.isOrthographic)
            fontPx *= 0.1f;
        float gameScreenPx;
        if (cam.orthographic)
        {
            // Screen pixels per world unit are pixelHeight / (2 × orthographicSize). For example,
            // size 5 at 1080 pixels gives 108, so 0.5 units become 54 px. Max keeps a zero size
            // from dividing by zero.
            gameScreenPx = fontPx * cam.pixelHeight / (2f * Mathf.Max(0.01f, cam.orthographicSize));
        }
        else
        {
            // Projects the text's position and a point fontPx above it, and uses their vertical
            // screen distance, so depth is included.
            Vector3 p0 = talker.text.transform.position;
            Vector3 p1 = p0 + Vector3.up * fontPx;
            gameScreenPx = Mathf.Abs(cam.WorldToScreenPoint(p1).y - cam.WorldToScreenPoint(p0).y);
        }

        // Screen pixels are divided by the canvas scaleFactor to get canvas units; with a factor
        // of 2, 54 px becomes 27 units.
        float canvasUnitsPerScreenPx = 1f;
        if (mirror.root != null)
        {
            var canvas = mirror.root.GetComponentInParent<Canvas>();
            if (canvas != null && canvas.scaleFactor > 0.01f)
                canvasUnitsPerScreenPx = canvas.scaleFactor;
        }

        // Normalize out the target font's own ink ratio to get px/pt.
        float capFactorFinal = CapFactor(targetFont);
        if (capFactorFinal < 0.01f)
            capFactorFinal = 1f;
        // Divides by the target font's own cap ratio so the mirror's caps match the measured
        // height. For example, 54 / 1 / 0.7 × 1.64 ≈ 126.5.
        float fontSizeToUse = (gameScreenPx / canvasUnitsPerScreenPx) / capFactorFinal * 1.64f;

        string lineForYell = talker.currentString;
        // Falls back to the displayed text when currentString is empty.
        if (string.IsNullOrEmpty(lineForYell))
            lineForYell = text;
        mirror.yelling = TalkerSpeciesFont.IsYelling(lineForYell);
        float yellMult = 1f;
        if (mirror.yelling)
        {
            var yellBody = talker.body != null ? talker.body : talker.GetComponent<Body>();
            int charType = yellBody != null ? CharacterSpawn.ClampChar(yellBody.charType) : 0;
            // charType 2 gets 2.5 and every other type gets 1.64; a talker without a body counts
            // as type 0.
            yellMult = charType == 2 ? 2.5f : 1.64f;
        }

        // Clamped to 1–512; for example, 126.5 × 2.5 = 316.25 stays unchanged.
        float fontSize = Mathf.Clamp(fontSizeToUse * yellMult, 1f, 512f);

        // 28% of the reference width, clamped to 120–420, then × 1.64 × 2. At 1920 that is 537.6,
        // clamped to 420, which gives 1377.6; yelling multiplies it again.
        float boxWidth = Mathf.Clamp(DesignResolutionWidth() * 0.28f, 120f, 420f) * 1.64f * 2f;
        if (mirror.yelling)
            boxWidth *= yellMult;
        RectTransform faceRect = mirror.root != null ? mirror.root : mirror.ui.rectTransform;
        faceRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, boxWidth);
        mirror.ui.fontSize = fontSize;
        // Rebuilds the mesh at the new width and size so preferredHeight is current before the
        // height is set.
        mirror.ui.ForceMeshUpdate(true);

        // The height is at least one font size, plus 6 units of padding.
        float boxHeight = Mathf.Max(fontSize, mirror.ui.preferredHeight) + 6f;
        faceRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, boxHeight);

        CopyOutline(mirror, fontSize);
    }

    /// <summary>
    /// Returns cap height, or ascent when the cap line is missing, divided by point size and times
    /// the face scale. It gives 0 for a null font or metrics under 1. For example, capLine 70,
    /// baseline 0, pointSize 100 and scale 1 give 0.7.
    /// </summary>
    private static float CapFactor(TMP_FontAsset font)
    {
        if (font == null)
            return 0f;
        var fi = font.faceInfo;
        float ps = fi.pointSize;
        if (ps < 1f)
            return 0f;
        float ink = fi.capLine - fi.baseline;
        if (ink < 1f)
            ink = fi.ascentLine - fi.baseline;
        if (ink < 1f)
            return 0f;
        float scale = fi.scale <= 0f ? 1f : fi.scale;
        return ink / ps * scale;
    }

    /// <summary>
    /// Copies the face's font, material, size and text into each black copy and shifts it by 2
    /// screen pixels expressed in canvas units (1 unit at scaleFactor 2). It does nothing for a
    /// mirror without a root.
    /// </summary>
    private static void CopyOutline(Mirror mirror, float fontPx)
    {
        if (mirror.outline == null || mirror.root == null)
            return;

        float sep = 2f;
        var canvas = mirror.root.GetComponentInParent<Canvas>();
        if (canvas != null && canvas.scaleFactor > 0.01f)
            sep = 2f / canvas.scaleFactor;

        for (int i = 0; i < mirror.outline.Length; i++)
        {
            var o = mirror.outline[i];
            if (o == null)
                continue;

            var off = OutlineOffsets[i] * sep;
            o.rectTransform.offsetMin = off;
            o.rectTransform.offsetMax = off;

            if (o.font != mirror.ui.font)
                o.font = mirror.ui.font;
            if (mirror.ui.fontSharedMaterial != null && o.fontSharedMaterial != mirror.ui.fontSharedMaterial)
                o.fontSharedMaterial = mirror.ui.fontSharedMaterial;

            if (o.fontSize != fontPx)
                o.fontSize = fontPx;

            if (o.text != mirror.ui.text)
                o.text = mirror.ui.text;
            o.alignment = mirror.ui.alignment;
            o.color = Color.black;
        }
    }

    /// <summary>
    /// Reference height from the player camera's PixelPerfectCamera, or 1080 when none is set.
    /// </summary>
    private static float DesignResolutionHeight()
    {
        if (PlayerCamera.main != null)
        {
            var ppc = PlayerCamera.main.GetComponent<PixelPerfectCamera>();
            if (ppc != null && ppc.refResolutionY > 0)
                return ppc.refResolutionY;
        }
        return 1080f;
    }

    /// <summary>
    /// Reference width from the same component, or 1920; SyncOne bases the box width on it.
    /// </summary>
    private static float DesignResolutionWidth()
    {
        if (PlayerCamera.main != null)
        {
            var ppc = PlayerCamera.main.GetComponent<PixelPerfectCamera>();
            if (ppc != null && ppc.refResolutionX > 0)
                return ppc.refResolutionX;
        }
        return 1920f;
    }

    /// <summary>
    /// Clears the text and deactivates the mirror but keeps it in the list, so SyncOne can show it
    /// again later.
    /// </summary>
    private static void HideMirror(Mirror mirror)
    {
        if (mirror == null || mirror.ui == null)
            return;
        mirror.ui.text = "";
        if (mirror.root != null)
            mirror.root.gameObject.SetActive(false);
        else
            mirror.ui.gameObject.SetActive(false);
    }

    /// <summary>
    /// Sweeps first, so a mirror with a destroyed talker or face is never returned.
    /// </summary>
    private static Mirror Find(Talker talker)
    {
        SweepDead();
        return _mirrors.FirstOrDefault(x => x.talker == talker);
    }

    private static void SweepDead()
    {
        // Iterates backwards so RemoveAt does not skip the next element.
        for (int i = _mirrors.Count - 1; i >= 0; i--)
        {
            var m = _mirrors[i];
            if (m.talker != null && m.ui != null)
                continue;
            DestroyMirror(m);
            _mirrors.RemoveAt(i);
        }
    }

    /// <summary>
    /// Destroys the root with its children, or the face alone when there is no root; removing the
    /// entry from the list is left to the caller.
    /// </summary>
    private static void DestroyMirror(Mirror m)
    {
        if (m == null)
            return;
        if (m.ui != null)
            m.ui.text = "";
        var go = m.root != null ? m.root.gameObject : (m.ui != null ? m.ui.gameObject : null);
        if (go != null)
            UnityEngine.Object.Destroy(go);
    }

    private static void EnsureCanvas()
    {
        HookScene();
        // Without PlayerCamera.main and its mainCanvas, _canvas stays null and Exempt gives up.
        if (_canvas != null || PlayerCamera.main == null || PlayerCamera.main.mainCanvas == null)
            return;

        var canvasGo = new GameObject("MP_TalkOverlayCanvas", typeof(RectTransform));
        _canvas = canvasGo.GetComponent<RectTransform>();
        UIUtility.SetStretch(_canvas, 0f, 0f, 0f, 0f);
        // With blocksRaycasts off, pointer events pass through the overlay.
        canvasGo.AddComponent<CanvasGroup>().blocksRaycasts = false;
        global::CasualtiesTogetherUtils.Util_UnityExtensions.SetParent(canvasGo.transform, PlayerCamera.main.mainCanvas, true);
        // As first sibling, the overlay draws beneath the main canvas's other children.
        canvasGo.transform.SetAsFirstSibling();
    }

    private static void HookScene()
    {
        if (_sceneHooked)
            return;
        _sceneHooked = true;
        // Every scene load tears everything down; the handler is never removed.
        SceneManager.sceneLoaded += (_, _) => Teardown();
    }

    private static Camera ResolveMainCamera()
    {
        if (PlayerCamera.main != null)
        {
            var playerCam = PlayerCamera.main.GetComponent<Camera>();
            if (playerCam != null)
                return playerCam;
        }
        // Camera.main is used only when the player camera has no Camera component.
        return Camera.main;
    }

    /// <summary>
    /// Restores the stored font, keeping the current one if none is stored. The size is restored
    /// only if a positive value was stored. Renderers are re-enabled before the mirrors and the
    /// canvas are destroyed.
    /// </summary>
    public static void Teardown()
    {
        for (int i = 0; i < _mirrors.Count; i++)
        {
            var m = _mirrors[i];
            var t = m.talker;
            if (t != null && t.text != null)
            {
                var data = t.GetOrAddComponent<AnyDataContainerComponent>();
                t.text.font = data.GetOrDefault("DefaultTalkerFont", t.text.font);
                float baseSz = data.GetOrDefault("DefaultTalkerFontSize", 0f);
                if (baseSz > 0f)
                    t.text.fontSize = baseSz;
                if (t.text.renderer != null)
                    t.text.renderer.enabled = true;
            }
            DestroyMirror(m);
        }
        _mirrors.Clear();

        if (_canvas != null)
        {
            UnityEngine.Object.Destroy(_canvas.gameObject);
            _canvas = null;
        }

    }
}

/// <summary>
/// After Start, applies the species font to the new talker.
/// </summary>
[HarmonyPatch(typeof(Talker), "Start")]
internal static class Talker_Start_SpeciesFont_MultiplayerPatch
{
    private static void Postfix(Talker __instance) => TalkerSpeciesFont.Apply(__instance);
}

/// <summary>
/// Applies the species font before either Talk overload runs.
/// </summary>
[HarmonyPatch(typeof(Talker), "Talk", new[] { typeof(List<string>), typeof(Limb), typeof(bool), typeof(bool) })]
internal static class Talker_TalkList_SpeciesFont_MultiplayerPatch
{
    private static void Prefix(Talker __instance) => TalkerSpeciesFont.Apply(__instance);
}

[HarmonyPatch(typeof(Talker), "Talk", new[] { typeof(string), typeof(Limb), typeof(bool), typeof(bool) })]
internal static class Talker_TalkString_SpeciesFont_MultiplayerPatch
{
    private static void Prefix(Talker __instance) => TalkerSpeciesFont.Apply(__instance);
}

/// <summary>
/// Runs after the talker's own LateUpdate, so the mirror sees this frame's text.
/// </summary>
[HarmonyPatch(typeof(Talker), "LateUpdate")]
internal static class Talker_LateUpdate_PixelExempt_MultiplayerPatch
{
    private static void Postfix(Talker __instance) => TalkerPixelExempt.SyncOne(__instance);
}

/// <summary>
/// Runs before OnDestroy, while the talker is still valid.
/// </summary>
[HarmonyPatch(typeof(Talker), "OnDestroy")]
internal static class Talker_OnDestroy_PixelExempt_MultiplayerPatch
{
    private static void Prefix(Talker __instance) => TalkerPixelExempt.Remove(__instance);
}
