/*
 * Adds a multiplayer entry to the game's main menu with IMGUI: a clickable icon placed near the
 * "descend" text, which opens a draggable chooser window. Awake picks a player name from the
 * main-menu input, then the Steam username, then a fixed fallback. Update looks for the anchor
 * text, at most once every 1.5 s while it is missing, and keeps the game's own multiplayer button
 * hidden. The chooser can send the player to the game's connect tab in Steam or IP mode by setting
 * UIMainMenu statics, or it can start an offline host or client directly through
 * TransportLiteNetLib. showChooser decides whether the icon or the window is drawn, and status
 * carries the last validation or start message into the window.
 */
using System;
using System.IO;
using BepInEx;
using CasualtiesTogetherUtils;
using Steamworks;
using TMPro;
using UnityEngine;

namespace Together;

/// <summary>Hamburger-style UI entry: compact chibi icon; panel opens on click.</summary>
public class CulMpMenu : MonoBehaviour
{
    /// <summary>
    /// The chooser size is used to recenter windowRect in Awake and on every icon click;
    /// GUI.Window's return value keeps any drag position in windowRect.
    /// </summary>
    private readonly float windowW = 560f;
    private readonly float windowH = 500f;
    private Rect windowRect = new Rect(0f, 0f, 560f, 500f);
    private const float BTN_SIZE = 72f;

    /// <summary>
    /// Filled in Awake, edited in the chooser, and copied into UIMainMenu.USERINPUT_NAME when a
    /// panel opens or a session starts.
    /// </summary>
    private string playerName = "";
    private string ip = "127.0.0.1";
    /// <summary>
    /// Kept as text and parsed only in StartOffline, so a bad value is reported there.
    /// </summary>
    private string port = "7790";
    /// <summary>
    /// Cleared on each icon click; shown in amber inside the chooser when non-empty.
    /// </summary>
    private string status = "";
    private bool showChooser;
    /// <summary>
    /// RectTransform of the matched "descend" text; while null, ButtonScreenPos falls back to a
    /// fixed screen position.
    /// </summary>
    private RectTransform anchor;
    private float anchorRefresh;
    private Texture2D chibi;
    private bool stylesReady;

    void Awake()
    {
        LoadChibi();
        try
        {
            // "TEST_NAME" counts as no name, so the Steam and "Survivor" fallbacks still apply.
            playerName = UIMainMenu.USERINPUT_NAME;
            if (string.IsNullOrWhiteSpace(playerName) || playerName == "TEST_NAME")
                playerName = "";
        }
        catch { }
        if (string.IsNullOrWhiteSpace(playerName))
        {
            // Any exception from the Steam lookup leaves the name empty for the final fallback.
            try { playerName = KSteam.GetLocalUsername(); }
            catch { }
        }
        if (string.IsNullOrWhiteSpace(playerName)) playerName = "Survivor";
        // Centers the window, e.g. on 1920x1080 it becomes x = (1920-560)/2 = 680, y =
        // (1080-500)/2 = 290.
        windowRect = new Rect((Screen.width - windowW) * 0.5f, (Screen.height - windowH) * 0.5f, windowW, windowH);
    }

    private void LoadChibi()
    {
        try
        {
            // If the file is missing or loading throws, chibi stays null and OnGUI draws a text
            // button instead.
            string path = Path.Combine(Paths.PluginPath, "Together", "chibi-ragdoll.png");
            if (!File.Exists(path)) return;
            // The 2x2 size is only a placeholder; LoadImage replaces it with the image's own size.
            // Point filtering keeps pixels hard-edged when the image is drawn at 72 px.
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            ImageConversion.LoadImage(tex, File.ReadAllBytes(path));
            tex.filterMode = FilterMode.Point;
            tex.wrapMode = TextureWrapMode.Clamp;
            chibi = tex;
        }
        catch (Exception ex)
        {
            Debug.LogWarning("[CUL-MP] chibi load failed: " + ex);
        }
    }

    /// <summary>
    /// True only outside the world, with a PreRunScript instance present and no content warning
    /// showing; any exception counts as not on the main menu.
    /// </summary>
    private bool IsMainMenu()
    {
        try
        {
            if (Util.IsInWorld()) return false;
            var pre = PreRunScript.instance;
            if (pre == null) return false;
            if (pre.contentWarning != null && pre.contentWarning.activeSelf) return false;
            return true;
        }
        catch { return false; }
    }

