/*
 * Packs a multiplayer save folder into a size-capped zip byte array, and unpacks such an array
 * into a staging folder that then replaces the save folder. The previous folder is kept under a
 * per-transfer backup directory. Build makes a next-layer checkpoint: it resets flags in
 * mp_rules.json, sets each player's biome to the new depth, and copies the recipient's save as the
 * root save.sv. BuildSaved packs the folder unchanged plus any world files, and marks
 * mp_rules.json with FreshHostKey when the recipient has no personal save. Stage extracts only
 * allow-listed paths, ValidateCheckpoint or ValidateSaved check the staged folder, and Install
 * swaps it in.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Steamworks;
using UnityEngine;

namespace Together {
    internal static class TransferArchive {
        /// <summary>
        /// Caps compressed sizes: one save file on disk, the sum of raw saves in Build, and every
        /// finished or received archive.
        /// </summary>
        internal const int MaxBytes = 64 * 1024 * 1024;
        /// <summary>
        /// Caps summed sizes after expansion (JSON characters, raw file bytes or declared entry
        /// lengths, depending on the caller).
        /// </summary>
        internal const int MaxExpanded = 128 * 1024 * 1024;
        /// <summary>
        /// Caps a single decompressed save before JSON parsing.
        /// </summary>
        internal const int MaxSaveJson = 16 * 1024 * 1024;

        /// <summary>
        /// Holds the recipient's Steam ID as decimal text when that recipient has no personal save.
        /// In that case the root save.sv is sent as their character.
        /// </summary>
        internal const string FreshHostKey = "TRANSFER_FRESH_HOST";
        /// <summary>
        /// Optional world files: BuildSaved copies them only if present, and Stage accepts them.
        /// </summary>
        static readonly string[] WorldFiles = { "world_tiles.bin", "world_fluid.bin", "world_objects.bin", "qol_worldgen_state.txt" };
        static bool PlayerDirectory(string name) {
            ulong id;
            // Accepts only "STEAM_" followed by a nonzero decimal ulong in canonical form.
            // NumberStyles.None rejects signs and spaces, and the round-trip compare rejects
            // leading zeros: "STEAM_007" parses to 7, but "STEAM_7" differs from the name, so it
            // fails. Because only digits are allowed, such a name can never hold separators or
            // "..".
            return name.StartsWith("STEAM_", StringComparison.Ordinal) && ulong.TryParse(name.Substring(6), NumberStyles.None, CultureInfo.InvariantCulture, out id) && id != 0 && name == "STEAM_" + id;
        }

        /// <summary>
        /// The id must be 32 hex digits with no hyphens. The result is a sibling of root, so
        /// "/saves/mp/" maps to "/saves/mp_host_transfer_backups/" followed by the id.
        /// </summary>
        internal static string RecoveryFolder(string root, string id) {
            Guid guid;
            if (!Guid.TryParseExact(id, "N", out guid)) throw new InvalidDataException("Invalid transfer ID.");
            string full = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return Path.Combine(full + "_host_transfer_backups", id);
        }

        internal static JObject ReadSave(string path) {
            // The on-disk size is checked before any decompression.
            if (new FileInfo(path).Length > MaxBytes) throw new InvalidDataException("Player save too large.");
            using (var file = File.OpenRead(path))
            using (var gzip = new GZipStream(file, CompressionMode.Decompress))
            using (var ms = new MemoryStream()) {
                var buf = new byte[8192];
                int n;
                while ((n = gzip.Read(buf, 0, buf.Length)) > 0) {
                    // Checked before each write, so the buffer never exceeds MaxSaveJson.
                    if (ms.Length + n > MaxSaveJson) throw new InvalidDataException("Expanded player save too large.");
                    ms.Write(buf, 0, n);
                }
                // JObject.Parse throws unless the text is a JSON object, so any caller also
                // validates the save's shape.
                return JObject.Parse(Encoding.ASCII.GetString(ms.ToArray()));
            }
        }

        /// <summary>
        /// Requires exactly what Build writes: LEVEL false as a boolean, RULES an object, MODIFIER
        /// -1 and PLRPOS an empty object. Each listed player's biome must equal depth, and the root
        /// save must be byte-identical to the owner's.
        /// </summary>
        internal static void ValidateCheckpoint(string root, ulong owner, int depth, IEnumerable<ulong> players) {
            var rules = JObject.Parse(File.ReadAllText(Path.Combine(root, "mp_rules.json")));
            if (rules["LEVEL"] == null || rules["LEVEL"].Type != JTokenType.Boolean || rules.Value<bool>("LEVEL") || rules["RULES"] == null || rules["RULES"].Type != JTokenType.Object || rules.Value<int?>("MODIFIER") != -1 || !(rules["PLRPOS"] is JObject pos) || pos.Count != 0) throw new InvalidDataException("Not a next-layer checkpoint.");
            foreach (var id in players)
                if (ReadSave(Path.Combine(root, "STEAM_" + id, "save.sv")).Value<int?>("biome") != depth) throw new InvalidDataException("Player checkpoint layer mismatch.");
            var rootSave = File.ReadAllBytes(Path.Combine(root, "save.sv"));
            var ownerSave = File.ReadAllBytes(Path.Combine(root, "STEAM_" + owner, "save.sv"));
            if (!rootSave.SequenceEqual(ownerSave)) throw new InvalidDataException("Root save is not the new host's character.");
        }

        internal static string Hash(byte[] bytes) {
            // Returns the SHA-256 as 64 uppercase hex characters.
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "");
        }

        /// <summary>
        /// File.Copy is called without overwrite, so an existing target file throws.
        /// </summary>
        internal static void CopyTree(string source, string destination) {
            Directory.CreateDirectory(destination);
            foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories)) {
                // Strips the source prefix plus one separator: source "/a/b/" and file "/a/b/c/x"
                // give "c/x".
                var rel = file.Substring(source.TrimEnd(Path.DirectorySeparatorChar).Length + 1);
                var target = Path.Combine(destination, rel);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target, false);
            }
        }

        internal static byte[] Build(string root, ulong target, int depth, IEnumerable<ulong> players) {
            var list = players.Select(p => "STEAM_" + p).ToArray();
            // Depth must be 1 to 10, and the recipient must be among the current players.
            if (depth < 1 || depth > 10 || target == 0 || !list.Contains("STEAM_" + target)) throw new InvalidDataException("Invalid next layer or recipient.");
            foreach (var p in list) if (!File.Exists(Path.Combine(root, p, "save.sv"))) throw new InvalidDataException("Missing current player checkpoint: " + p);
            // Adds saved players found on disk who are not in the current list, so their
            // characters travel too. Distinct drops the duplicates.
            list = list.Concat(Directory.GetDirectories(root).Select(Path.GetFileName).Where(n => PlayerDirectory(n) && File.Exists(Path.Combine(root, n, "save.sv")))).Distinct().ToArray();
            // With save.sv, mp_rules.json and four world files, 250 players totals 256 entries,
            // which stays under Stage's 260 entry cap.
            if (list.Length > 250) throw new InvalidDataException("Too many saved players.");
            var rules = JObject.Parse(File.ReadAllText(Path.Combine(root, "mp_rules.json")));
            // These resets produce exactly the header that ValidateCheckpoint demands after
            // staging.
            rules.Remove(FreshHostKey);
            rules["LEVEL"] = false;
            rules["MODIFIER"] = -1;
            rules["PLRPOS"] = new JObject();
            using (var ms = new MemoryStream()) {
                // leaveOpen keeps ms usable once the archive is disposed. Disposal writes the
                // central directory, so ms is only read after this block.
                using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true)) {
                    Write(zip, "mp_rules.json", Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(rules)));
                    long rawTotal = 0, expandedTotal = 0;
                    foreach (var player in list) {
                        var path = Path.Combine(root, player, "save.sv");
                        // Sums compressed on-disk sizes, while expandedTotal below sums serialized
                        // JSON characters.
                        if ((rawTotal += new FileInfo(path).Length) > MaxBytes) throw new InvalidDataException("Checkpoint too large.");
                        var save = ReadSave(path);
                        if (save["biome"] == null) throw new InvalidDataException("Checkpoint has no layer.");
                        save["biome"] = depth;
                        var expanded = JsonConvert.SerializeObject(save);
                        if ((expandedTotal += expanded.Length) > MaxExpanded) throw new InvalidDataException("Expanded checkpoint too large.");
                        var bytes = SaveSystem.Zip(expanded);
                        Write(zip, player + "/save.sv", bytes);
                        // The recipient's rewritten save is also stored as the root save.sv, which
                        // satisfies ValidateCheckpoint's byte comparison.
                        if (player == "STEAM_" + target) Write(zip, "save.sv", bytes);
                    }
                }
                if (ms.Length > MaxBytes) throw new InvalidDataException("Checkpoint too large.");
                return ms.ToArray();
            }
        }

        internal static byte[] BuildSaved(string root, ulong target) {
            if (target == 0) throw new InvalidDataException("Invalid save recipient.");
            var rules = JObject.Parse(File.ReadAllText(Path.Combine(root, "mp_rules.json")));
            if (rules["RULES"] == null || rules["RULES"].Type != JTokenType.Object || rules["LEVEL"] == null || rules["LEVEL"].Type != JTokenType.Boolean) throw new InvalidDataException("The host has no readable multiplayer expedition.");
            var personal = Path.Combine(root, "STEAM_" + target, "save.sv");
            bool hasPersonal = File.Exists(personal);
            // Uses the recipient's own save if one exists, otherwise the root save.
            var hostSave = File.ReadAllBytes(hasPersonal ? personal : Path.Combine(root, "save.sv"));
            // Parsed only to apply the size and format checks. The bytes are sent unmodified.
            ReadSave(hasPersonal ? personal : Path.Combine(root, "save.sv"));
            rules.Remove(FreshHostKey);
            // Any stale marker was removed above, so it is present only when the root save stands
            // in for the recipient.
            if (!hasPersonal) rules[FreshHostKey] = target.ToString(CultureInfo.InvariantCulture);
            var players = Directory.GetDirectories(root).Where(p => PlayerDirectory(Path.GetFileName(p)) && File.Exists(Path.Combine(p, "save.sv"))).ToArray();
            if (players.Length > 250) throw new InvalidDataException("Too many saved players.");
            using (var ms = new MemoryStream()) {
                using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true)) {
                    Write(zip, "mp_rules.json", Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(rules)));
                    Write(zip, "save.sv", hostSave);
                    // Counts raw file bytes, not expanded JSON, against MaxExpanded. A personal
                    // save is counted twice, once as the root save and once in its player folder.
                    long total = hostSave.Length;
                    foreach (var p in players) {
                        var ps = Path.Combine(p, "save.sv"); ReadSave(ps); var bytes = File.ReadAllBytes(ps);
                        if ((total += bytes.Length) > MaxExpanded) throw new InvalidDataException("Saved expedition too large.");
                        Write(zip, Path.GetFileName(p) + "/save.sv", bytes);
                    }
                    foreach (var name in WorldFiles) {
                        var path = Path.Combine(root, name);
                        if (File.Exists(path)) {
                            if ((total += new FileInfo(path).Length) > MaxExpanded) throw new InvalidDataException("Saved expedition too large.");
                            Write(zip, name, File.ReadAllBytes(path));
                        }
                    }
                }
                if (ms.Length > MaxBytes) throw new InvalidDataException("Saved expedition too large.");
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Checks a staged BuildSaved archive for this recipient.
        /// </summary>
        internal static void ValidateSaved(string root, ulong recipient) {
            var rules = JObject.Parse(File.ReadAllText(Path.Combine(root, "mp_rules.json")));
            if (rules["RULES"] == null || rules["RULES"].Type != JTokenType.Object || rules["LEVEL"] == null || rules["LEVEL"].Type != JTokenType.Boolean) throw new InvalidDataException("Invalid multiplayer save header.");
            var hostSave = ReadSave(Path.Combine(root, "save.sv"));
            if (hostSave["biome"] == null || hostSave["biome"].Type != JTokenType.Integer) throw new InvalidDataException("Saved expedition has no layer.");
            var personal = Path.Combine(root, "STEAM_" + recipient, "save.sv");
            if (File.Exists(personal)) {
                // With a personal save, the marker must be absent and the root save must match it
                // byte for byte. Without one, the marker must name the recipient.
                if (rules[FreshHostKey] != null || !File.ReadAllBytes(personal).SequenceEqual(File.ReadAllBytes(Path.Combine(root, "save.sv")))) throw new InvalidDataException("Saved expedition has the wrong host character.");
            } else if (rules.Value<string>(FreshHostKey) != recipient.ToString(CultureInfo.InvariantCulture))
                throw new InvalidDataException("Missing recipient character policy.");
            long total = 0;
            // A player directory lacking save.sv makes ReadSave throw.
            foreach (var p in Directory.GetDirectories(root).Where(p => PlayerDirectory(Path.GetFileName(p)))) {
                var save = ReadSave(Path.Combine(p, "save.sv"));
                if ((total += JsonConvert.SerializeObject(save).Length) > MaxExpanded) throw new InvalidDataException("Expanded saves too large.");
            }
        }

        /// <summary>
        /// Returns the runSettings array as gzip-compressed JSON in Base64, or null when that key
        /// is missing or not an array.
        /// </summary>
        internal static string SavedRunSettings(string root) {
            var save = ReadSave(Path.Combine(root, "save.sv"));
            var settings = save["runSettings"] as JArray;
            if (settings == null) return null;
            var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(settings));
            using (var ms = new MemoryStream()) {
                // The gzip stream is disposed before ToArray so that its final block is flushed
                // into ms.
                using (var gzip = new GZipStream(ms, System.IO.Compression.CompressionLevel.Optimal, true)) gzip.Write(bytes, 0, bytes.Length);
                return Convert.ToBase64String(ms.ToArray());
            }
        }

        internal static bool NeedsFreshHost(string root, ulong recipient) {
            // True only when the recipient has no personal save and the marker names them.
            return !File.Exists(Path.Combine(root, "STEAM_" + recipient, "save.sv")) && JObject.Parse(File.ReadAllText(Path.Combine(root, "mp_rules.json"))).Value<string>(FreshHostKey) == recipient.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Rebuilds the local folder in place as a checkpoint for the given host, keeping the old
        /// folder as previous-save under the id's recovery folder.
        /// </summary>
        internal static void NormalizeSource(string root, ulong host, int depth, IEnumerable<ulong> players, string id) {
            var stage = Stage(Build(root, host, depth, players), root, id);
            ValidateCheckpoint(stage, host, depth, players);
            Install(stage, root, id);
        }

        static void Write(ZipArchive zip, string name, byte[] bytes) { using (var s = zip.CreateEntry(name).Open()) s.Write(bytes, 0, bytes.Length); }

        internal static string Stage(byte[] bytes, string root, string id) {
            var stage = Path.Combine(RecoveryFolder(root, id), "staged-save");
            if (bytes.Length > MaxBytes) throw new InvalidDataException("Checkpoint too large.");
            // A reused id fails here instead of mixing two extractions.
            if (Directory.Exists(stage)) throw new IOException("Transfer staging already exists.");
            Directory.CreateDirectory(stage);
            long expanded = 0;
            // Case-insensitive, so two entries that differ only in case are rejected as
            // duplicates.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var zip = new ZipArchive(new MemoryStream(bytes), ZipArchiveMode.Read)) {
                if (zip.Entries.Count > 260) throw new InvalidDataException("Too many checkpoint files.");
                foreach (var entry in zip.Entries) {
                    var name = entry.FullName;
                    // Length minus 8 strips "/save.sv" to get the player folder name. Anything
                    // outside the allow-list, or any repeat, throws.
                    if (!(name.EndsWith("/save.sv", StringComparison.Ordinal) && PlayerDirectory(name.Substring(0, name.Length - 8)) || name == "save.sv" || name == "mp_rules.json" || WorldFiles.Contains(name)) || !seen.Add(name)) throw new InvalidDataException("Unexpected/duplicate checkpoint path.");
                    // Declared lengths are summed before any extraction of the entry.
                    if (entry.Length < 0 || (expanded += entry.Length) > MaxExpanded) throw new InvalidDataException("Expanded checkpoint too large.");
                    var dest = Path.Combine(stage, name.Replace('/', Path.DirectorySeparatorChar));
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    using (var inp = entry.Open())
                    using (var outp = File.Create(dest)) {
                        var buf = new byte[8192]; long written = 0; int n;
                        // Counts the actual bytes and stops as soon as they exceed the declared
                        // length.
                        while ((n = inp.Read(buf, 0, buf.Length)) > 0) { if ((written += n) > entry.Length) throw new InvalidDataException("Invalid checkpoint length."); outp.Write(buf, 0, n); }
                        if (written != entry.Length) throw new InvalidDataException("Truncated checkpoint file.");
                    }
                }
            }
            // Both of these are needed by every later step.
            if (!seen.Contains("save.sv") || !seen.Contains("mp_rules.json")) throw new InvalidDataException("Incomplete checkpoint.");
            return stage;
        }

        internal static void Install(string stage, string root, string id) {
            var backups = RecoveryFolder(root, id);
            // The stage must be exactly the path that Stage returns for the same root and id.
            if (stage != Path.Combine(backups, "staged-save")) throw new InvalidDataException("Invalid staging path.");
            Directory.CreateDirectory(backups);
            var previous = Path.Combine(backups, "previous-save");
            if (Directory.Exists(root)) Directory.Move(root, previous);
            try { Directory.Move(stage, root); }
            catch { if (!Directory.Exists(root) && Directory.Exists(previous)) Directory.Move(previous, root); throw; }
        }
    }
}
