using System.Reflection;
using UnityEngine;

namespace Together
{
    // The menu's window, its host and join actions and its start: the parts that show the mod's text.
    public static partial class UIMainMenu
    {
        public const int menutab_rules = 3;

        /// <summary>The lobby name the host's game is listed under (the player's name when empty).</summary>
        public static string USERINPUT_LOBBYNAME = "";

        /// <summary>The mod's text in the chosen language, and the window, from the start.</summary>
        [CTPostInit]
        private static void Init()
        {
            Lang.InternalLoadLocale();
            Lang.InitializeLanguageConfig(Plugin.main.Config);
            _language_setting_tab.on_reset = () => { Lang.SetSelectedLocale(null); Lang.SaveSelectedLocale(); };
            // The saved settings (chat time, skins, voice) are in effect from the start, not only once their tab opens.
            foreach (SettingsTab tab in SettingsTab.tabs) GetSettingsFromStaticClass(tab.settings_origin);
            Plugin.main.gameObject.AddComponent<Window>();
        }

        /// <summary>Enables the main menu's multiplayer button, or greys it out and says why.</summary>
        public static void ApplyMpMenuButton(bool usable)
        {
            if (UIManager.MP_MENU_BUTTON == null) return;
            var button = UIManager.MP_MENU_BUTTON.GetComponent<UnityEngine.UI.Button>();
            if (button != null) button.interactable = usable;
            var tip = UIManager.MP_MENU_BUTTON.GetComponentInChildren<UITooltip>(true);
            if (tip != null && !usable) tip.tipDesc = Lang.GetNoError("mainmenu_mp_button_corelib_missing");
            if (!usable) mainmenu_open = false;
        }

        /// <summary>The last outcome of Host or Join, shown under the buttons.</summary>
        public static string status = "";

        /// <summary>Hosts a game on the port of the typed address, or a Steam lobby from the Steam menu, under the typed lobby name (checked by the filter).</summary>
        public static void Host() => Start(true);

        /// <summary>Joins the game at the typed address.</summary>
        public static void Join() => Start(false);

        private static void Start(bool host)
        {
            string name = (USERINPUT_NAME ?? "").Trim();
            if (name.Length < 3 || name.Length > 24)
            {
                status = Lang.Get("mainmenu_name_length");
                return;
            }
            USERINPUT_NAME = name;
            string address = (USERINPUT_IPPORT ?? "").Trim();
            int colon = address.LastIndexOf(':'), port = 0;
            // The Steam menu needs no address: its games are lobbies (hosted here, joined from the browser).
            if (!_USE_STEAM_MENU && (colon < 0 || !int.TryParse(address.Substring(colon + 1), out port) || port < 1 || port > 65535))
            {
                status = Lang.Get("mainmenu_bad_address");
                return;
            }
            if (host)
            {
                // The lobby is named here: a name with a blocked word is replaced, and the player told.
                Multiplayer.SetServerName(string.IsNullOrWhiteSpace(USERINPUT_LOBBYNAME) ? name : USERINPUT_LOBBYNAME.Trim());
                if (!_USE_STEAM_MENU) NsfwContentFilter.RejectCreateIfBlocked();
            }
            bool started = _USE_STEAM_MENU ? KSteam.HostLobby() : TransportLiteNetLib.OnWantToConnect(host ? "0.0.0.0:" + port : address, host ? Net.NetType.Server : Net.NetType.Client);
            status = Lang.Get(started ? (host ? "mainmenu_hosting" : "mainmenu_joining") : "mainmenu_start_failed");
            if (started) mainmenu_open = false;
        }

        /// <summary>Draws the menu window while it is open (IMGUI, over the game's menus).</summary>
        internal sealed class Window : MonoBehaviour
        {
            private Rect windowRect = new Rect(0f, 0f, 560f, 420f);

            private void OnGUI()
            {
                if (!mainmenu_open) return;
                windowRect.x = (Screen.width - windowRect.width) * 0.5f;
                windowRect.y = (Screen.height - windowRect.height) * 0.5f;
                UIBullshit.CheckCursorOverlap(windowRect);
                windowRect = GUI.Window(48151623, windowRect, Draw, Lang.Get("mainmenu_title"));
            }