    void Update()
    {
        // Timing scope that is disposed when Update returns.
        using var charged = FindTheBugInator.Time(FindTheBugInator.Plugin);
        // FindObjectsOfTypeAll scans every TMP text object, so the search runs only while no
        // anchor is held, and at most once per 1.5 s of unscaled time.
        if (anchor == null && Time.unscaledTime - anchorRefresh > 1.5f)
        {
            anchorRefresh = Time.unscaledTime;
            RefreshAnchor();
        }

        // Leaving the main menu closes the chooser, so it does not reappear on return.
        if (!IsMainMenu() && showChooser) showChooser = false;

        if (IsMainMenu())
        {
            try
            {
                // Deactivated again every frame on the main menu, so a reactivation lasts at most
                // one frame.
                if (UIManager.MP_MENU_BUTTON != null)
                    UIManager.MP_MENU_BUTTON.SetActive(false);
            }
            catch { }
        }
    }

    private void RefreshAnchor()
    {
        try
        {
            // The first active text that matches wins: it contains the localized "descend" string,
            // contains the cave word with one of two further words, or contains "descend" in any
            // case. FindObjectsOfTypeAll also returns inactive objects, and the activeInHierarchy
            // check skips those.
            string localized = Lang.Get("descend", false);
            foreach (var tmp in Resources.FindObjectsOfTypeAll<TextMeshProUGUI>())
            {
                if (tmp == null || !tmp.gameObject.activeInHierarchy) continue;
                string t = (tmp.text ?? "").Trim();
                if (string.IsNullOrEmpty(t)) continue;
                if ((!string.IsNullOrEmpty(localized) && t.Contains(localized)) || (t.Contains("洞穴") && (t.Contains("下") || t.Contains("进入"))) || t.ToLowerInvariant().Contains("descend"))
                {
                    anchor = tmp.rectTransform;
                    return;
                }
            }
        }
        catch { }
    }

    private (Vector2 screen, bool anchored) ButtonScreenPos()
    {
        if (anchor != null)
        {
            try
            {
                Vector3 world = anchor.position;
                // A null camera treats the world position as a screen point, as on an overlay
                // canvas. Y is flipped for IMGUI's top-left origin, e.g. height 1080 with sp.y 600
                // gives guiY 480, and the button center sits 220 px lower at 700.
                Vector3 sp = RectTransformUtility.WorldToScreenPoint(null, world);
                float guiX = sp.x;
                float guiY = Screen.height - sp.y;
                return (new Vector2(guiX, guiY + 220f), true);
            }
            catch { }
        }
        // Unanchored fallback: horizontally centered, 73% down, e.g. (960, 788.4) on 1920x1080.
        return (new Vector2(Screen.width * 0.5f, Screen.height * 0.73f), false);
    }

    void OnGUI()
    {
        if (!IsMainMenu()) return;
        // Nothing is drawn while the game's own main-menu panel is open.
        if (UIMainMenu.mainmenu_open) return;

        if (showChooser)
        {
            DrawChooser();
            return;
        }

        try
        {
            var (scr, anchored) = ButtonScreenPos();
            float s = BTN_SIZE;
            // The rectangle is centered on the point, moved 42 px left, and kept at least 4 px
            // from the left and top edges; e.g. center (960, 788.4) gives r = (882, 752.4, 72,
            // 72).
            Rect r = new Rect(scr.x - s * 0.5f - 42f, scr.y - s * 0.5f, s, s);
            if (r.x < 4f) r.x = 4f;
            if (r.y < 4f) r.y = 4f;

            Color prev = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, 0.96f);
            // GUIStyle.none draws only the image, with no button background.
            bool clicked = chibi != null
                ? GUI.Button(r, chibi, GUIStyle.none)
                : GUI.Button(r, "联机");
            GUI.color = prev;

            Rect labelR = new Rect(r.x, r.y + s + 2f, s, 22f);
            var tagStyle = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleCenter,
                fontSize = 14,
                fontStyle = FontStyle.Bold,
                normal = { textColor = new Color(0.85f, 0.95f, 0.88f) },
            };
            GUI.Label(labelR, "联机", tagStyle);

            // Each open clears the old status and recenters the window.
            if (clicked)
            {
                status = "";
                windowRect = new Rect((Screen.width - windowW) * 0.5f, (Screen.height - windowH) * 0.5f, windowW, windowH);
                showChooser = true;
            }

