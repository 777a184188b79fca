using System;
using System.Globalization;
using UnityEngine;

namespace Host
{
    /// <summary>
    /// The start: boots the game with the plugins, enters a world and runs frames.
    /// Arguments: --data DIR (the game's folder), --frames N (stop after N frames; default 100),
    /// --name NAME (the player's name), --host PORT (host a game on the port, as the mod's menu does),
    /// --join PORT with --address ADDR (join a game there; when the window stays open, its status line: "menu: TEXT"), --skin-lock on (the host locks the players' skins
    /// from the skin menu). In a game, frames keep real time (one frame step each).
    /// What the player does at a frame of the world: --fast-forward N (presses the game's fast-forward), --cheat N
    /// (types a cheat into the console), --hide-teammates N (presses the teammate list's key), --screen N (prints the
    /// texts shown on the screen, one "screen@N: text" line each), --walk N (holds the key that walks right), --stop N (lets it go),
    /// --report-players N (prints each player and where its body is, one "players: name x y" line each); --charselect N instead stays on the main menu and
    /// at frame N goes to the run's character select and presses Start (the run starts when the game loads it:
    /// "host: run started"; before, --run-setting NAME VALUE slides that custom run setting there to the value, e.g. minigamehandshake 10, or switches it on|off, e.g. endless on); --tutorial N instead presses the main menu's Tutorial button, then Start in the character select, and from then on
    /// prints "tutorial: started" once the tutorial has loaded; --continue N (on the main menu) presses Continue; --menu on stays on the main menu;
    /// --report-shuttle N (prints where this side has the run's start shuttle: "shuttle: door at X Y"); --report-light N (from then on prints
    /// the world's ambient light whenever it changes: "light: ambient I", e.g. 0.12 by default, 0.4 with --run-setting ambientlight 2);
    /// Items: --drop-item N / --drop-bag N / --drop-far N (drops a rock where the player stands, a backpack 4 units right,
    /// a rock 40 units right), --pick-up N (picks up the nearest loose rock), --to-bag N (drags the held rock onto the
    /// nearest backpack on the ground), --wear N (drags that backpack onto the player), --throw N (throws the held rock),
    /// --favourite N (marks the held rock favourite in the item customizer), --favourite-key N (opens the inventory, puts the mouse over the
    /// held rock's slot and presses the favourite key: "items: pressed KEY over the rock's slot"), --use-item N (clicks to use the item in the hand: a use wears a
    /// rock by a tenth), --report-items N (one "items@frame: id place" line per item, "worn C" after a worn one);
    /// --open-inventory N (opens the inventory), --chat N (presses the chat key: the chat box opens), --say N TEXT (presses the chat key, types
    /// TEXT and presses Enter: "[chat] NAME: TEXT" on each side the host passes it to), --report-icons N (prints the status
    /// icons shown over each other player, one "icons: name kind..." line each);
    /// Layers: --exit-layer N (the player gets down to the layer's exit), --report-layer N (from then on prints
    /// "layer: depth D, panel shown|hidden, at the exit: NAMES" on each change and "alert: TEXT" for each alert),
    /// --layer-continue N (waits at the layer-finish panel and presses Continue once it shows), --die N (the player's body dies:
    /// "layer: died");
    /// Endings: --end-lab N (the world is the end lab of the last layer; from then on prints "ending: scientist shot, escape|chip
    /// detonates", "ending: card N" for each ending card, 1 biopod, 2 escape, and "ending: back to the menu"), --ending N (the
    /// game takes the player's chip out and they shoot the scientist), --escape N (the surgery takes the player's cargo out and they climb
    /// into the lab's pit), --close-note N (the player reads the next story note shown to its end);
    /// --hurt N (the player falls hard on a leg: a broken, bleeding limb), --train N (the player's
    /// strength gains a level), --piggyback N (the player opens the interaction menu on the nearest teammate and presses Piggyback),
    /// --amputate N (the player saws off the nearest teammate's lower arm), --peg-arm N (the player's lower arm is a peg limb with
    /// torn muscle; they patch a hole in it with a repair kit from their pocket and drop the kit), --repair-prosthesis N (the player
    /// picks up the nearest loose repair kit and patches a hole of the prosthesis on the nearest teammate's lower arm: "prosthesis:
    /// patched NAME"), --report-health N (prints each player's body as this
    /// side has it, one "health: name blood B bleed X pain P broken K off L sleep S STR N [rides NAME] [ragdoll]" line each, then
    /// "skills: name strength XP resilience XP intelligence XP");
    /// --blood-loss N (the player's blood is down to 20), --aed N (the player puts an AED on the nearest teammate's chest for a second: "health: AED on NAME");
    /// --brace N (the player holds the carry key: braced to catch a teammate who falls onto them), --fall N (the player's body is lifted 8
    /// units above the nearest teammate and falls onto him at 30 units a second: "fall: onto NAME", then "fall: landed");
    /// --head-pat N (the player opens the interaction menu on the nearest teammate, presses Head pat and rubs the head until it is
    /// done: "pat: done after N frames"), --trauma N (the player's trauma is 10), --report-mood N ("mood: name happiness H trauma T" lines);
    /// MP3 player: --song NAME (a song of that name is in the player's music folder), --drop-mp3 N (drops an MP3 player where the
    /// player stands), --play-song N (uses the nearest loose MP3 player, chooses the last song and presses Play: "mp3: chose SONG", or "mp3: no song to choose" when the list is empty; once
    /// a song the host streamed here ends, "mp3: heard N samples");
    /// Voice chat: --mic FILE (the machine's microphone hears that WAV file), --talk N (holds the push-to-talk key for a second); once
    /// another player's voice heard here stops, "voice: NAME N samples" (the mic test's own, "mic test: heard N samples, trace H"; N: the
    /// samples its audio source played, H: how high the visualizer's texture was drawn);
    /// --loot N (the first recipe's ingredients turn up at the player's feet), --craft N (the player presses Craft on the
    /// first recipe: "craft: result"), --place-block N (places a block in the air; --report-world N prints it and the broken one, and "world: drawn D of N chunks").
    /// Crystals and enemies (the world generator places them at frame N): --crystal N (a crystal with rolled effects), --healing-crystal N (one
    /// whose roll is healing), --unstable-crystal N (one whose roll is unstable), --turret N (a ceiling turret above the player), --drone N (a laser drone in the wall beside the player), --piston N (a piston in the floor beside the player), --guard N (the lab's escape is on and a
    /// guard spawner beside the player sends a guard), --crystal-enemy N (a crystal enemy up and to the right of the player), --spider N (the host: a spider 8 units right of the nearest
    /// teammate, which a second later leaps onto him: "spider: at NAME", "spider: landed"), --kill-spider N (the player swings at the nearest spider until its health is 0: "spider: killed"); --report-crystals N ("crystals: x y colour light
    /// effects" lines, * used or armed), --touch-crystal N (the body bumps into the crystals beside it), --report-muscle N ("muscle: name total" lines),
    /// --report-enemies N ("enemies: turret x y aim A" and "enemies: drone x y open O" lines; from then on "enemies: piston x y up U"
    /// whenever a piston pushes up or retracts, "enemies: guard x y" and "enemies: crystal enemy x y stuck S" whenever a guard or
    /// crystal enemy comes to rest, "enemies: spider x y" whenever a spider moved).
    /// Traders and traps (frame N of the world; "trader: ..." and "trap: ..." lines): --trader N (the host
    /// places a trader 8 units right of its body), --trade N (uses the nearest trader: its menu opens), --hug N,
    /// --threaten N, --rest N, --buy N (the cheapest offer), --sell N (a loose item in reach), --drop N (drops a rope at
    /// its feet), --trader-swing N (the trader's blow), --report-trader N (its reputation, hostility, hug, value given and
    /// stock), --trap N (the host places a bear trap 8 units right of its body and a coil past it), --step-trap N (the player's
    /// foot steps into the trap), --touch-coil N (the hand brushes the coil), --report-trap N (whether the trap is shut and the
    /// coil cools down); --mine N (the host places a landmine 8 units right of its body), --step-mine N (the player walks
    /// onto the nearest landmine and steps on it), --report-mine N ("mine: pressed P sprite S exploded E blasts N": the
    /// nearest landmine's state and the blasts this game made); --hazards N (the host places a fan trap and a radioactive
    /// barrel 40 units right of its body), --break-fan N (smashes the fan's blades),
    /// --report-hazards N ("fan: desired D mult M blade1 B blade2 B" and "radiation: name dosed|none" lines).
    /// --blue-heart N (the host's world is the ascent layer, depth 10, with the blue heart 3 units right of its body; on either side, from
    /// then on "heart: cargo NAMES" whenever who carries the cargo changes and "heart: gone" once the heart is gone).
    /// Host transfer over Steam: --transfer-to NAME (the host hands hosting to that player: in the lobby, its Transfer host... then Transfer
    /// to NAME; with --world on, at the layer-finish panel, the next layer's checkpoint goes with it), --transfer-with-save NAME (in the lobby,
    /// the saved expedition goes too), --transfer-answer accept|decline (the player's answer to the offer).
    /// --swing N (the player aims at the test block of --report-world and swings at it each frame until it breaks here).
    /// --haggle N and --recruit N (in the trade menu, as --hug).
    /// --command TEXT (what --cheat types: god unless given), --drag N (the mouse presses on the nearest other player's body, drags up for
    /// 50 frames, prints "drag: NAME standing S shock K pulled X Y" and lets go 50 frames later).
    /// --rule NAME switches an on/off rule of the Game Rules panel on, --rule-off NAME off, --report-rules on prints what the panel shows, one "rules: TEXT" line each (in the main menu, before the game starts); --quit-on TEXT closes the game once its console
    /// shows TEXT; --resume-on TEXT presses Resume Expedition a second after the console shows TEXT; --players N counts the
    /// frames of the actions from when N players are in the game (at most 3000 frames of waiting).
    /// --settings-tab NAME (before the frames run) clicks the settings window's tab of that name and prints what it shows,
    /// one "settings: texts | values" line per row; --settings-toggle LABEL then clicks the on/off box of that row, or its button, or a button of that label
    /// inside a row (the choice is saved for the next start; "settings: no row LABEL" when no row shows it); --settings-choose LABEL CHOICE
    /// then picks CHOICE in that row's drop-down list ("settings: LABEL chose CHOICE", saved as well). --import-skin DIR (before the frames run, as on Windows) presses Skins and
    /// Import a skin folder, chooses DIR in the operating system's folder picker and prints the menu's status line ("skins: TEXT").
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            string data = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "together-host");
            int frames = 100;
            string name = "Player", address = null;
            int hostPort = 0, joinPort = 0, browseFrames = 0;
            string steam = null, steamHost = null, steamJoin = null, transferTo = null, transferAnswer = null;
            bool transferSave = false;
            string quitOn = null, resumeOn = null;
            int players = 0;
            var songs = new System.Collections.Generic.List<string>();
            var rules = new System.Collections.Generic.List<(string name, bool on)>();
            bool skinLock = false, world = false;
            var actions = new System.Collections.Generic.List<(int frame, Action act)>();
            bool menu = false;
            string settingsTab = null, importSkin = null, settingsToggle = null;
            (string label, string choice)? settingsChoose = null;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--data": data = args[i + 1]; break;
                    case "--frames": frames = int.Parse(args[i + 1], CultureInfo.InvariantCulture); break;
                    case "--name": name = args[i + 1]; break;
                    case "--host": hostPort = int.Parse(args[i + 1], CultureInfo.InvariantCulture); break;
                    case "--join": joinPort = int.Parse(args[i + 1], CultureInfo.InvariantCulture); break;
                    case "--address": address = args[i + 1]; break;
                    case "--steam": steam = args[i + 1]; break;
                    case "--steam-host": steamHost = args[i + 1]; break;
                    case "--steam-join": steamJoin = args[i + 1]; break;
                    case "--transfer-to": transferTo = args[i + 1]; break;
                    case "--transfer-with-save": transferTo = args[i + 1]; transferSave = true; break;
                    case "--transfer-answer": transferAnswer = args[i + 1]; break;
                    case "--steam-browse": browseFrames = int.Parse(args[i + 1], CultureInfo.InvariantCulture); break;
                    case "--skin-lock": skinLock = args[i + 1] == "on"; break;
                    case "--fast-forward": actions.Add((int.Parse(args[i + 1], CultureInfo.InvariantCulture), Game.FastForward)); break;
                    case "--cheat": actions.Add((int.Parse(args[i + 1], CultureInfo.InvariantCulture), Game.Cheat)); break;
                    case "--menu": menu = args[i + 1] == "on"; break;
                    case "--continue": menu = true; actions.Add((int.Parse(args[i + 1], CultureInfo.InvariantCulture), () => PreRunScript.instance.ContinueRun())); break;
                    case "--tutorial": menu = true; actions.Add((int.Parse(args[i + 1], CultureInfo.InvariantCulture), Game.Tutorial)); break;
                    case "--run-setting": Game.RunSettings.Add((args[i + 1], args[i++ + 2])); break;
                    case "--charselect": menu = true; actions.Add((int.Parse(args[i + 1], CultureInfo.InvariantCulture), Game.CharacterSelectStart)); break;
                    case "--hide-teammates": actions.Add((int.Parse(args[i + 1], CultureInfo.InvariantCulture), Game.HideTeammates)); break;
                    case "--screen": actions.Add((int.Parse(args[i + 1], CultureInfo.InvariantCulture), Game.PrintScreen)); break;
                    case "--world": world = args[i + 1] == "on"; break;
                    case "--break-block": actions.Add((int.Parse(args[i + 1], CultureInfo.InvariantCulture), Game.BreakBlock)); break;
                    case "--walk": actions.Add((int.Parse(args[i + 1], CultureInfo.InvariantCulture), Game.Walk)); break;
                    case "--stop": actions.Add((int.Parse(args[i + 1], CultureInfo.InvariantCulture), Game.Stop)); break;
                    case "--report-players": actions.Add((int.Parse(args[i + 1], CultureInfo.InvariantCulture), Game.ReportPlayers)); break;
                    case "--report-world": actions.Add((int.Parse(args[i + 1], CultureInfo.InvariantCulture), Game.ReportWorld)); break;
                    case "--loot": actions.Add((int.Parse(args[i + 1], CultureInfo.InvariantCulture), Game.Loot)); break;
                    case "--craft": actions.Add((int.Parse(args[i + 1], CultureInfo.InvariantCulture), Game.Craft)); break;
                    case "--place-block": actions.Add((int.Parse(args[i + 1], CultureInfo.InvariantCulture), Game.PlaceBlock)); break;
                    case "--drop-item": actions.Add((int.Parse(args[i + 1], CultureInfo.InvariantCulture), () => Game.DropItem("rock", 0f))); break;
                    case "--drop-far": actions.Add((int.Parse(args[i + 1], CultureInfo.InvariantCulture), () => Game.DropItem("rock", 40f))); break;
                    case "--drop-bag": actions.Add((int.Parse(args[i + 1], CultureInfo.InvariantCulture), () => Game.DropItem("backpack", 4f))); break;
                    case "--pick-up": actions.Add((int.Parse(args[i + 1], CultureInfo.InvariantCulture), () => Game.PickUp("rock"))); break;
                    case "--to-bag": actions.Add((int.Parse(args[i + 1], CultureInfo.InvariantCulture), Game.ToBag)); break;
                    case "--wear": actions.Add((int.Parse(args[i + 1], CultureInfo.InvariantCulture), Game.Wear)); break;
                    case "--throw": actions.Add((int.Parse(args[i + 1], CultureInfo.InvariantCulture), Game.Throw)); break;
                    case "--favourite": actions.Add((int.Parse(args[i + 1], CultureInfo.InvariantCulture), Game.Favourite)); break;
                    case "--favourite-key": actions.Add((int.Parse(args[i + 1], CultureInfo.InvariantCulture), Game.FavouriteKey)); break;
                    case "--use-item": actions.Add((int.Parse(args[i + 1], CultureInfo.InvariantCulture), Game.UseItem)); break;
                    case "--report-items": actions.Add((int.Parse(args[i + 1], CultureInfo.InvariantCulture), Game.ReportItems)); break;
                    case "--exit-layer": actions.Add((int.Parse(args[i + 1], CultureInfo.InvariantCulture), Game.ExitLayer)); break;
                    case "--report-layer": actions.Add((int.Parse(args[i + 1], CultureInfo.InvariantCulture), Game.ReportLayer)); break;
                    case "--layer-continue": actions.Add((int.Parse(args[i + 1], CultureInfo.InvariantCulture), Game.ContinueLayer)); break;
                    case "--end-lab": actions.Add((int.Parse(args[i + 1], CultureInfo.InvariantCulture), Game.EndLab)); break;
                    case "--ending": actions.Add((int.Parse(args[i + 1], CultureInfo.InvariantCulture), Game.ShootScientist)); break;
                    case "--escape": actions.Add((int.Parse(args[i + 1], CultureInfo.InvariantCulture), Game.Escape)); break;
                    case "--close-note": actions.Add((int.Parse(args[i + 1], CultureInfo.InvariantCulture), Game.CloseNote)); break;
                    case "--die": actions.Add((int.Parse(args[i + 1], CultureInfo.InvariantCulture), Game.Die)); break;
                    case "--open-inventory": actions.Add((int.Parse(args[i + 1], CultureInfo.InvariantCulture), Game.OpenInventory)); break;
                    case "--chat": actions.Add((int.Parse(args[i + 1], CultureInfo.InvariantCulture), Game.FocusChat)); break;
                    case "--say": string said = args[i + 2]; actions.Add((int.Parse(args[i++ + 1], CultureInfo.InvariantCulture), () => Game.Say(said))); break;
                    case "--report-icons": actions.Add((int.Parse(args[i + 1], CultureInfo.InvariantCulture), Game.ReportIcons)); break;
                    case "--hurt": actions.Add((int.Parse(args[i + 1], CultureInfo.InvariantCulture), Game.Hurt)); break;
                    case "--train": actions.Add((int.Parse(args[i + 1], CultureInfo.InvariantCulture), Game.Train)); break;
                    case "--piggyback": actions.Add((int.Parse(args[i + 1], CultureInfo.InvariantCulture), Game.Piggyback)); break;
                    case "--amputate": actions.Add((int.Parse(args[i + 1], CultureInfo.InvariantCulture), Game.Amputate)); break;
                    case "--peg-arm": actions.Add((int.Parse(args[i + 1], CultureInfo.InvariantCulture), Game.PegArm)); break;
                    case "--repair-prosthesis": actions.Add((int.Parse(args[i + 1], CultureInfo.InvariantCulture), Game.RepairProsthesis)); break;
                    case "--trader": actions.Add((int.Parse(args[i + 1], CultureInfo.InvariantCulture), Game.PlaceTrader)); break;
                    case "--trade": actions.Add((int.Parse(args[i + 1], CultureInfo.InvariantCulture), Game.Trade)); break;
                    case "--hug": actions.Add((int.Parse(args[i + 1], CultureInfo.InvariantCulture), () => Game.TraderMenu("hug"))); break;
                    case "--threaten": actions.Add((int.Parse(args[i + 1], CultureInfo.InvariantCulture), () => Game.TraderMenu("threaten"))); break;
                    case "--rest": actions.Add((int.Parse(args[i + 1], CultureInfo.InvariantCulture), () => Game.TraderMenu("rest"))); break;
                    case "--buy": actions.Add((int.Parse(args[i + 1], CultureInfo.InvariantCulture), () => Game.TraderMenu("buy"))); break;
                    case "--sell": actions.Add((int.Parse(args[i + 1], CultureInfo.InvariantCulture), () => Game.TraderMenu("sell"))); break;
                    case "--drop": actions.Add((int.Parse(args[i + 1], CultureInfo.InvariantCulture), Game.DropItem)); break;
                    case "--trader-swing": actions.Add((int.Parse(args[i + 1], CultureInfo.InvariantCulture), Game.TraderSwing)); break;
                    case "--report-trader": actions.Add((int.Parse(args[i + 1], CultureInfo.InvariantCulture), Game.ReportTrader)); break;
                    case "--trap": actions.Add((int.Parse(args[i + 1], CultureInfo.InvariantCulture), Game.PlaceTrap)); break;
                    case "--step-trap": actions.Add((int.Parse(args[i + 1], CultureInfo.InvariantCulture), Game.StepTrap)); break;
                    case "--touch-coil": actions.Add((int.Parse(args[i + 1], CultureInfo.InvariantCulture), Game.TouchCoil)); break;
                    case "--report-trap": actions.Add((int.Parse(args[i + 1], CultureInfo.InvariantCulture), Game.ReportTrap)); break;
                    case "--mine": actions.Add((int.Parse(args[i + 1], CultureInfo.InvariantCulture), Game.PlaceMine)); break;
                    case "--step-mine": actions.Add((int.Parse(args[i + 1], CultureInfo.InvariantCulture), Game.StepMine)); break;
                    case "--blue-heart": actions.Add((int.Parse(args[i + 1], CultureInfo.InvariantCulture), Game.BlueHeartBeside)); break;
                    case "--report-mine": actions.Add((int.Parse(args[i + 1], CultureInfo.InvariantCulture), Game.ReportMine)); break;
                    case "--hazards": actions.Add((int.Parse(args[i + 1], CultureInfo.InvariantCulture), Game.PlaceHazards)); break;
                    case "--break-fan": actions.Add((int.Parse(args[i + 1], CultureInfo.InvariantCulture), Game.BreakFan)); break;
                    case "--report-hazards": actions.Add((int.Parse(args[i + 1], CultureInfo.InvariantCulture), Game.ReportHazards)); break;
                    case "--head-pat": actions.Add((int.Parse(args[i + 1], CultureInfo.InvariantCulture), Game.HeadPat)); break;
                    case "--trauma": actions.Add((int.Parse(args[i + 1], CultureInfo.InvariantCulture), Game.Traumatise)); break;
                    case "--report-mood": actions.Add((int.Parse(args[i + 1], CultureInfo.InvariantCulture), Game.ReportMood)); break;
                    case "--song": songs.Add(args[i + 1]); break;
                    case "--drop-mp3": actions.Add((int.Parse(args[i + 1], CultureInfo.InvariantCulture), () => Game.DropItem("mp3player", 0f))); break;
                    case "--play-song": actions.Add((int.Parse(args[i + 1], CultureInfo.InvariantCulture), Game.PlaySong)); break;
                    case "--fall": actions.Add((int.Parse(args[i + 1], CultureInfo.InvariantCulture), Game.Fall)); break;
                    case "--brace": actions.Add((int.Parse(args[i + 1], CultureInfo.InvariantCulture), Game.Brace)); break;
                    case "--aed": actions.Add((int.Parse(args[i + 1], CultureInfo.InvariantCulture), Game.Aed)); break;
                    case "--blood-loss": actions.Add((int.Parse(args[i + 1], CultureInfo.InvariantCulture), Game.BloodLoss)); break;
                    case "--mic": Microphone.file = args[i + 1]; break;
                    case "--talk": actions.Add((int.Parse(args[i + 1], CultureInfo.InvariantCulture), Game.Talk)); break;
                    case "--report-health": actions.Add((int.Parse(args[i + 1], CultureInfo.InvariantCulture), Game.ReportHealth)); break;
                    case "--crystal": actions.Add((int.Parse(args[i + 1], CultureInfo.InvariantCulture), () => Game.SpawnCrystal(null))); break;
                    case "--healing-crystal": actions.Add((int.Parse(args[i + 1], CultureInfo.InvariantCulture), () => Game.SpawnCrystal(new CrystalHealing()))); break;
                    case "--unstable-crystal": actions.Add((int.Parse(args[i + 1], CultureInfo.InvariantCulture), () => Game.SpawnCrystal(new CrystalUnstable()))); break;
                    case "--report-crystals": actions.Add((int.Parse(args[i + 1], CultureInfo.InvariantCulture), Game.ReportCrystals)); break;
                    case "--touch-crystal": actions.Add((int.Parse(args[i + 1], CultureInfo.InvariantCulture), Game.TouchCrystal)); break;
                    case "--report-muscle": actions.Add((int.Parse(args[i + 1], CultureInfo.InvariantCulture), Game.ReportMuscle)); break;
                    case "--turret": actions.Add((int.Parse(args[i + 1], CultureInfo.InvariantCulture), Game.SpawnTurret)); break;
                    case "--drone": actions.Add((int.Parse(args[i + 1], CultureInfo.InvariantCulture), Game.SpawnDrone)); break;
                    case "--piston": actions.Add((int.Parse(args[i + 1], CultureInfo.InvariantCulture), Game.SpawnPiston)); break;
                    case "--guard": actions.Add((int.Parse(args[i + 1], CultureInfo.InvariantCulture), Game.SpawnGuard)); break;
                    case "--spider": actions.Add((int.Parse(args[i + 1], CultureInfo.InvariantCulture), Game.SpawnSpider)); break;
                    case "--kill-spider": actions.Add((int.Parse(args[i + 1], CultureInfo.InvariantCulture), Game.KillSpider)); break;
                    case "--crystal-enemy": actions.Add((int.Parse(args[i + 1], CultureInfo.InvariantCulture), Game.SpawnCrystalEnemy)); break;
                    case "--report-enemies": actions.Add((int.Parse(args[i + 1], CultureInfo.InvariantCulture), Game.ReportEnemies)); break;
                    case "--rule": rules.Add((args[i + 1], true)); break;
                    case "--rule-off": rules.Add((args[i + 1], false)); break;
                    case "--report-rules": rules.Add((null, true)); break;
                    case "--quit-on": quitOn = args[i + 1]; break;
                    case "--resume-on": resumeOn = args[i + 1]; break;
                    case "--swing": actions.Add((int.Parse(args[i + 1], CultureInfo.InvariantCulture), Game.Swing)); break;
                    case "--haggle": actions.Add((int.Parse(args[i + 1], CultureInfo.InvariantCulture), () => Game.TraderMenu("haggle"))); break;
                    case "--recruit": actions.Add((int.Parse(args[i + 1], CultureInfo.InvariantCulture), () => Game.TraderMenu("recruit"))); break;
                    case "--command": Game.Command = args[i + 1]; break;
                    case "--drag": actions.Add((int.Parse(args[i + 1], CultureInfo.InvariantCulture), Game.DragNearestPlayer)); break;
                    case "--report-shuttle": actions.Add((int.Parse(args[i + 1], CultureInfo.InvariantCulture), Game.ReportShuttle)); break;
                    case "--report-light": actions.Add((int.Parse(args[i + 1], CultureInfo.InvariantCulture), Game.ReportLight)); break;
                    case "--players": players = int.Parse(args[i + 1], CultureInfo.InvariantCulture); break;
                    case "--settings-tab": settingsTab = args[i + 1]; break;
                    case "--settings-toggle": settingsToggle = args[i + 1]; break;
                    case "--settings-choose": settingsChoose = (args[i + 1], args[i++ + 2]); break;
                    case "--import-skin": importSkin = args[i + 1]; break;
                    default: Console.Error.WriteLine("unknown argument " + args[i]); return 2;
                }
            }
            if (joinPort != 0 && address == null) { Console.Error.WriteLine("--join needs --address"); return 2; }
            if (steam != null) Steamworks.SteamLoopback.Configure(steam, name);
            Game.Boot(data);
            foreach (string song in songs) Game.AddSong(song);
            foreach (var rule in rules) Game.SetRule(rule.name, rule.on);
            if (browseFrames > 0)
            {
                foreach (string line in Game.SteamBrowse(browseFrames)) Console.WriteLine("browser: " + line);
                return 0;
            }
            if (steamHost != null || steamJoin != null)
            {
                if (!(steamHost != null ? Game.SteamHost(name, steamHost) : Game.SteamJoin(name, steamJoin)))
                {
                    Game.PrintMenuStatus();
                    Console.WriteLine("host: could not start the game");
                    return 1;
                }
                hostPort = -1;
            }
            bool online = hostPort != 0 || joinPort != 0;
            if (online && hostPort != -1 && !Game.Connect(name, hostPort != 0 ? "0.0.0.0:" + hostPort : address + ":" + joinPort, hostPort != 0))
            {
                Game.PrintMenuStatus();
                Console.WriteLine("host: could not start the game");
                return 1;
            }
            if ((transferTo != null || transferAnswer != null) && !world) menu = true;
            if (!menu) Game.EnterWorld();
            else new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<Camera>();
            if (world) Game.GenerateWorld();
            if (settingsTab != null) Game.OpenSettingsTab(settingsTab);
            if (settingsToggle != null) Game.ToggleSetting(settingsToggle);
            if (settingsChoose != null) Game.ChooseSetting(settingsChoose.Value.label, settingsChoose.Value.choice);
            if (importSkin != null) Game.ImportSkin(importSkin);
            if (!online) for (int i = 0; i < frames; i++) { Frames.Step(); Game.ReportAudio(); }
            else
            {
                // The world whose run has started here (the one entered at the start; one a run loads from the menu later).
                WorldGeneration started = menu ? null : WorldGeneration.world;
                bool runs = menu || started != null;
                for (int i = 0, waited = 0; i < frames; i++)
                {
                    if (players > 0 && Together.ScavPlayer.ClientIdToPlayerDict.Count < players && waited++ < 3000) i = -1;
                    else players = 0;
                    foreach (var a in actions) if (a.frame == i) a.act();
                    Frames.Step();
                    Game.ReportAudio();
                    if (runs && WorldGeneration.world != null && !ReferenceEquals(WorldGeneration.world, started)) { started = WorldGeneration.world; Game.SpawnLocalPlayer(); Console.WriteLine("host: run started"); }
                    if (skinLock && i == 1) Game.Click("Lock skins");
                    if (transferTo != null) Game.TransferHostTo(transferTo, transferSave);
                    if (transferAnswer != null) Game.AnswerHostTransfer(transferAnswer == "accept");
                    if (quitOn != null && Game.ConsoleShows(quitOn)) break;
                    if (resumeOn != null) Game.ResumeExpeditionAfter(resumeOn);
                    System.Threading.Thread.Sleep((int)(Time.frameStep * 1000));
                }
                Game.Leave();
            }
            Console.WriteLine($"host: ran {Time.frameCount} frames");
            Console.WriteLine($"host: time scale {Time.timeScale.ToString(CultureInfo.InvariantCulture)}");
            return 0;
        }
    }
}