            private void Draw(int id)
            {
                float w = windowRect.width;
                string[] tabNames = { Lang.Get("menutab_directconnect"), Lang.Get("menutab_about"), Lang.Get("menutab_language"), Lang.Get("menutab_rules") };
                float tabW = (w - 20f) / tabNames.Length;
                for (int i = 0; i < tabNames.Length; i++)
                    if (GUI.Button(new Rect(10f + i * tabW, 24f, tabW - 4f, 28f), tabNames[i]))
                        current_tab = i;

                float y = 64f;
                switch (current_tab)
                {
                    case menutab_directconnect:
                        GUI.Label(new Rect(10f, y, 160f, 24f), Lang.Get("mainmenu_name"));
                        USERINPUT_NAME = GUI.TextField(new Rect(170f, y, w - 180f, 24f), USERINPUT_NAME ?? "", 24);
                        y += 30f;
                        if (!_USE_STEAM_MENU)
                        {
                            GUI.Label(new Rect(10f, y, 160f, 24f), Lang.Get("mainmenu_address"));
                            USERINPUT_IPPORT = GUI.TextField(new Rect(170f, y, w - 180f, 24f), USERINPUT_IPPORT ?? "", 64);
                            y += 30f;
                        }
                        GUI.Label(new Rect(10f, y, 160f, 24f), Lang.Get("mainmenu_lobbyname"));
                        USERINPUT_LOBBYNAME = GUI.TextField(new Rect(170f, y, w - 180f, 24f), USERINPUT_LOBBYNAME ?? "", 48);
                        y += 40f;
                        if (GUI.Button(new Rect(10f, y, (w - 30f) / 2f, 32f), Lang.Get("mainmenu_host"))) Host();
                        if (!_USE_STEAM_MENU && GUI.Button(new Rect(20f + (w - 30f) / 2f, y, (w - 30f) / 2f, 32f), Lang.Get("mainmenu_join"))) Join();
                        y += 40f;
                        GUI.Label(new Rect(10f, y, w - 20f, 48f), status ?? "");
                        break;
                    case menutab_about:
                        GUI.Label(new Rect(10f, y, w - 20f, 120f), Lang.ParseTaggedString(Lang.FormatMsg("mainmenu_about", Plugin.MOD_VERSION)));
                        break;
                    case menutab_language:
                        if (GUI.Button(new Rect(10f, y, w - 20f, 26f), Lang.Get("language_auto"))) Lang.SetSelectedLocale(null);
                        y += 30f;
                        foreach (string locale in Lang.AvailableLocales)
                        {
                            if (GUI.Button(new Rect(10f, y, w - 20f, 26f), Lang.GetLocaleDisplayName(locale))) Lang.SetSelectedLocale(locale);
                            y += 30f;
                        }
                        if (!Lang.IsSelectedLocaleSaved && GUI.Button(new Rect(10f, y, w - 20f, 26f), Lang.Get("language_save")))
                            Lang.SaveSelectedLocale();
                        break;
                    case menutab_rules:
                        DrawRules(w, y);
                        break;
                }
                if (GUI.Button(new Rect(w - 110f, windowRect.height - 40f, 100f, 30f), Lang.Get("mainmenu_close")))
                    SetOpen(false);
            }

            /// <summary>
            /// The rules of the game this player hosts, by category (click a title to open it); on/off rules
            /// switch when clicked, and a rule that differs from its default is marked with *.
            /// </summary>
            private static void DrawRules(float w, float y)
            {
                var fields = typeof(MultiplayerGameRules).GetFields(BindingFlags.Instance | BindingFlags.Public);
                foreach (var (category, rules) in RuleCategories.Group(fields))
                {
                    bool open = RuleCategories.IsExpanded(category);
                    if (GUI.Button(new Rect(10f, y, w - 20f, 22f), (open ? "- " : "+ ") + category.Title))
                        RuleCategories.SetExpanded(category, !open);
                    y += 24f;
                    if (!open) continue;
                    foreach (FieldInfo rule in rules)
                    {
                        object value = rule.GetValue(Multiplayer.rules);
                        string text = rule.Name + ": " + value + (RuleCategories.IsDefault(rule, value) ? "" : " *");
                        if (GUI.Button(new Rect(24f, y, w - 34f, 20f), text) && value is bool on && !Net.IsClient)
                        {
                            // The rules are a struct: set the field on a boxed copy and store it back.
                            object changed = Multiplayer.rules;
                            rule.SetValue(changed, !on);
                            Multiplayer.rules = (MultiplayerGameRules)changed;
                        }
                        y += 22f;
                    }
                }
            }
        }
    }
}