            // tiny hint when unanchored
            if (!anchored)
                GUI.Label(new Rect(r.x - 12f, r.y - 20f, s + 24f, 18f), "CUL 联机", tagStyle);
        }
        catch (Exception e)
        {
            Debug.LogWarning("[CUL-MP] menu draw: " + e);
        }
    }

    private void DrawChooser()
    {
        // The fixed window id keeps the same IMGUI window across frames; the returned rect keeps
        // the drag position.
        windowRect = GUI.Window(12589585, windowRect, DrawChooserWindow, "CUL 联机");
    }

    private void DrawChooserWindow(int id)
    {
        // Default values so the restore after the catch still has values if an exception comes
        // before they are captured.
        int prevFont = 0;
        Color prevText = Color.white;
        Color prevBg = Color.white;
        try
        {
            if (!stylesReady)
            {
                stylesReady = true;
            }
            Color prevFill = GUI.color;
            GUI.color = new Color(0.035f, 0.065f, 0.045f, 0.97f);
            // Coordinates are window-local, so (0,0) fills the whole window with an almost opaque
            // dark color.
            GUI.DrawTexture(new Rect(0f, 0f, windowRect.width, windowRect.height), Texture2D.whiteTexture);
            GUI.color = prevFill;

            // The label settings on the shared skin are saved here and restored after the
            // try/catch, so other IMGUI drawing keeps its own look even after an exception.
            prevFont = GUI.skin.label.fontSize;
            prevText = GUI.skin.label.normal.textColor;
            prevBg = GUI.backgroundColor;
            GUI.skin.label.fontSize = 12;
            GUI.skin.label.normal.textColor = new Color(0.9f, 0.96f, 0.91f);
            GUI.skin.button.fontSize = 11;
            GUI.backgroundColor = new Color(0.78f, 0.9f, 0.82f);

            GUILayout.Space(4f);
            GUILayout.Label("联机模式", new GUIStyle(GUI.skin.label) { fontSize = 13, fontStyle = FontStyle.Bold });
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("在线联机（Steam 好友）", GUILayout.Height(34f)))
                OpenSteamPanel();
            if (GUILayout.Button("离线联机（IP 地址）", GUILayout.Height(34f)))
                OpenOfflinePanel();
            GUILayout.EndHorizontal();

            GUILayout.Space(8f);
            GUILayout.Label("自定义名称（游戏中其他人看到的名字）", GUI.skin.label);
            // The name is kept to at most 24 characters.
            playerName = GUILayout.TextField(playerName ?? "", 24);
            if (playerName.Length > 24)
                playerName = playerName.Substring(0, 24);

            GUILayout.Space(8f);
            GUILayout.Label("离线联机", GUI.skin.label);
            GUILayout.BeginHorizontal();
            GUILayout.Label("IP", GUILayout.Width(20f));
            ip = GUILayout.TextField(ip ?? "", 64);
            GUILayout.Label("端口", GUILayout.Width(36f));
            // Port input is limited to 5 characters; a null value falls back to "7790".
            port = GUILayout.TextField(port ?? "7790", 5, GUILayout.Width(60f));
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("创建离线房间", GUILayout.Height(30f))) StartOffline(host: true);
            if (GUILayout.Button("加入离线房间", GUILayout.Height(30f))) StartOffline(host: false);
            GUILayout.EndHorizontal();
            GUILayout.Label("房主把 IP 和端口告诉朋友；加入方填房主 IP。默认端口 7790，需要放行 UDP。", new GUIStyle(GUI.skin.label) { fontSize = 10, wordWrap = true });

            GUILayout.Space(8f);
            GUILayout.Label("Steam 好友状态", new GUIStyle(GUI.skin.label) { fontSize = 11, fontStyle = FontStyle.Bold });
            DrawSteamFriends();

            GUILayout.Space(8f);
            GUILayout.Label("游戏内：右键队友可打开互动/医疗菜单；快进需要所有玩家一起按下。", new GUIStyle(GUI.skin.label) { fontSize = 10, wordWrap = true });

            if (!string.IsNullOrEmpty(status))
                GUILayout.Label(status, new GUIStyle(GUI.skin.label) { fontSize = 10, wordWrap = true, normal = { textColor = new Color(0.95f, 0.78f, 0.45f) } });

            GUILayout.Space(4f);
            GUILayout.BeginHorizontal();
            // Opens the game's connect tab in Steam mode without copying playerName, unlike
            // OpenSteamPanel.
            if (GUILayout.Button("高级 / 服务器浏览器"))
            {
                UIMainMenu._USE_STEAM_MENU = true;
                UIMainMenu.current_tab = UIMainMenu.menutab_directconnect;
                UIMainMenu.SetOpen(true);
                showChooser = false;
            }
            if (GUILayout.Button("关闭"))
                showChooser = false;
            GUILayout.EndHorizontal();
        }
        catch (Exception e)
        {
            Debug.LogWarning("[CUL-MP] chooser draw: " + e);
        }

        GUI.backgroundColor = prevBg;
        GUI.skin.label.fontSize = prevFont;
        GUI.skin.label.normal.textColor = prevText;
        // Only the top 24 px strip of the window drags it.
        GUI.DragWindow(new Rect(0f, 0f, windowW, 24f));
    }

    private void DrawSteamFriends()
    {
        if (!KSteam.Loaded)
        {
            GUILayout.Label("Steam 未初始化：请从 Steam 启动游戏，在线联机才可用。", GUI.skin.label);
            return;
        }

        try
        {
            // Lists immediate friends only, at most 8. Entries with a Nil id or an empty name are
            // skipped and are not counted toward the 8.
            int count = SteamFriends.GetFriendCount(EFriendFlags.k_EFriendFlagImmediate);
            int shown = 0;
            for (int i = 0; i < count && shown < 8; i++)
            {
                CSteamID id = SteamFriends.GetFriendByIndex(i, EFriendFlags.k_EFriendFlagImmediate);
                if (id == CSteamID.Nil) continue;
                string name = SteamFriends.GetFriendPersonaName(id);
                if (string.IsNullOrEmpty(name)) continue;
                EPersonaState state = SteamFriends.GetFriendPersonaState(id);
                // A friend with a valid game id shows as in-game, whatever their persona state.
                bool inGame = SteamFriends.GetFriendGamePlayed(id, out var g) && g.m_gameID.IsValid();
                GUILayout.Label($"{name}  ·  {(inGame ? "游戏中" : PersonaStateLabel(state))}", new GUIStyle(GUI.skin.label) { fontSize = 10 });
                shown++;
            }
            if (shown == 0)
                GUILayout.Label("Steam 好友列表为空。", GUI.skin.label);

            GUILayout.BeginHorizontal();
            if (GUILayout.Button("打开 Steam 好友面板"))
                SteamFriends.ActivateGameOverlay("friends");
            if (GUILayout.Button("打开 Steam 联机面板"))
                OpenSteamPanel();
            GUILayout.EndHorizontal();
        }
        catch (Exception e)
        {
            // The exception message is shown in place of the friend list.
            GUILayout.Label("读取 Steam 好友失败：" + e.Message, GUI.skin.label);
        }
    }

    /// <summary>
    /// Any state other than the four listed shows the offline label.
    /// </summary>
    private static string PersonaStateLabel(EPersonaState state) => state switch
    {
        EPersonaState.k_EPersonaStateOnline => "在线",
        EPersonaState.k_EPersonaStateBusy => "忙碌",
        EPersonaState.k_EPersonaStateAway => "离开",
        EPersonaState.k_EPersonaStateSnooze => "打盹",
        _ => "离线",
    };

    /// <summary>
    /// Without Steam the chooser stays open and shows the reason in status.
    /// </summary>
    private void OpenSteamPanel()
    {
        if (!KSteam.Loaded)
        {
            status = "Steam 未初始化，请从 Steam 启动游戏。";
            return;
        }
        UIMainMenu._USE_STEAM_MENU = true;
        UIMainMenu.current_tab = UIMainMenu.menutab_directconnect;
        // The game's name is overwritten only when the local name is not blank, and it is trimmed
        // first.
        if (!string.IsNullOrWhiteSpace(playerName))
            UIMainMenu.USERINPUT_NAME = playerName.Trim();
        UIMainMenu.SetOpen(true);
        showChooser = false;
    }

    private void OpenOfflinePanel()
    {
        UIMainMenu._USE_STEAM_MENU = false;
        UIMainMenu.current_tab = UIMainMenu.menutab_directconnect;
        if (!string.IsNullOrWhiteSpace(playerName))
            UIMainMenu.USERINPUT_NAME = playerName.Trim();
        UIMainMenu.USERINPUT_IPPORT = ip + ":" + port;
        UIMainMenu.SetOpen(true);
        showChooser = false;
    }

    private void StartOffline(bool host)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(playerName) || playerName.Trim().Length < 3)
            {
                status = "名称至少需要 3 个字符。";
                return;
            }
            if (!int.TryParse(port, out int p) || p < 1 || p > 65535)
            {
                status = "端口无效。";
                return;
            }
            UIMainMenu.USERINPUT_NAME = playerName.Trim();
            UIMainMenu._USE_STEAM_MENU = false;
            UIMainMenu.USERINPUT_IPPORT = host
                ? string.Format("0.0.0.0:{0}", p)
                : string.Format("{0}:{1}", ip.Trim(), p);
            // The chooser closes only when the transport reports success; on failure it stays open
            // and shows the message.
            if (TransportLiteNetLib.OnWantToConnect(UIMainMenu.USERINPUT_IPPORT, host ? Net.NetType.Server : Net.NetType.Client))
            {
                status = host ? "已创建离线房间，等待朋友加入。" : "正在连接房主...";
                showChooser = false;
            }
            else
            {
                status = "启动失败，请查看游戏控制台/日志。";
            }
        }
        catch (Exception e)
        {
            status = "启动失败：" + e.Message;
        }
    }
}
