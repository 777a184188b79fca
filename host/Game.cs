using System;
using System.Globalization;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Host
{
    /// <summary>
    /// Does BepInEx's and the game's part: points the paths at a folder, loads the plugins of Together.dll
    /// through the Chainloader, shows the main menu and enters a world with the local body.
    /// </summary>
    public static class Game
    {
        public static string Root { get; private set; }
        static bool booted;

        /// <summary>Boots once per process: paths, the game's start objects and the plugins.</summary>
        public static void Boot(string root)
        {
            if (booted) return;
            booted = true;
            Root = Path.GetFullPath(root);
            Paths.SetRoot(Root);
            Application.persistentDataPath = Path.Combine(Root, "save");
            Application.dataPath = Path.Combine(Root, "Game_Data");
            Directory.CreateDirectory(Application.persistentDataPath);
            PlayerPrefs.Reload();
            // The game starts Steam before anything else (no Steam without a shared folder: --steam).
            new GameObject("SteamManager").AddComponent<SteamManager>();
            UnityEngine.Object.DontDestroyOnLoad(new GameObject("Console").AddComponent<ConsoleScript>().gameObject);
            Chainloader.LoadPlugins(typeof(Together.Plugin).Assembly);
            // The game applies its settings (the key binds among them) once it has started.
            Settings.ApplyAll();
            // The game fills its item and liquid tables once at start.
            Item.SetupItems();
            GamePrefabs.Register();
            SceneManager.sceneLoaded += (scene, mode) => { if (scene.name == "PreGen") MenuScene(); };
            MainMenu();
            Frames.Step();
        }

        /// <summary>The game's first scene: the menu, before a world is generated.</summary>
        public static void MainMenu() => SceneManager.LoadScene("PreGen");

        /// <summary>What the menu scene holds whenever it loads (at the start, or when the game goes back to the menu).</summary>
        static void MenuScene()
        {
            new GameObject("SettingsMenu").AddComponent<SettingsMenu>();
            PreRunScript.CreateInScene();
            // The game's HUD, which its scenes hold (the mod's settings tab draws into it).
            if (UIBullshit.main == null) new GameObject("HUD").AddComponent<UIBullshit>();
            // The menu scene's camera: the world takes it over.
            if (Camera.main == null) new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<Camera>();
        }

        /// <summary>Enters a world: the local body and the camera that follows it.</summary>
        public static Body EnterWorld()
        {
            SceneManager.LoadScene("Game");
            var bodyObject = new GameObject("Body");
            Body body = bodyObject.AddComponent<Body>();
            GameObject cameraObject = Camera.main != null ? Camera.main.gameObject : new GameObject("Main Camera") { tag = "MainCamera" };
            cameraObject.transform.position = new Vector3(0f, 0f, -10f);
            if (cameraObject.GetComponent<Camera>() == null) cameraObject.AddComponent<Camera>();
            PlayerCamera camera = cameraObject.AddComponent<PlayerCamera>();
            camera.body = body;
            // The game's song menu of the MP3 player, hidden until one is used.
            var mp3 = new GameObject("MP3Menu");
            mp3.AddComponent<MP3Menu>().dropdown = mp3.AddComponent<TMPro.TMP_Dropdown>();
            mp3.SetActive(false);
            // The scene's wound view, whose numbers are the run's (its save id goes into the multiplayer save's rules).
            WoundView.CreateInScene();
            Frames.Step();
            return body;
        }

        /// <summary>What the game scene holds once a run has loaded from the menu: the local body and the camera that follows it.</summary>
        public static void SpawnLocalPlayer()
        {
            GameObject cameraObject = Camera.main != null ? Camera.main.gameObject : new GameObject("Main Camera") { tag = "MainCamera" };
            if (cameraObject.GetComponent<Camera>() == null) cameraObject.AddComponent<Camera>();
            cameraObject.AddComponent<PlayerCamera>().body = new GameObject("Body").AddComponent<Body>();
        }

        /// <summary>What a player does in the mod's menu: types a name and "0.0.0.0:port" and presses Host, or "address:port" and Join (true once the menu closes).</summary>
        public static bool Connect(string name, string ipport, bool host)
        {
            OpenMultiplayerMenu("离线联机（IP 地址）");
            GUI.Type(Together.Lang.Get("mainmenu_name"), name);
            GUI.Type(Together.Lang.Get("mainmenu_address"), ipport);
            GUI.Press(Together.Lang.Get(host ? "mainmenu_host" : "mainmenu_join"));
            Frames.Step();
            return !Together.UIMainMenu.IsOpen();
        }

        /// <summary>The menu window's status line, the text it shows under its Host and Join buttons ("menu: TEXT"), while the window is open.</summary>
        public static void PrintMenuStatus()
        {
            if (!Together.UIMainMenu.IsOpen()) return;
            var shown = System.Linq.Enumerable.ToList(GUI.Shown);
            int buttons = Math.Max(shown.LastIndexOf(Together.Lang.Get("mainmenu_host")), shown.LastIndexOf(Together.Lang.Get("mainmenu_join")));
            if (buttons >= 0 && buttons + 1 < shown.LastIndexOf(Together.Lang.Get("mainmenu_close"))) Console.WriteLine("menu: " + shown[buttons + 1]);
        }

        /// <summary>
        /// On the main menu, the player clicks the mod's launcher, then the mode of play (the menu window opens); in a world, the
        /// Multiplayer button of the paused game.
        /// </summary>
        static void OpenMultiplayerMenu(string mode)
        {
            if (SceneManager.GetActiveScene().name != "PreGen")
            {
                if (!Together.UIMainMenu.IsOpen()) Click(Together.UIManager.MP_MENU_BUTTON.name);
                return;
            }
            GUI.Press("联机");
            Frames.Step();
            GUI.Press(mode);
            Frames.Step();
        }

        /// <summary>The player presses the game's fast-forward.</summary>
        public static void FastForward() => PlayerCamera.main.SetTimeScale(PlayerCamera.SpeedType.FAST, true, false);

        /// <summary>The player types a cheat into the game's console.</summary>
        public static void Cheat() => ConsoleScript.instance.RunCommand(Command);
        public static string Command = "god";

        /// <summary>The custom run settings the player slides to a value (or switches on or off) on the way to the character select.</summary>
        public static readonly System.Collections.Generic.List<(string name, string value)> RunSettings = new System.Collections.Generic.List<(string, string)>();

        /// <summary>On the main menu: goes to the run's character select (through the presets, setting the custom run settings) and presses Start.</summary>
        public static void CharacterSelectStart()
        {
            PreRunScript prs = PreRunScript.instance;
            Transform settings = prs.runSettingsScreen.transform;
            Transform charSelect = settings.Find("CharSelect");
            if (!charSelect.gameObject.activeInHierarchy)
            {
                prs.OpenRunSettings();
                foreach (var (setting, value) in RunSettings)
                {
                    Transform row = settings.Find("CustomSettings/" + setting);
                    if (row == null) Console.WriteLine("run settings: no row " + setting);
                    else if (row.GetComponent<UnityEngine.UI.Toggle>() is UnityEngine.UI.Toggle toggle) toggle.isOn = value == "on" || value == "1";
                    else row.GetComponent<UnityEngine.UI.Slider>().value = float.Parse(value, CultureInfo.InvariantCulture);
                }
                settings.Find("Presets/Start").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
            }
            charSelect.Find("Bottom/Start").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
        }

        /// <summary>On the main menu: presses Tutorial, a moment later Start in the character select; "tutorial: started" once the tutorial has loaded.</summary>
        public static void Tutorial()
        {
            PreRunScript.instance.transform.Find("Tutorial").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
            RunRealTime(10);
            CharacterSelectStart();
            EachFrame(() =>
            {
                if (UnityEngine.Object.FindObjectOfType<TutorialHandler>() == null) return false;
                Console.WriteLine("tutorial: started");
                return true;
            });
        }

        /// <summary>The player taps the teammate list's key (left Alt) in the next frame.</summary>
        public static void HideTeammates()
        {
            Input.Press(KeyCode.LeftAlt);
            Input.Release(KeyCode.LeftAlt);
        }

        /// <summary>Prints what the last frame showed on the screen (its IMGUI texts).</summary>
        public static void PrintScreen()
        {
            foreach (string text in GUI.Shown) Console.WriteLine($"screen@{Time.frameCount}: {text}");
        }

        /// <summary>The player quits the game (the others are told).</summary>
        public static void Leave() => Application.Quit();

        /// <summary>Clicks the button of that name (shown or not, as a player reaches it through its menu).</summary>
        public static bool Click(string name)
        {
            foreach (UnityEngine.UI.Button button in UnityEngine.Object.FindObjectsOfType<UnityEngine.UI.Button>(true))
            {
                if (button.gameObject.name != name) continue;
                button.onClick.Invoke();
                return true;
            }
            return false;
        }
    
        /// <summary>
        /// The host hands the game to a player, as in the lobby: Transfer host..., the save box when the save goes too, then Transfer to NAME (once
        /// that player is in the dialog's list). In a world, at the layer-finish panel: its Transfer host... button, then Transfer to NAME.
        /// </summary>
        public static void TransferHostTo(string name, bool withSave)
        {
            if (transferOffered) return;
            if (withSave) Click("UI_BUTTON_[ ] Send your MP save file to them?");
            if (Click("UI_BUTTON_Transfer to " + name)) { transferOffered = true; return; }
            GameObject panel = WorldGeneration.world != null ? WorldGeneration.world.savePanel : null;
            if (panel != null && panel.activeSelf)
            {
                foreach (UnityEngine.UI.Button b in panel.GetComponentsInChildren<UnityEngine.UI.Button>(true))
                    if (b.name == "Together_TransferHostAtExit" && b.interactable) b.onClick.Invoke();
            }
            else if (Time.frameCount % 25 == 0 && System.Linq.Enumerable.Contains(GUI.Shown, "Transfer host...")) GUI.Press("Transfer host...");
        }
        static bool transferOffered;

        /// <summary>A player answers the host's offer to take over hosting (once).</summary>
        public static void AnswerHostTransfer(bool accept)
        {
            if (transferAnswered) return;
            transferAnswered = accept ? Click("UI_BUTTON_Accept hosting") || Click("UI_BUTTON_Accept hosting and replace active save") : Click("UI_BUTTON_Decline");
        }
        static bool transferAnswered;

        /// <summary>What a player does in the mod's Steam menu to host: types a name and the lobby's name, presses Host.</summary>
        public static bool SteamHost(string name, string lobbyName)
        {
            OpenMultiplayerMenu("在线联机（Steam 好友）");
            GUI.Type(Together.Lang.Get("mainmenu_name"), name);
            GUI.Type(Together.Lang.Get("mainmenu_lobbyname"), lobbyName);
            GUI.Press(Together.Lang.Get("mainmenu_host"));
            Frames.Step();
            return !Together.UIMainMenu.IsOpen();
        }

        /// <summary>Joins over Steam from the browser: types a name, presses Refresh until a lobby of that name is listed, then presses it.</summary>
        public static bool SteamJoin(string name, string lobbyName)
        {
            OpenMultiplayerMenu("在线联机（Steam 好友）");
            GUI.Type(Together.Lang.Get("mainmenu_name"), name);
            for (int tries = 0; tries < 20 && Together.UIMainMenu.IsOpen(); tries++)
            {
                RunRealTime(10);
                string shown = System.Linq.Enumerable.FirstOrDefault(GUI.Shown, t => t.StartsWith(lobbyName + "  "));
                GUI.Press(shown ?? "Refresh");
            }
            Frames.Step();
            if (Together.UIMainMenu.IsOpen()) Console.WriteLine("host: no Steam lobby named " + lobbyName);
            return !Together.UIMainMenu.IsOpen();
        }

        /// <summary>The lobby browser: opens it, runs frames while it pings the lobbies' owners, then each lobby it shows as "name (players/max) ping P".</summary>
        public static System.Collections.Generic.List<string> SteamBrowse(int frames)
        {
            OpenMultiplayerMenu("在线联机（Steam 好友）");
            RunRealTime(frames);
            var lines = new System.Collections.Generic.List<string>();
            foreach (string text in GUI.Shown)
            {
                var m = System.Text.RegularExpressions.Regex.Match(text, @"^(.*)  (\d+/\d+)  (.*)$");
                if (m.Success) lines.Add($"{m.Groups[1].Value} ({m.Groups[2].Value}) ping {m.Groups[3].Value}");
            }
            return lines;
        }

        /// <summary>Runs frames at real time (network games need the clock to move).</summary>
        public static void RunRealTime(int frames)
        {
            for (int i = 0; i < frames; i++)
            {
                Frames.Step();
                System.Threading.Thread.Sleep((int)(Time.frameStep * 1000));
            }
        }
    
        /// <summary>The block the world actions break and report (in the ground of the generated world).</summary>
        public static readonly Vector2Int TestBlock = new Vector2Int(10, 5);

        /// <summary>
        /// The game's world of a run (two chunks square): ground below row 20 and a liquid pool, generated alike on
        /// every side under the loading screen, its chunks drawn (UpdateWorld), then the game finishes the generation.
        /// </summary>
        public static WorldGeneration GenerateWorld()
        {
            var go = new GameObject("World");
            WorldGeneration world = go.AddComponent<WorldGeneration>();
            FluidManager fluid = go.AddComponent<FluidManager>();
            world.CreateBlocks(2, 2);
            fluid.fluid = new byte[world.worldBlocks.GetLength(0), world.worldBlocks.GetLength(1)];
            for (int x = 0; x < world.worldBlocks.GetLength(0); x++)
                for (int y = 0; y < 20; y++) world.worldBlocks[x, y] = (ushort)(y == 19 ? 3 : 1);
            for (int x = 40; x < 50; x++) fluid.fluid[x, 20] = 6;
            world.loadingObject = new GameObject("Loading");
            world.generatingWorld = true;
            world.UpdateWorld();
            world.StartCoroutine("FinishWorldGeneration");
            world.savePanel = SavePanel(world);
            return world;
        }

        /// <summary>The player digs out the test block.</summary>
        public static void BreakBlock()
        {
            WorldGeneration.world.DamageBlock(TestBlock, 1000f);
            Console.WriteLine($"world: broke block {TestBlock}");
        }

        /// <summary>Prints the world's solid blocks, the test block and the placed block, and how many of its chunks are drawn.</summary>
        public static void ReportWorld()
        {
            WorldGeneration world = WorldGeneration.world;
            int solid = 0;
            foreach (ushort b in world.worldBlocks) if (b != 0) solid++;
            Console.WriteLine($"world: {solid} solid, block {TestBlock} is {world.GetBlock(TestBlock)}, block {PlacedBlock} is {world.GetBlock(PlacedBlock)}");
            Console.WriteLine($"world: drawn {world.drawnChunks.Count} of {world.chunkWidth * world.chunkHeight} chunks");
        }

        /// <summary>The block the player places (in the air above the ground).</summary>
        public static readonly Vector2Int PlacedBlock = new Vector2Int(12, 25);

        /// <summary>The player places a block of ground (block 1) in the air.</summary>
        public static void PlaceBlock()
        {
            WorldGeneration.world.SetBlock(PlacedBlock, 1);
            Console.WriteLine($"world: placed block {PlacedBlock}");
        }

        /// <summary>The player holds the key that walks right.</summary>
        public static void Walk() => PlayerCamera.main.body.moveDir = Vector2.right;

        /// <summary>The player lets the walking key go.</summary>
        public static void Stop() => PlayerCamera.main.body.moveDir = Vector2.zero;

        /// <summary>Prints each player the game knows and where its body stands, one "players: name x y" line each.</summary>
        public static void ReportPlayers()
        {
            foreach (Together.ScavPlayer p in Together.ScavPlayer.AllPlayers)
            {
                Vector3 pos = p.body != null ? p.body.transform.position : Vector3.zero;
                Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "players: {0}{1} {2:0.0} {3:0.0}", p.playerName, p.body != null ? "" : " (no body)", pos.x, pos.y));
            }
        }
    
        /// <summary>The player takes an item of that kind out of their pocket and drops it, dx units right of where they stand.</summary>
        public static void DropItem(string id, float dx)
        {
            Body body = PlayerCamera.main.body;
            Item item = Utils.Create(id, body.transform.position, 0f).GetComponent<Item>();
            body.PickUpItem(item, body.handSlot);
            body.DropItem(item);
            item.transform.position = body.transform.position + new Vector3(dx, 0f, 0f);
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "items: dropped {0} at {1:0.0}", id, item.transform.position.x));
        }

        /// <summary>The nearest item of that kind lying loose in the world.</summary>
        static Item Loose(string id)
        {
            Body body = PlayerCamera.main.body;
            Item best = null;
            foreach (Item item in UnityEngine.Object.FindObjectsOfType<Item>())
                if (item.id == id && item.transform.parent == null
                    && (best == null || (item.transform.position - body.transform.position).sqrMagnitude < (best.transform.position - body.transform.position).sqrMagnitude))
                    best = item;
            return best;
        }

        /// <summary>The player picks up the nearest loose item of that kind into a free hand.</summary>
        public static void PickUp(string id)
        {
            Body body = PlayerCamera.main.body;
            Item item = Loose(id);
            int slot = body.GetItem(0) == null ? 0 : 1;
            if (item != null) body.PickUpItem(item, slot);
            Console.WriteLine($"items: picked up {item?.id ?? "nothing"} into slot {slot}");
        }

        /// <summary>The player drags an item with the mouse from where it is to a place in the world and lets go.</summary>
        static void Drag(Item item, Vector2 to)
        {
            Input.mousePosition = Camera.main.WorldToScreenPoint(item.transform.position);
            Input.Press(KeyCode.Mouse0);
            RunRealTime(1);
            Input.mousePosition = Camera.main.WorldToScreenPoint(to);
            Input.Release(KeyCode.Mouse0);
            RunRealTime(1);
        }

        static Item Held(string id)
        {
            foreach (Item item in PlayerCamera.main.body.GetSurfaceInventoryItems()) if (item.id == id) return item;
            return null;
        }

        /// <summary>The player drags the rock they hold onto the nearest backpack on the ground.</summary>
        public static void ToBag()
        {
            Item bag = Loose("backpack");
            Drag(Held("rock"), bag.transform.position);
            Console.WriteLine($"items: rock put in {Held("rock")?.id ?? "the bag"}");
        }

        /// <summary>The player drags the nearest backpack on the ground onto themselves: they wear it.</summary>
        public static void Wear()
        {
            Body body = PlayerCamera.main.body;
            Item bag = Loose("backpack");
            Drag(bag, body.transform.position);
            Console.WriteLine($"items: wearing {(body.wearables.Contains(bag) ? "backpack" : "nothing")}");
        }

        /// <summary>The player throws the rock they hold.</summary>
        public static void Throw()
        {
            Body body = PlayerCamera.main.body;
            Item rock = Held("rock");
            body.handSlot = System.Array.FindIndex(body.slots, s => s.GetItem() == rock);
            body.ThrowItem(10f);
            Console.WriteLine($"items: threw {rock?.id}");
        }

        /// <summary>The player opens the item customizer on the rock they hold, marks it favourite and closes it.</summary>
        public static void Favourite()
        {
            PlayerCamera.main.OpenItemCustomizer(Held("rock"));
            Click("Favourite");
            Click("CloseCustomizer");
            Console.WriteLine($"items: marked rock favourite");
        }

        /// <summary>The player opens the inventory, puts the mouse over the slot of the rock they hold and presses the favourite key.</summary>
        public static void FavouriteKey()
        {
            OpenInventory();
            RunRealTime(1);
            InvButton slot = PlayerCamera.main.invButtons.Find(b => b.GetItem() == Held("rock"));
            Input.mousePosition = ((RectTransform)slot.transform).anchoredPosition;
            KeyCode key = KeyBinds.GetBind("favourite");
            Input.Press(key);
            Input.Release(key);
            RunRealTime(1);
            Console.WriteLine($"items: pressed {key} over the rock's slot");
        }

        /// <summary>Prints every item in the world and where it is, one "items: id place" line each.</summary>
        public static void ReportItems()
        {
            foreach (Item item in UnityEngine.Object.FindObjectsOfType<Item>(true))
            {
                if (!item.gameObject.activeInHierarchy && item.transform.parent == null) continue;
                Console.WriteLine($"items@{Time.frameCount}: {item.id} {Place(item)}{(item.favourited ? " favourite" : "")}{(item.condition < 1f ? string.Format(CultureInfo.InvariantCulture, " worn {0:0.00}", item.condition) : "")}");
            }
        }

        static string Place(Item item)
        {
            if (item.container != null) return "in " + item.container.GetComponent<Item>()?.id;
            Body body = item.GetComponentInParent<Body>();
            if (body == null) return string.Format(CultureInfo.InvariantCulture, "on the ground at {0:0}{1}", item.transform.position.x, item.rb != null && item.rb.velocity != Vector2.zero ? " flying" : "");
            string who = body.TryGetComponent(out Together.NetBody nb) && nb.plr != null ? nb.plr.playerName : body.name;
            return body.wearables.Contains(item) ? "worn by " + who : "held by " + who;
        }

        /// <summary>The first recipe's ingredients turn up at the player's feet, as the world's loot does.</summary>
        public static void Loot()
        {
            Vector2 at = PlayerCamera.main.body.transform.position;
            foreach (RecipeItem ingredient in Recipes.recipes[0].items) Utils.Create(ingredient.specificId, at, 0f);
            Console.WriteLine("items: loot at " + at);
        }

        /// <summary>The player opens the crafting panel, picks the first recipe and presses Craft (the button calls the camera's TryCraft).</summary>
        public static void Craft()
        {
            PlayerCamera cam = PlayerCamera.main;
            if (!cam.craftingPanel.activeSelf) cam.OpenCraftScreen();
            cam.selectedRecipe = 0;
            Console.WriteLine("craft: " + Recipes.recipes[0].result);
            typeof(PlayerCamera).GetMethod("TryCraft", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(cam, null);
        }

        /// <summary>On the main menu, the player opens the mod's menu, its Game rules tab and every category, switches the on/off rule on (or off), or with no name prints what the panel shows ("rules: TEXT" lines), and closes the menu.</summary>
        public static void SetRule(string name, bool on)
        {
            for (int i = 0; i < 100 && !Click("UI_BUTTON_mainmenu_mainbutton"); i++) Frames.Step();
            GUI.Press("Game rules");
            Frames.Step();
            foreach (string shown in System.Linq.Enumerable.ToArray(GUI.Shown)) if (shown.StartsWith("+ ")) GUI.Press(shown);
            Frames.Run(2);
            foreach (string shown in System.Linq.Enumerable.ToArray(GUI.Shown))
                if (name == null) Console.WriteLine("rules: " + shown);
                else if (shown.StartsWith(name + (on ? ": False" : ": True"))) GUI.Press(shown);
            Frames.Step();
            GUI.Press("Close");
            Frames.Step();
        }

        /// <summary>The game's console has shown a line with this text.</summary>
        public static bool ConsoleShows(string text) => System.Linq.Enumerable.Any(ConsoleScript.instance.lines, l => l.Contains(text));

        /// <summary>Presses the menu's Resume Expedition once, a second (50 frames) after the console showed the text.</summary>
        public static void ResumeExpeditionAfter(string text)
        {
            if (resumeAt < 0 || !ConsoleShows(text)) return;
            if (resumeAt == 0) resumeAt = Time.frameCount + 50;
            if (Time.frameCount < resumeAt) return;
            resumeAt = -1;
            Console.WriteLine("menu: resume expedition");
            PreRunScript.instance.LoadRun();
        }
        static int resumeAt;

        // ---- layers, endings and the MP3 player ----

        /// <summary>The scene's layer-finish panel (hidden until the game opens it): Continue and Save and exit.</summary>
        static GameObject SavePanel(WorldGeneration world)
        {
            var panel = new GameObject("SavePanel");
            panel.SetActive(false);
            foreach (string name in new[] { "Continue", "Save and exit" })
            {
                var go = new GameObject(name);
                go.transform.SetParent(panel.transform);
                var button = go.AddComponent<UnityEngine.UI.Button>();
                // The scene wires them to the world's methods (listeners set up in the scene).
                button.onClick.AddPersistentListener(name == "Continue" ? (UnityEngine.Events.UnityAction)world.ContinueRun : world.SaveAndExit);
            }
            return panel;
        }

        /// <summary>Runs a check each frame until it returns true (what a player keeps an eye on).</summary>
        sealed class Watch : MonoBehaviour
        {
            public Func<bool> done;
            void Update() { if (done()) Destroy(this); }
        }

        static void EachFrame(Func<bool> done) => new GameObject("Watch").AddComponent<Watch>().done = done;

        /// <summary>The player holds the key that walks down, into the layer's exit (the bottom of the world), where the game opens the panel.</summary>
        public static void ExitLayer()
        {
            Body body = PlayerCamera.main.body;
            body.moveDir = Vector2.down;
            EachFrame(() =>
            {
                if (!Together.FullgameWorldCompat.IsAtLayerExit(body)) return false;
                Console.WriteLine("layer: at the exit");
                return true;
            });
        }

        /// <summary>From now on prints the layer's state whenever it changes: depth, the panel, who is at the exit, the alerts shown.</summary>
        public static void ReportLayer()
        {
            string last = null;
            PlayerCamera camera = PlayerCamera.main;
            int alerts = camera.alerts.Count;
            EachFrame(() =>
            {
                WorldGeneration world = WorldGeneration.world;
                // Back in the menu there is no camera; a run loaded from it has a new one, with its own alerts.
                if (world == null || PlayerCamera.main == null) return false;
                if (PlayerCamera.main != camera) { camera = PlayerCamera.main; alerts = 0; }
                var at = new System.Collections.Generic.List<string>();
                foreach (Together.ScavPlayer p in Together.ScavPlayer.AllPlayers) if (p.finishedLayer) at.Add(p.playerName);
                string line = $"layer: depth {world.biomeDepth}, panel {(world.savePanel != null && world.savePanel.activeSelf ? "shown" : "hidden")}, at the exit: {string.Join(" ", at)}";
                if (line != last) Console.WriteLine(last = line);
                for (; alerts < PlayerCamera.main.alerts.Count; alerts++) Console.WriteLine("alert: " + PlayerCamera.main.alerts[alerts]);
                return false;
            });
        }

        /// <summary>The player waits at the layer-finish panel and presses its Continue once it shows.</summary>
        public static void ContinueLayer() => EachFrame(() =>
        {
            GameObject panel = WorldGeneration.world != null ? WorldGeneration.world.savePanel : null;
            if (panel == null || !panel.activeSelf) return false;
            Console.WriteLine("layer: pressed Continue");
            panel.transform.Find("Continue").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
            return true;
        });
        /// <summary>
        /// The world is the last layer's end lab (depth 11, the scientist 12 units left of the player). From then on prints the
        /// ending as this side plays it: "ending: scientist shot, escape|chip detonates" (the ending this player gets), "ending:
        /// card N" for each ending card shown (1 biopod, 2 escape) and "ending: back to the menu".
        /// </summary>
        public static void EndLab()
        {
            if (WorldGeneration.world != null) WorldGeneration.world.biomeDepth = 11;
            EndLabScript lab = new GameObject("EndLab").AddComponent<EndLabScript>();
            lab.transform.position = PlayerCamera.main.body.transform.position + new Vector3(-12f, 0f, 0f);
            bool shot = false;
            int cards = 0;
            EachFrame(() =>
            {
                PlayerCamera cam = PlayerCamera.main;
                if (!shot && Together.ConcurrentEndings.ScientistDead)
                {
                    shot = true;
                    Console.WriteLine("ending: scientist shot, " + (lab.escapeCoroutine != null ? "escape" : Together.ConcurrentEndings.LocalChipDetonateStarted ? "chip detonates" : "none"));
                }
                for (; cards < cam.endSequences.Count; cards++) Console.WriteLine("ending: card " + cam.endSequences[cards]);
                if (!cam.wentToMainMenu) return false;
                Console.WriteLine("ending: back to the menu");
                return true;
            });
        }

        /// <summary>The game takes the player's chip out; they fire their gun at the scientist and hit her (the game begins the escape sequence).</summary>
        public static void ShootScientist()
        {
            Body body = PlayerCamera.main.body;
            WorldGeneration.world.SetUnchipped(true);
            EndLabScript lab = EndLabScript.instance;
            TurretScript.Shoot(new FireInfo { pos = body.transform.position, dir = lab.transform.position - body.transform.position, ignoreTrans = body.transform });
            lab.BeginEscapeSequence();
        }

        /// <summary>The unchipped player's surgery takes the cargo out of their body; they climb out through the end lab's pit.</summary>
        public static void Escape()
        {
            Body body = PlayerCamera.main.body;
            body.RemoveCargo();
            body.transform.position = new Vector3(300f, 280f, 0f);
        }

        /// <summary>The player reads the next story note shown (from now on) to its end, which closes it.</summary>
        public static void CloseNote() => EachFrame(() =>
        {
            if (!ScrollableText.textExists) return false;
            Console.WriteLine("ending: read the note");
            ScrollableText.ForceClose();
            return true;
        });


        /// <summary>The player's body dies.</summary>
        public static void Die()
        {
            PlayerCamera.main.body.alive = false;
            Console.WriteLine("layer: died");
        }

        /// <summary>The player opens the inventory (the game's radial menu).</summary>
        public static void OpenInventory() => PlayerCamera.main.radialOpen = true;

        /// <summary>The player presses the chat key (T unless they bound another): the chat box opens to type into.</summary>
        public static void FocusChat()
        {
            Input.Press(KeyCode.T);
            Input.Release(KeyCode.T);
        }

        /// <summary>The player presses the chat key, types the text into the box in the next frame and presses Enter in the one after.</summary>
        public static void Say(string text)
        {
            FocusChat();
            int frame = 0;
            EachFrame(() =>
            {
                if (++frame == 2) Input.inputString = text;
                if (frame == 3) { Input.Press(KeyCode.Return); Input.Release(KeyCode.Return); }
                return frame == 3;
            });
        }

        /// <summary>Prints the status icons shown over each other player's body, one "icons: name kind..." line each.</summary>
        public static void ReportIcons()
        {
            foreach (Together.ScavPlayer p in Together.ScavPlayer.AllPlayers)
            {
                if (p.IsLocal || p.body == null) continue;
                string shown = "";
                foreach (Transform child in p.body.transform)
                    if (child.gameObject.activeSelf && child.name.StartsWith("MP_StatusIcon_") && child.GetComponent<SpriteRenderer>()?.sprite != null) shown += " " + child.name.Substring("MP_StatusIcon_".Length);
                Console.WriteLine("icons: " + p.playerName + (shown == "" ? " none" : shown));
            }
        }

        /// <summary>The player falls hard onto the left thigh: the bone breaks through the skin and the wound bleeds.</summary>
        public static void Hurt()
        {
            PlayerCamera.main.body.LimbByName("Thigh").ImpactDamage(80f, Vector2.down);
            Console.WriteLine("health: hurt");
        }

        /// <summary>The player trains strength up to its next level.</summary>
        public static void Train()
        {
            Skills skills = PlayerCamera.main.body.skills;
            skills.AddExp(0, skills.maxSTR / skills.STRGainMult);
            Console.WriteLine("health: trained STR " + skills.STR);
        }

        /// <summary>
        /// The player opens the interaction menu on the nearest teammate and presses Piggyback; once the game shows them on his back
        /// (within a second): "health: rides NAME".
        /// </summary>
        public static void Piggyback()
        {
            Together.NetBody.TryGetLocalNetBody(out Together.NetBody me);
            Together.NetBody carrier = Teammate(me);
            RightClickTeammate(carrier);
            GUI.Press(Together.Lang.Get("interact_piggyback"));
            for (int i = 0; i < 50 && me.piggybacking_on != carrier; i++) RunRealTime(1);
            if (me.piggybacking_on == carrier) Console.WriteLine("health: rides " + carrier.plr.playerName);
        }

        /// <summary>The player right-clicks the teammate's row in the teammate list (where his name shows) until the interaction menu opens.</summary>
        static void RightClickTeammate(Together.NetBody other)
        {
            foreach (Rect r in GUI.ShownAt(other.plr.playerName))
            {
                Input.mousePosition = new Vector3(r.center.x, Screen.height - r.center.y, 0f);
                Input.Press(KeyCode.Mouse1);
                RunRealTime(1);
                Input.Release(KeyCode.Mouse1);
                RunRealTime(1);
                if (System.Linq.Enumerable.Contains(GUI.Shown, Together.Lang.Get("interact_headpat"))) return;
            }
        }

        /// <summary>
        /// The player takes a saw out of their pocket (or the one in their hand), drops it onto the nearest teammate's lower arm in the
        /// wound view (the game uses it on the limb: the amputation minigame) and saws it through.
        /// </summary>
        public static void Amputate()
        {
            Together.NetBody.TryGetLocalNetBody(out Together.NetBody me);
            Together.NetBody other = Teammate(me);
            if (MinigameBase.main == null) new GameObject("Minigames").AddComponent<MinigameBase>();
            Item saw = Held("saw");
            if (saw == null)
            {
                Body body = PlayerCamera.main.body;
                saw = Utils.Create("saw", body.transform.position, 0f).GetComponent<Item>();
                body.PickUpItem(saw, body.GetItem(body.handSlot) == null ? body.handSlot : 1 - body.handSlot);
            }
            typeof(PlayerCamera).GetMethod("ApplyWoundItem", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(PlayerCamera.main, null);
            Item.DoAmputate(saw, other.body.LimbByName("DownArm"));
            if (!(MinigameBase.main.currentMinigame is AmputationMinigame amputation)) { Console.WriteLine("health: cannot amputate " + other.plr.playerName); return; }
            amputation.Saw(1f);
            Console.WriteLine("health: amputated " + other.plr.playerName);
        }

        /// <summary>The player's lower arm is a peg limb with torn muscle (40); they patch a hole in it with a repair kit from their pocket and drop the kit at their feet.</summary>
        public static void PegArm()
        {
            Together.NetBody.TryGetLocalNetBody(out Together.NetBody me);
            Body body = me.body;
            Limb arm = body.LimbByName("DownArm");
            arm.AttachProsthetic(Item.PegLimbInfo(), true);
            arm.muscleHealth = 40f;
            Item kit = Utils.Create("repairkit", body.transform.position, 0f).GetComponent<Item>();
            body.PickUpItem(kit, body.handSlot);
            PatchProsthesis(me, kit);
            body.DropItem(kit);
        }

        /// <summary>The player picks up the nearest loose repair kit and patches a hole of the prosthesis on the nearest teammate's lower arm.</summary>
        public static void RepairProsthesis()
        {
            Together.NetBody.TryGetLocalNetBody(out Together.NetBody me);
            Item kit = Loose("repairkit");
            PickUp("repairkit");
            PatchProsthesis(Teammate(me), kit);
        }

        /// <summary>
        /// The player holds the kit a moment (half a second), then in the wound view it goes onto that player's lower arm (the game starts the repair minigame with the kit's 4 patches), a click
        /// over a hole patches it and the panel closes: "prosthesis: patched NAME" when a patch went in.
        /// </summary>
        static void PatchProsthesis(Together.NetBody player, Item kit)
        {
            RunRealTime(30);
            if (MinigameBase.main == null) new GameObject("Minigames").AddComponent<MinigameBase>();
            typeof(PlayerCamera).GetMethod("ApplyWoundItem", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(PlayerCamera.main, null);
            Item.TryProsthesisRepair(player.body.LimbByName("DownArm"), kit, 4);
            var repair = MinigameBase.main.currentMinigame as ProsthesisRepairMinigame;
            Input.Press(KeyCode.Mouse0);
            RunRealTime(1);
            Input.Release(KeyCode.Mouse0);
            RunRealTime(1);
            MinigameBase.main.EndMinigame();
            if (repair != null && repair.patched > 0) Console.WriteLine("prosthesis: patched " + player.plr.playerName);
        }

        /// <summary>
        /// The player opens the interaction menu on the nearest teammate (a right-click on his row in the teammate list), presses
        /// Head pat and rubs the head, the button held and the mouse moving each frame, until the pat closes: "pat: done after N frames".
        /// </summary>
        public static void HeadPat()
        {
            Together.NetBody.TryGetLocalNetBody(out Together.NetBody me);
            RightClickTeammate(Teammate(me));
            GUI.Press(Together.Lang.Get("interact_headpat"));
            RunRealTime(1);
            Input.Press(KeyCode.Mouse0);
            int frames = 0;
            for (; Together.HeadpatSession.Open && frames < 600; frames++)
            {
                Input.mousePosition = new Vector3(Screen.width * 0.5f + (frames % 2 == 0 ? -30f : 30f), Screen.height * 0.45f, 0f);
                RunRealTime(1);
            }
            Input.Release(KeyCode.Mouse0);
            Console.WriteLine("pat: done after " + frames + " frames");
        }

        /// <summary>The player has lost blood: blood 20.</summary>
        public static void BloodLoss() => PlayerCamera.main.body.bloodPressure = 20f;

        /// <summary>In the wound view the player puts an AED on the nearest teammate's chest (the game starts its minigame), keeps it there a second and takes it off.</summary>
        public static void Aed()
        {
            Together.NetBody.TryGetLocalNetBody(out Together.NetBody me);
            Together.NetBody other = Teammate(me);
            if (MinigameBase.main == null) new GameObject("Minigames").AddComponent<MinigameBase>();
            AEDMinigame aed = new GameObject("aed").AddComponent<AEDMinigame>();
            aed.limb = other.body.limbs[1];
            MinigameBase.main.StartMinigame(aed);
            Console.WriteLine("health: AED on " + other.plr.playerName);
            RunRealTime(50);
            MinigameBase.main.EndMinigame();
            UnityEngine.Object.Destroy(aed.gameObject);
        }

        /// <summary>The player holds the carry key down (braced to catch a teammate who falls onto them).</summary>
        public static void Brace() => Input.Press(KeyBinds.GetBind("casualtiestogether_carry"));

        /// <summary>
        /// The player's body is lifted 8 units above the nearest teammate and falls onto him as the engine moves a falling body: in
        /// the air at 30 units a second (its terminal speed), a step each physics step until level with him, where it lands.
        /// </summary>
        public static void Fall()
        {
            Together.NetBody.TryGetLocalNetBody(out Together.NetBody me);
            Together.NetBody other = Teammate(me);
            if (other == null) { Console.WriteLine("fall: no one below"); return; }
            me.body.transform.position = other.body.transform.position + new Vector3(0f, 8f, 0f);
            me.body.grounded = false;
            Landing fall = me.body.gameObject.AddComponent<Landing>();
            fall.onto = other.body;
            fall.landed = "fall: landed";
            Console.WriteLine("fall: onto " + other.plr.playerName);
        }

        /// <summary>
        /// The engine's physics step for a body that falls or leaps onto another: after the wait, 30 units a second (its terminal
        /// speed) toward him, a step each physics step, until it is on him, where it lands.
        /// </summary>
        sealed class Landing : MonoBehaviour
        {
            public Body onto;
            public float wait;
            public string landed;
            void FixedUpdate()
            {
                if ((wait -= Time.fixedDeltaTime) > 0f) return;
                Vector2 to = (Vector2)onto.transform.position - (Vector2)transform.position;
                float step = 30f * Time.fixedDeltaTime;
                transform.position = Vector2.MoveTowards(transform.position, onto.transform.position, step);
                GetComponent<Rigidbody2D>().velocity = to.magnitude > step ? to.normalized * 30f : Vector2.zero;
                if (to.magnitude > step) return;
                if (TryGetComponent(out Body body)) body.grounded = true;
                Console.WriteLine(landed);
                Destroy(this);
            }
        }

        /// <summary>The game weighs on the player's mind: trauma 10.</summary>
        public static void Traumatise() => PlayerCamera.main.body.traumaAmount = 10f;

        /// <summary>Prints each player's mood and trauma as this side has them, one "mood: name happiness H trauma T" line each.</summary>
        public static void ReportMood()
        {
            foreach (Together.ScavPlayer p in Together.ScavPlayer.AllPlayers)
                if (p.body != null) Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "mood: {0} happiness {1:0.0} trauma {2:0.0}", p.playerName, p.body.happiness, p.body.traumaAmount));
        }

        /// <summary>Puts a song of that name (a second of silence) in the player's music folder.</summary>
        public static void AddSong(string name)
        {
            string folder = Path.Combine(Application.persistentDataPath, "Music");
            Directory.CreateDirectory(folder);
            File.WriteAllBytes(Path.Combine(folder, name + ".wav"), new byte[44100 * 4]);
        }

        /// <summary>
        /// The player uses the nearest loose MP3 player: its song menu opens; a moment later they choose the last song and
        /// press Play: "mp3: chose SONG".
        /// </summary>
        public static void PlaySong()
        {
            MP3Menu menu = UnityEngine.Object.FindObjectOfType<MP3Menu>(true);
            menu.Open(Loose("mp3player"));
            RunRealTime(25);
            if (menu.dropdown.options.Count == 0) { Console.WriteLine("mp3: no song to choose"); return; }
            menu.dropdown.value = menu.dropdown.options.Count - 1;
            menu.Play();
            Console.WriteLine("mp3: chose " + menu.dropdown.options[menu.dropdown.value].text);
        }

        /// <summary>The player holds the push-to-talk key for a second.</summary>
        public static void Talk()
        {
            KeyCode key = KeyBinds.GetBind(Together.Voicechat.VoicechatKeybind);
            int until = Time.frameCount + 50;
            Input.Press(key);
            EachFrame(() => { if (Time.frameCount < until) return false; Input.Release(key); return true; });
        }

        static readonly System.Collections.Generic.Dictionary<Together.StreamedAudioOutput, int> heard = new System.Collections.Generic.Dictionary<Together.StreamedAudioOutput, int>();
        /// <summary>The highest the mic test's visualizer has drawn its trace (read from its texture).</summary>
        static int trace;

        /// <summary>
        /// Each frame of a game: once a stream that plays here has been quiet for a quarter second, what its audio source read: "voice: NAME N
        /// samples" for another player's voice, "mp3: heard N samples" for an MP3 player that the host streams, "mic test: heard N
        /// samples, trace H" for the player's own voice in the mic test (H: the highest its visualizer drew).
        /// </summary>
        public static void ReportAudio()
        {
            ECGVisualizer egg = UIBullshit.main != null ? UIBullshit.main.egg : null;
            if (egg != null && egg.tex != null)
            {
                // The column drawn last: how far its lit pixels reach above and below the middle.
                int lit = 0;
                for (int y = 0; y < egg.tex.height; y++) if (egg.tex.GetPixel(egg.writeX, y).a > 0f) lit++;
                trace = Math.Max(trace, (lit - 1) / 2);
            }
            foreach (var output in UnityEngine.Object.FindObjectsOfType<Together.StreamedAudioOutput>())
            {
                int played = output.source != null ? output.source.samplesRead : 0;
                if (played == 0 || output.TimeTheBufferEnded < 0.25f || heard.TryGetValue(output, out int n) && n == played) continue;
                heard[output] = played;
                if (output is Together.MP3PlayerAudioStreamPlayer_ClientOnly) Console.WriteLine($"mp3: heard {played} samples");
                else if (output.TryGetComponent(out Together.Plugin _)) Console.WriteLine($"mic test: heard {played} samples, trace {trace}");
                else if (output.TryGetComponent(out Body body) && Together.ScavPlayer.BodyToPlayerDict.TryGetValue(body, out var p) && !p.IsLocal) Console.WriteLine($"voice: {p.playerName} {played} samples");
            }
        }

        static Together.NetBody Teammate(Together.NetBody me)
        {
            Together.NetBody near = null;
            foreach (Together.NetBody nb in Together.NetBody.all_instances)
                if (nb != me && nb.IsPlayer && (near == null || (nb.GetPosition() - me.GetPosition()).sqrMagnitude < (near.GetPosition() - me.GetPosition()).sqrMagnitude)) near = nb;
            return near;
        }

        /// <summary>Prints each player's body as this side has it: blood, bleeding, pain, broken bones, limbs cut off, sleep, strength, whom it rides and whether it lies ragdolled; then its experience per skill.</summary>
        public static void ReportHealth()
        {
            foreach (Together.ScavPlayer p in Together.ScavPlayer.AllPlayers)
            {
                Body b = p.body;
                if (b == null) continue;
                float bleed = 0f, pain = 0f;
                int broken = 0, off = 0;
                foreach (Limb l in b.limbs) { bleed += l.bleedAmount; pain += l.pain; if (l.broken) broken++; if (l.dismembered) off++; }
                Together.NetBody ride = p.netBody != null ? p.netBody.piggybacking_on : null;
                Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "health: {0} blood {1:0} bleed {2:0.0} pain {3:0} broken {4} off {5} sleep {6} STR {7}{8}{9}",
                    p.playerName, b.bloodPressure, bleed, pain, broken, off, b.sleeping ? 1 : 0, b.skills.STR, ride != null && ride.plr != null ? " rides " + ride.plr.playerName : "", b.standing ? "" : " ragdoll"));
                Console.WriteLine($"skills: {p.playerName} strength {(int)b.skills.expSTR} resilience {(int)b.skills.expRES} intelligence {(int)b.skills.expINT}");
            }
        }

        /// <summary>
        /// The world generator places a crystal on the ground a few steps right of the player: made from the game's prefab,
        /// its effects, colour and light rolled when the generation finishes (its effect pinned when given). Prints "crystal: spawned x y".
        /// </summary>
        public static void SpawnCrystal(CrystalEffect pinned)
        {
            Vector2 pos = (Vector2)PlayerCamera.main.body.transform.position + new Vector2(pinned is CrystalHealing ? 2f : pinned is CrystalUnstable ? 5f : 20f, 0f);
            CrystalBehaviour crystal = Utils.Create("crystal", pos, 0f).GetComponent<CrystalBehaviour>();
            if (pinned != null)
            {
                pinned.crystal = crystal;
                crystal.effects = new System.Collections.Generic.List<CrystalEffect> { pinned };
            }
            crystal.GenerationFinished();
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "crystal: spawned {0:0.0} {1:0.0}", pos.x, pos.y));
        }

        /// <summary>Prints each crystal in the world: where, its colour, its light and its effects (* used or armed), one "crystals: ..." line each.</summary>
        public static void ReportCrystals()
        {
            foreach (CrystalBehaviour c in UnityEngine.Object.FindObjectsOfType<CrystalBehaviour>())
            {
                Color32 sprite = c.sprite != null ? (Color32)c.sprite.color : default;
                Color32 light = c.light != null ? (Color32)c.light.color : default;
                string effects = c.effects == null ? "-" : string.Join(",", System.Linq.Enumerable.Select(c.effects,
                    e => e.GetType().Name + ((e as CrystalHealing)?.activated == true || (e as CrystalUnstable)?.timerStarted == true ? "*" : "")));
                Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "crystals: {0:0.0} {1:0.0} colour {2:X2}{3:X2}{4:X2} light {5:X2}{6:X2}{7:X2} {8:0.00} {9:0.00} effects {10}",
                    c.transform.position.x, c.transform.position.y, sprite.r, sprite.g, sprite.b, light.r, light.g, light.b,
                    c.light != null ? c.light.intensity : 0f, c.light != null ? c.light.pointLightOuterRadius : 0f, effects));
            }
        }

        /// <summary>The player's body rubs along the crystals within 6 units (bumping each twice); "crystal: touched N".</summary>
        public static void TouchCrystal()
        {
            Body body = PlayerCamera.main.body;
            Limb limb = System.Linq.Enumerable.First(body.limbs, l => l != null);
            Collider2D col = limb.GetComponent<Collider2D>() ?? limb.gameObject.AddComponent<BoxCollider2D>();
            int touched = 0;
            foreach (CrystalBehaviour c in UnityEngine.Object.FindObjectsOfType<CrystalBehaviour>())
            {
                if ((c.transform.position - body.transform.position).sqrMagnitude > 36f) continue;
                for (int i = 0; i < 2; i++) c.OnCollisionEnter2D(new Collision2D { collider = col });
                touched++;
            }
            Console.WriteLine("crystal: touched " + touched);
        }

        /// <summary>Prints each player's muscle (the sum of its limbs'), one "muscle: name total" line each.</summary>
        public static void ReportMuscle()
        {
            foreach (Together.ScavPlayer p in Together.ScavPlayer.AllPlayers)
            {
                if (p.body == null || p.body.limbs == null) continue;
                float muscle = 0f;
                foreach (Limb l in p.body.limbs) if (l != null) muscle += l.muscleHealth;
                Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "muscle: {0} {1:0}", p.playerName, muscle));
            }
        }

        /// <summary>The world generator hangs a ceiling turret from the cave's roof, 10 units above the player and a little left.</summary>
        public static void SpawnTurret()
        {
            Vector2 pos = (Vector2)PlayerCamera.main.body.transform.position + new Vector2(-4f, 10f);
            Utils.Create("ceilingturret", pos, 0f);
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "turret: spawned {0:0.0} {1:0.0}", pos.x, pos.y));
        }

        /// <summary>The world generator hides a laser drone in the wall 6 units right of the player.</summary>
        public static void SpawnDrone()
        {
            Vector2 pos = (Vector2)PlayerCamera.main.body.transform.position + new Vector2(6f, 1f);
            Utils.Create("laserdrone", pos, 0f);
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "drone: spawned {0:0.0} {1:0.0}", pos.x, pos.y));
        }

        /// <summary>The world generator sets a piston into the floor 3 units right of the player.</summary>
        public static void SpawnPiston()
        {
            Vector2 pos = (Vector2)PlayerCamera.main.body.transform.position + new Vector2(3f, -1f);
            Utils.Create("piston", pos, 0f);
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "piston: spawned {0:0.0} {1:0.0}", pos.x, pos.y));
        }

        /// <summary>The lab's escape is on (as after the scientist is shot) and a guard spawner 12 units right of the player sends one guard.</summary>
        public static void SpawnGuard()
        {
            if (EndLabScript.instance == null) new GameObject("EndLab").AddComponent<EndLabScript>();
            EndLabScript.instance.doingEscape = true;
            GuardSpawner spawner = new GameObject("GuardSpawner").AddComponent<GuardSpawner>();
            spawner.transform.position = PlayerCamera.main.body.transform.position + new Vector3(12f, 0f, 0f);
            spawner.guardsToSpawn = 1;
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "guard: spawner {0:0.0} {1:0.0}", spawner.transform.position.x, spawner.transform.position.y));
        }

        /// <summary>The world generator places a crystal enemy 15 units right of the player and 3 up.</summary>
        public static void SpawnCrystalEnemy()
        {
            Vector2 pos = (Vector2)PlayerCamera.main.body.transform.position + new Vector2(15f, 3f);
            Utils.Create("crystalenemy", pos, 0f);
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "crystal enemy: spawned {0:0.0} {1:0.0}", pos.x, pos.y));
        }

        /// <summary>
        /// The world generator places a spider 8 units right of the nearest teammate ("spider: at NAME"); a second later it leaps
        /// at him, as the engine moves a leaping body: 30 units a second, a step each physics step, until it lands on him ("spider: landed").
        /// </summary>
        public static void SpawnSpider()
        {
            Together.NetBody.TryGetLocalNetBody(out Together.NetBody me);
            Together.NetBody other = Teammate(me);
            if (other == null) { Console.WriteLine("spider: no one"); return; }
            Landing leap = Utils.Create("spider", (Vector2)other.body.transform.position + new Vector2(8f, 0f), 0f).AddComponent<Landing>();
            leap.onto = other.body;
            leap.wait = 1f;
            leap.landed = "spider: landed";
            Console.WriteLine("spider: at " + other.plr.playerName);
        }

        /// <summary>The player looks at the nearest spider and swings at it each frame (the mouse held) until its health is 0: "spider: killed".</summary>
        public static void KillSpider()
        {
            Body body = PlayerCamera.main.body;
            BuildingEntity spider = Nearest<SpiderHandler>().GetComponent<BuildingEntity>();
            EachFrame(() =>
            {
                body.targetLookPos = spider.transform.position;
                body.Attack();
                if (spider.health > 0f) return false;
                Console.WriteLine("spider: killed");
                return true;
            });
        }

        /// <summary>
        /// Prints each ceiling turret and laser drone: where it is, where a turret's gun points, whether a drone is open, one
        /// "enemies: turret x y aim A" or "enemies: drone x y open O" line each; from then on each piston's
        /// "enemies: piston x y up U" line whenever it pushes up or retracts, and each guard's "enemies: guard x y" and crystal
        /// enemy's "enemies: crystal enemy x y stuck S" whenever it comes to rest (the same place 10 frames on end), and each spider's
        /// "enemies: spider x y" whenever it moved since the last frame.
        /// </summary>
        public static void ReportEnemies()
        {
            var pistons = new System.Collections.Generic.Dictionary<PistonScript, bool?>();
            var guards = new System.Collections.Generic.Dictionary<GuardScript, (string at, int still)>();
            var enemies = new System.Collections.Generic.Dictionary<CrystalEnemy, (string at, int still)>();
            var spiders = new System.Collections.Generic.Dictionary<SpiderHandler, Vector3>();
            EachFrame(() =>
            {
                foreach (SpiderHandler s in UnityEngine.Object.FindObjectsOfType<SpiderHandler>())
                {
                    if (spiders.TryGetValue(s, out Vector3 was) && was == s.transform.position) continue;
                    spiders[s] = s.transform.position;
                    Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "enemies: spider {0:0.000} {1:0.000}", s.transform.position.x, s.transform.position.y));
                }
                foreach (GuardScript g in UnityEngine.Object.FindObjectsOfType<GuardScript>())
                {
                    string at = string.Format(CultureInfo.InvariantCulture, "{0:0.0} {1:0.0}", g.transform.position.x, g.transform.position.y);
                    int still = guards.TryGetValue(g, out var was) && was.at == at ? was.still + 1 : 0;
                    guards[g] = (at, still);
                    if (still == 10) Console.WriteLine("enemies: guard " + at);
                }
                foreach (CrystalEnemy c in UnityEngine.Object.FindObjectsOfType<CrystalEnemy>())
                {
                    string at = string.Format(CultureInfo.InvariantCulture, "{0:0.0} {1:0.0} stuck {2}", c.transform.position.x, c.transform.position.y,
                        HarmonyLib.Traverse.Create(c).Field("stuck").GetValue<bool>() ? 1 : 0);
                    int still = enemies.TryGetValue(c, out var was) && was.at == at ? was.still + 1 : 0;
                    enemies[c] = (at, still);
                    if (still == 10) Console.WriteLine("enemies: crystal enemy " + at);
                }
                foreach (PistonScript p in UnityEngine.Object.FindObjectsOfType<PistonScript>())
                {
                    bool up = HarmonyLib.Traverse.Create(p).Field("up").GetValue<bool>();
                    if (pistons.TryGetValue(p, out bool? was) && was == up) continue;
                    pistons[p] = up;
                    Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "enemies: piston {0:0.0} {1:0.0} up {2}", p.transform.position.x, p.transform.position.y, up ? 1 : 0));
                }
                return false;
            });
            foreach (LaserDroneScript d in UnityEngine.Object.FindObjectsOfType<LaserDroneScript>())
                Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "enemies: drone {0:0.0} {1:0.0} open {2}", d.transform.position.x, d.transform.position.y, d.open ? 1 : 0));
            foreach (CeilingTurret t in UnityEngine.Object.FindObjectsOfType<CeilingTurret>())
            {
                float aim = t.upperGun != null ? Mathf.DeltaAngle(0f, t.upperGun.eulerAngles.z) : 0f;
                Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "enemies: turret {0:0.0} {1:0.0} aim {2:0}", t.transform.position.x, t.transform.position.y, aim));
            }
        }

        /// <summary>The host places a trader 8 units right of its body, from the game's prefab (as the world's generation does).</summary>
        public static void PlaceTrader() => Console.WriteLine("trader: placed " + (Utils.Create("trader", (Vector2)PlayerCamera.main.body.transform.position + new Vector2(8f, 0f), 0f) != null));

        /// <summary>The host places a bear trap 8 units right of its body and a coil 2 units past it, from the game's prefabs.</summary>
        public static void PlaceTrap()
        {
            Vector2 at = (Vector2)PlayerCamera.main.body.transform.position + new Vector2(8f, 0f);
            Console.WriteLine("trap: placed " + (Utils.Create("beartrap", at, 0f) != null && Utils.Create("coil", at + new Vector2(2f, 0f), 0f) != null));
        }

        /// <summary>The player's hand brushes the nearest coil (the physics' collision).</summary>
        public static void TouchCoil()
        {
            CoilScript coil = Nearest<CoilScript>();
            if (coil == null) { Console.WriteLine("trap: no coil"); return; }
            Limb hand = PlayerCamera.main.body.LimbByName("HandF") ?? System.Linq.Enumerable.First(PlayerCamera.main.body.limbs, l => l != null);
            coil.OnCollisionEnter2D(new Collision2D { collider = hand.GetComponent<Collider2D>() ?? hand.gameObject.AddComponent<BoxCollider2D>() });
            Console.WriteLine("trap: touched the coil");
        }

        /// <summary>The player drops a rope at its feet (a thing to sell).</summary>
        public static void DropItem() => Console.WriteLine("item: dropped " + (Utils.Create("rope", PlayerCamera.main.body.transform.position, 0f) != null));

        static T Nearest<T>() where T : Component
        {
            Vector2 at = PlayerCamera.main.body.transform.position;
            return System.Linq.Enumerable.FirstOrDefault(System.Linq.Enumerable.OrderBy(UnityEngine.Object.FindObjectsOfType<T>(), t => ((Vector2)t.transform.position - at).sqrMagnitude));
        }

        /// <summary>The player uses the nearest trader: its trade menu opens.</summary>
        public static void Trade()
        {
            TraderScript trader = Nearest<TraderScript>();
            if (trader == null) { Console.WriteLine("trader: none"); return; }
            trader.OnUse();
            Console.WriteLine("trader: menu open");
        }

        /// <summary>What the player presses in the trade menu: hug, threaten, rest, haggle, recruit, buy (the cheapest offer) or sell (a loose item in reach).</summary>
        public static void TraderMenu(string what)
        {
            TraderScript trader = Nearest<TraderScript>();
            if (trader == null) { Console.WriteLine("trader: none"); return; }
            switch (what)
            {
                case "hug": trader.TryHug(); break;
                case "threaten": trader.Threaten(); break;
                case "rest": trader.DoRest(); break;
                case "haggle": trader.TryHaggle(); break;
                case "recruit": trader.Recruit(); break;
                case "buy":
                    TraderItem offer = System.Linq.Enumerable.FirstOrDefault(System.Linq.Enumerable.OrderBy(System.Linq.Enumerable.Where(trader.items, i => !i.bought), i => i.value));
                    if (offer != null) trader.TryPurchase(offer);
                    break;
                case "sell":
                    Vector2 at = PlayerCamera.main.body.transform.position;
                    Item item = System.Linq.Enumerable.FirstOrDefault(UnityEngine.Object.FindObjectsOfType<Item>(), i => i.transform.parent == null && ((Vector2)i.transform.position - at).magnitude < 20f);
                    if (item != null) trader.GiveItem(item);
                    break;
            }
            Console.WriteLine("trader: pressed " + what);
        }

        /// <summary>The hostile trader's blow (as its attack fires it) at the body it faces.</summary>
        public static void TraderSwing()
        {
            TraderScript trader = Nearest<TraderScript>();
            if (trader != null) trader.Swing();
            Console.WriteLine("trader: swung");
        }

        /// <summary>Prints the nearest trader's state as this game sees it: one "trader: ..." line.</summary>
        public static void ReportTrader()
        {
            TraderScript t = Nearest<TraderScript>();
            if (t == null) { Console.WriteLine("trader: none"); return; }
            string stock = string.Join(",", System.Linq.Enumerable.Select(t.items ?? new System.Collections.Generic.List<TraderItem>(), i => $"{i.id}:{i.value}:{(i.bought ? "bought" : "offered")}"));
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "trader: character {0} reputation {1:0.0} hostility {2:0.0} hug {3} given {4} stock {5}", t.character, t.reputation, t.hostility, t.didHug, t.valueGiven, stock));
        }

        /// <summary>The player's foot steps into the nearest bear trap (the physics' trigger for its collider).</summary>
        public static void StepTrap()
        {
            BearTrap trap = Nearest<BearTrap>();
            if (trap == null) { Console.WriteLine("trap: none"); return; }
            Body body = PlayerCamera.main.body;
            Limb foot = body.LimbByName("Foot") ?? System.Linq.Enumerable.Last(body.limbs, l => l != null);
            trap.OnTriggerEnter2D(foot.GetComponent<Collider2D>() ?? foot.gameObject.AddComponent<BoxCollider2D>());
            Console.WriteLine("trap: stepped");
        }

        /// <summary>The host places a landmine 8 units right of its body, from the game's prefab.</summary>
        public static void PlaceMine() => Console.WriteLine("mine: placed " + (Utils.Create("landmine", (Vector2)PlayerCamera.main.body.transform.position + new Vector2(8f, 0f), 0f) != null));

        /// <summary>
        /// The host's world is the ascent layer (depth 10), with the game's blue heart 3 units right of its body; on either side,
        /// from then on "heart: cargo NAMES" whenever who carries the cargo changes, and "heart: gone" once the heart here is gone.
        /// </summary>
        public static void BlueHeartBeside()
        {
            if (Together.Net.IsServer)
            {
                WorldGeneration.world.biomeDepth = 10;
                Utils.Create("blueheart", (Vector2)PlayerCamera.main.body.transform.position + new Vector2(3f, 0f), 0f);
            }
            bool seen = false;
            string cargo = "";
            EachFrame(() =>
            {
                if (UnityEngine.Object.FindObjectOfType<BlueHeart>() != null) seen = true;
                else if (seen) { seen = false; Console.WriteLine("heart: gone"); }
                var carriers = new System.Collections.Generic.List<string>();
                foreach (Together.ScavPlayer p in Together.ScavPlayer.AllPlayers) if (p.body != null && p.body.hasCargo) carriers.Add(p.playerName);
                string now = string.Join(" ", carriers);
                if (now != cargo) Console.WriteLine("heart: cargo " + (cargo = now));
                return false;
            });
        }

        /// <summary>The player walks onto the nearest landmine and its foot presses it (the physics' collision).</summary>
        public static void StepMine()
        {
            MineScript mine = Nearest<MineScript>();
            if (mine == null) { Console.WriteLine("mine: none"); return; }
            Body body = PlayerCamera.main.body;
            body.transform.position = mine.transform.position;
            Limb foot = body.LimbByName("Foot") ?? System.Linq.Enumerable.Last(body.limbs, l => l != null);
            mine.OnCollisionEnter2D(new Collision2D { collider = foot.GetComponent<Collider2D>() ?? foot.gameObject.AddComponent<BoxCollider2D>() });
            Console.WriteLine("mine: stepped");
        }

        /// <summary>Prints the nearest landmine's state and the blasts this game made: one "mine: pressed P sprite S exploded E blasts N" line.</summary>
        public static void ReportMine()
        {
            MineScript mine = Nearest<MineScript>();
            if (mine == null) { Console.WriteLine("mine: none"); return; }
            bool shown = mine.GetComponent<SpriteRenderer>().sprite == mine.pressedSprite;
            Console.WriteLine($"mine: pressed {mine.pressed} sprite {(shown ? "pressed" : "armed")} exploded {mine.exploded} blasts {WorldGeneration.explosions.Count}");
        }

        /// <summary>The host places a fan trap and a radioactive barrel 40 units right of its body (out of its own dose's reach).</summary>
        public static void PlaceHazards()
        {
            Vector2 at = (Vector2)PlayerCamera.main.body.transform.position + new Vector2(40f, 0f);
            Console.WriteLine("hazards: placed " + (Utils.Create("fantrap", at, 0f) != null && Utils.Create("radioactivebarrel", at + new Vector2(0f, 2f), 0f) != null));
        }

        /// <summary>The player smashes the nearest fan trap's blades.</summary>
        public static void BreakFan()
        {
            FanTrap fan = Nearest<FanTrap>();
            if (fan != null) fan.BreakFan();
            Console.WriteLine("hazards: broke the fan");
        }

        /// <summary>Prints the nearest fan trap's state and each player's radiation dose: "fan: ..." and "radiation: name R" lines.</summary>
        public static void ReportHazards()
        {
            FanTrap fan = Nearest<FanTrap>();
            if (fan != null)
                Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "fan: desired {0:0.00} mult {1:0.00} blade1 {2} blade2 {3}", fan.desiredSpinSpeed, fan.speedMult,
                    fan.fan1 != null && fan.fan1.gameObject.activeSelf ? "whole" : "broken", fan.fan2 != null && fan.fan2.gameObject.activeSelf ? "whole" : "broken"));
            foreach (Together.ScavPlayer p in Together.ScavPlayer.AllPlayers)
                if (p.body != null) Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "radiation: {0} {1}", p.playerName, p.body.radiationSickness > 0f ? "dosed" : "none"));
        }

        /// <summary>Prints whether the nearest bear trap is shut and the nearest coil cools down: one "trap: activated B coil cooling C" line.</summary>
        public static void ReportTrap()
        {
            BearTrap trap = Nearest<BearTrap>();
            CoilScript coil = Nearest<CoilScript>();
            Console.WriteLine((trap != null ? "trap: activated " + trap.activated : "trap: none") + (coil != null ? " coil cooling " + (coil.cooldown > 0f) : ""));
        }

        /// <summary>The player aims at the test block and swings at it each frame (the mouse held) until it breaks here.</summary>
        public static void Swing()
        {
            Body body = PlayerCamera.main.body;
            WorldGeneration world = WorldGeneration.world;
            body.targetLookPos = new Vector2(TestBlock.x - world.halfWidth + 0.5f, TestBlock.y - world.halfHeight + 0.5f);
            EachFrame(() =>
            {
                body.Attack();
                if (world.GetBlock(TestBlock) != 0) return false;
                Console.WriteLine($"world: swung until block {TestBlock} broke");
                return true;
            });
        }

        /// <summary>
        /// The player (stepping aside if standing on him) presses the mouse on the nearest other player's body, drags it 5 units up over 50 frames (then prints how that body is:
        /// "drag: NAME standing S shock K pulled X Y", the held part's motion) and lets go 50 frames later.
        /// </summary>
        public static void DragNearestPlayer()
        {
            Together.NetBody.TryGetLocalNetBody(out Together.NetBody me);
            Together.NetBody teammate = Teammate(me);
            Body other = teammate != null ? teammate.body : null;
            Limb limb = other != null ? other.GetUpperTorso() : null;
            if (limb == null) { Console.WriteLine("drag: no one"); return; }
            // Standing on him, the player steps 2 units aside first, so the mouse is on his body alone.
            if (Vector2.Distance(me.body.transform.position, other.transform.position) < 2f) me.body.transform.position = other.transform.position + new Vector3(-2f, 0f, 0f);
            Vector3 from = limb.transform.position;
            Input.mousePosition = Camera.main.WorldToScreenPoint(from);
            Input.Press(KeyCode.Mouse0);
            int frame = 0;
            EachFrame(() =>
            {
                Input.mousePosition = Camera.main.WorldToScreenPoint(from + new Vector3(0f, Mathf.Min(++frame, 50) * 0.1f, 0f));
                if (frame == 50)
                    Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "drag: {0} standing {1} shock {2:0} pulled {3:0.0} {4:0.0}",
                        teammate.plr.playerName, other.standing, other.shock, limb.rb.velocity.x, limb.rb.velocity.y));
                if (frame < 100) return false;
                Input.Release(KeyCode.Mouse0);
                Console.WriteLine("drag: let go");
                return true;
            });
        }

        /// <summary>Clicks the settings window's tab of that name (its label or its button's name) and prints each row it shows.</summary>
        public static void OpenSettingsTab(string name)
        {
            SettingsMenu menu = SettingsMenu.instance;
            UnityEngine.UI.Button tab = menu?.buttons.Find(b => b != null && (b.name == name || b.GetComponentInChildren<TMPro.TMP_Text>(true)?.text == name));
            if (tab == null) { Console.WriteLine("settings: no tab " + name); return; }
            tab.onClick.Invoke();
            foreach (Transform row in menu.content)
            {
                var shown = new System.Collections.Generic.List<string>();
                foreach (TMPro.TMP_Text t in row.GetComponentsInChildren<TMPro.TMP_Text>()) if (t.text.Trim() != "") shown.Add(t.text.Trim());
                foreach (UnityEngine.UI.Toggle t in row.GetComponentsInChildren<UnityEngine.UI.Toggle>()) shown.Add(t.isOn ? "on" : "off");
                foreach (TMPro.TMP_Dropdown d in row.GetComponentsInChildren<TMPro.TMP_Dropdown>()) if (d.options.Count > 0) shown.Add(d.options[d.value].text);
                if (shown.Count > 0) Console.WriteLine("settings: " + string.Join(" | ", shown));
            }
        }

        /// <summary>
        /// The player clicks the on/off box of the open settings tab's row with that label, the row's button, or the button of that label
        /// inside a row ("settings: no row LABEL" when no row shows it).
        /// </summary>
        public static void ToggleSetting(string label)
        {
            bool found = false;
            foreach (Transform row in SettingsMenu.instance.content)
            {
                UnityEngine.UI.Toggle toggle = row.GetComponentInChildren<UnityEngine.UI.Toggle>();
                TMPro.TMP_Text text = System.Linq.Enumerable.FirstOrDefault(row.GetComponentsInChildren<TMPro.TMP_Text>(), t => t.text.Trim() == label);
                if (text == null) continue;
                found = true;
                UnityEngine.UI.Button button = null;
                for (Transform t = text.transform; button == null && t != null && t != row.parent; t = t.parent) button = t.GetComponent<UnityEngine.UI.Button>();
                if (button == null && toggle == null) continue;
                if (toggle == null || button != null && button.transform != row) { button.onClick.Invoke(); Console.WriteLine($"settings: {label} pressed: {text.text.Trim()}"); continue; }
                toggle.isOn = !toggle.isOn;
                Console.WriteLine($"settings: {label} switched {(toggle.isOn ? "on" : "off")}");
            }
            if (!found) Console.WriteLine("settings: no row " + label);
        }

        /// <summary>The player opens the drop-down list of the open settings tab's row with that label and picks the choice of that text.</summary>
        public static void ChooseSetting(string label, string choice)
        {
            foreach (Transform row in SettingsMenu.instance.content)
            {
                TMPro.TMP_Dropdown list = row.GetComponentInChildren<TMPro.TMP_Dropdown>();
                if (list == null || !System.Linq.Enumerable.Any(row.GetComponentsInChildren<TMPro.TMP_Text>(), t => t.text.Trim() == label)) continue;
                int index = list.options.FindIndex(o => o.text == choice);
                if (index < 0) { Console.WriteLine($"settings: {label} has no choice {choice}"); return; }
                list.value = index;
                Console.WriteLine($"settings: {label} chose {choice}");
                return;
            }
            Console.WriteLine("settings: no row " + label);
        }

        /// <summary>
        /// The player imports a skin folder from the skin menu: presses Skins and Import a skin folder and chooses the folder in the
        /// operating system's picker (played here, as on Windows: the picker answers the folder). Prints the menu's status line.
        /// </summary>
        public static void ImportSkin(string folder)
        {
            pickedFolder = Path.GetFullPath(folder);
            Application.platform = RuntimePlatform.WindowsPlayer;
            if (!pickerPlayed) new HarmonyLib.Harmony("host.picker").Patch(HarmonyLib.AccessTools.Method(typeof(Together.Plugin).Assembly.GetType("NativeDialogs"), "PickFolder"),
                new HarmonyLib.HarmonyMethod(typeof(Game), nameof(PickFolder)));
            pickerPlayed = true;
            Click("Skins");
            Click("Import a skin folder");
            Transform popup = GameObject.Find("SkinMenuPopup").transform;
            Console.WriteLine("skins: " + popup.GetChild(popup.childCount - 1).GetComponent<TMPro.TMP_Text>().text);
        }
        static string pickedFolder;
        static bool pickerPlayed;

        /// <summary>The operating system's folder picker: the player chooses the folder and presses OK.</summary>
        static bool PickFolder(ref string path, ref bool __result)
        {
            path = pickedFolder;
            __result = true;
            return false;
        }

        /// <summary>The player clicks to use the item in the hand.</summary>
        public static void UseItem()
        {
            Body body = PlayerCamera.main.body;
            Console.WriteLine($"items: used {body.GetItem(body.handSlot)?.id}");
            body.UseItemInHand();
        }

        /// <summary>Prints where this side has the run's start shuttle: one "shuttle: door at X Y" line.</summary>
        public static void ReportShuttle()
        {
            ShuttleStartOpen shuttle = UnityEngine.Object.FindObjectOfType<ShuttleStartOpen>();
            Console.WriteLine(shuttle == null ? "shuttle: none" : string.Format(CultureInfo.InvariantCulture, "shuttle: door at {0:0.0} {1:0.0}", shuttle.transform.position.x, shuttle.transform.position.y));
        }

        /// <summary>From now on prints the world's ambient light intensity whenever it changes: "light: ambient I".</summary>
        public static void ReportLight()
        {
            string last = null;
            EachFrame(() =>
            {
                WorldGeneration world = WorldGeneration.world;
                if (world == null || world.ambientLight == null) return false;
                string line = "light: ambient " + world.ambientLight.intensity.ToString("0.##", CultureInfo.InvariantCulture);
                if (line != last) Console.WriteLine(last = line);
                return false;
            });
        }
    }
}
