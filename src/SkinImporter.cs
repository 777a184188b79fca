/*
 * Validates and installs a sprite skin into a numbered slot folder, either from a folder with
 * Body, Head and WoundView subfolders of PNG files or from a skin file that SkinJsonFile
 * recognises. Check gathers errors and warnings into a SkinCheckResult without touching the slot.
 * Import runs Check again, backs up whatever the slot holds, then writes the JSON file or copies
 * the accepted PNG files, restoring the backup if a step throws. Each entry point stores its
 * species argument in the static _species field, which TargetSlot, CheckJson, CreateBackup and
 * PruneBackups read, so the calls share that state and must not overlap.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Casualties.Together;
using UnityEngine;
using Object = UnityEngine.Object;

internal static class SkinImporter
{
	/// <summary>
	/// The folder depends on whatever _species the last entry point stored, so this must not run
	/// before that field is set for the current call.
	/// </summary>
	private static string TargetSlot(string slot)
	{
		return SpriteReplacerPlugin.SlotDirectory(slot, _species);
	}

	// the check works on a source folder or a skin file; species -1 means no selection
	internal static SkinCheckResult Check(string sourceDir, string slot, int species = -1)
	{
		// Stored first because TargetSlot and CheckJson read the field, not the argument.
		_species = species;
		SkinCheckResult result = new SkinCheckResult();
		// Normalize returns null for a slot it does not accept, and the normalized form is used
		// from here on for every path and backup name.
		string folder = SlotFolders.Normalize(slot);
		if (folder == null)
		{
			result.Errors.Add("Invalid slot: " + slot);
			return result;
		}
		slot = folder;
		if (string.IsNullOrWhiteSpace(sourceDir))
		{
			result.Errors.Add("No folder was selected.");
			return result;
		}
		if (!Directory.Exists(sourceDir) && !File.Exists(sourceDir))
		{
			result.Errors.Add("Folder or file not found: " + sourceDir);
			return result;
		}
		// A path that is a file passes only with a skin-file name; a folder falls through to the
		// JSON lookup and then the subfolder checks.
		if (File.Exists(sourceDir) && !SkinJsonFile.IsSkinFileName(sourceDir))
		{
			result.Errors.Add("Not a skin file (json, zip or casutogether): " + Path.GetFileName(sourceDir));
			return result;
		}
		// When a JSON source is found, the skin is judged only by that content and the Body, Head
		// and WoundView subfolders are not examined.
		string jsonSource = SkinJsonFile.SourceOf(sourceDir);
		if (jsonSource != null)
		{
			CheckJson(jsonSource, sourceDir, slot, result);
			return result;
		}
		string sourceBody = Path.Combine(sourceDir, "Body");
		string sourceHead = Path.Combine(sourceDir, "Head");
		string sourceWound = Path.Combine(sourceDir, "WoundView");
		bool hasBody = Directory.Exists(sourceBody);
		bool hasHead = Directory.Exists(sourceHead);
		bool hasWound = Directory.Exists(sourceWound);
		if (!hasBody && !hasHead && !hasWound)
		{
			result.Errors.Add("The folder must contain a Body, Head, or WoundView subfolder.");
			return result;
		}
		string target = TargetSlot(slot);
		// Import empties each target subfolder before copying into it, so importing a slot into
		// itself would delete the very files it is about to copy.
		if (SamePath(sourceDir, target))
		{
			result.Errors.Add("The source folder is the target slot. Choose a different folder.");
			return result;
		}
		// Ordinal sets make names case-sensitive, matching the Ordinal name lists below:
		// "experimenthead.png" is not the head sprite.
		HashSet<string> bodyFound = new HashSet<string>(StringComparer.Ordinal);
		HashSet<string> headFound = new HashSet<string>(StringComparer.Ordinal);
		HashSet<string> woundFound = new HashSet<string>(StringComparer.Ordinal);
		if (hasBody)
		{
			CheckFolder(sourceBody, "Body", slot, BodyNames, bodyFound, result);
		}
		if (hasHead)
		{
			CheckFolder(sourceHead, "Head", slot, HeadNames, headFound, result);
		}
		if (hasWound)
		{
			CheckFolder(sourceWound, "WoundView", slot, WoundViewNames, woundFound, result);
		}
		// A name found in both folders is an error because the slot would hold two different
		// images for one sprite.
		foreach (string name in bodyFound)
		{
			if (headFound.Contains(name))
			{
				result.Errors.Add("Sprite name appears in both Body and Head: " + name);
			}
		}
		result.BodyCount = bodyFound.Count;
		result.HeadCount = headFound.Count;
		result.WoundViewCount = woundFound.Count;
		if (result.TotalCount == 0)
		{
			result.Errors.Add("No PNG files with known sprite names were found.");
		}
		// Import deletes the slot's WoundView folder when the source gives no accepted wound PNG,
		// so this warns before that happens.
		if (woundFound.Count == 0 && HasAnyTargetFolder(slot, "WoundView"))
		{
			result.Warnings.Add("No WoundView PNG files: the import removes the current wound view.");
		}
		// Counts known human names found in neither Body nor Head; for example a folder with 30 of
		// the 36 names gives missing = 6 and the warning "6 of 36".
		int missing = 0;
		foreach (string name in KnownNames)
		{
			if (!bodyFound.Contains(name) && !headFound.Contains(name))
			{
				missing++;
			}
		}
		// a species suit does not use body names at all; it is judged on its own names
		int missingSpecies = KnownNames.Count - missing;
		// The subtraction yields the number of known names that were found, so the partial warning
		// is dropped when none of them was found but some found name is a species name.
		bool speciesSkin = missing > 0 && result.TotalCount > 0
			&& missingSpecies == 0 && (System.Linq.Enumerable.Any(bodyFound, SpeciesLiveNames.Contains)
				|| System.Linq.Enumerable.Any(headFound, SpeciesLiveNames.Contains));
		if (missing > 0 && result.TotalCount > 0 && !speciesSkin)
		{
			result.Warnings.Add("Partial skin: " + missing + " of " + KnownNames.Count + " names are missing. Missing parts keep the current sprite.");
		}
		return result;
	}

	/// <summary>
	/// Returns true on success; on failure error holds the joined check errors or the exception
	/// message, and backupPath is set whenever a backup was made.
	/// </summary>
	internal static bool Import(string sourceDir, string slot, out string backupPath, out string error, int species = -1)
	{
		backupPath = null;
		error = null;
		_species = species;
		string folder = SlotFolders.Normalize(slot);
		if (folder == null)
		{
			error = "Invalid slot: " + slot;
			return false;
		}
		slot = folder;
		// Check runs again here so a caller cannot install a skin that fails validation, even
		// without calling Check first.
		SkinCheckResult check = Check(sourceDir, slot, species);
		if (!check.Ok)
		{
			error = string.Join("\n", check.Errors);
			return false;
		}
		string target = TargetSlot(slot);
		string jsonSource = SkinJsonFile.SourceOf(sourceDir);
		if (jsonSource != null)
		{
			return ImportJson(jsonSource, target, slot, out backupPath, out error);
		}
		try
		{
			// the new skin replaces the old one, a stale JSON file would win over the loose PNG files
			if (HasAnyTargetFiles(target))
			{
				// A backup is made only when the slot already has skin data; a non-null backupPath
				// is what lets the catch block restore it.
				backupPath = CreateBackup(target, slot);
			}
			if (File.Exists(SkinJsonFile.SlotPath(target)))
			{
				File.Delete(SkinJsonFile.SlotPath(target));
			}
			foreach (string subfolder in new string[] { "Body", "Head", "WoundView" })
			{
				string sourceSub = Path.Combine(sourceDir, subfolder);
				if (!Directory.Exists(sourceSub))
				{
					continue;
				}
				string[] pngs = GetPngFiles(sourceSub);
				if (pngs.Length == 0)
				{
					continue;
				}
				// Body and Head accept the species names too; left-facing companions pass through
				// IsAllowedInFolder.
				HashSet<string> allowed = AllowedNamesFor(subfolder);
				string[] accepted = pngs
					.Where((string png) => IsAllowedInFolder(allowed, Path.GetFileNameWithoutExtension(png)))
					.ToArray();
				// A subfolder without a single accepted PNG leaves the slot's matching subfolder
				// as it was, except WoundView, which is handled below.
				if (accepted.Length == 0)
				{
					continue;
				}
				string targetSub = Path.Combine(target, subfolder);
				Directory.CreateDirectory(targetSub);
				// Only old PNG and TXT files are removed, so the new set does not mix with stale
				// sprites; other files in the subfolder stay.
				DeletePngAndTxt(targetSub);
				foreach (string png in accepted)
				{
					string destination = Path.Combine(targetSub, Path.GetFileName(png));
					File.Copy(png, destination, true);
				}
			}
			string woundSource = Path.Combine(sourceDir, "WoundView");
			bool woundAccepted = Directory.Exists(woundSource)
				&& GetPngFiles(woundSource).Any((string png) => WoundViewNames.Contains(Path.GetFileNameWithoutExtension(png)));
			if (!woundAccepted)
			{
				string targetWound = Path.Combine(target, "WoundView");
				if (Directory.Exists(targetWound))
				{
					Directory.Delete(targetWound, true);
				}
			}
			return true;
		}
		catch (Exception ex)
		{
			// The restore runs only when a backup exists; a failed restore is appended so the
			// caller sees both messages.
			error = ex.Message;
			if (!string.IsNullOrEmpty(backupPath))
			{
				try
				{
					RestoreBackup(backupPath, target);
				}
				catch (Exception ex2)
				{
					error += "\nBackup restore failed: " + ex2.Message;
				}
			}
			return false;
		}
	}

	/// <summary>
	/// Reorganises the user's source folder in place when Head sprites were left in Body. It
	/// returns true without changes when there is no Body folder, Head already has PNG files, or
	/// the source is the slot itself.
	/// </summary>
	internal static bool PrepareSkinFolder(string sourceDir, string slot, out int movedCount, out string error, int species = -1)
	{
		movedCount = 0;
		error = null;
		_species = species;
		string folder = SlotFolders.Normalize(slot);
		if (folder == null)
		{
			error = "Invalid slot: " + slot;
			return false;
		}
		slot = folder;
		string body = Path.Combine(sourceDir, "Body");
		string head = Path.Combine(sourceDir, "Head");
		if (!Directory.Exists(sourceDir) || !Directory.Exists(body))
		{
			return true;
		}
		if (Directory.Exists(head) && GetPngFiles(head).Length > 0)
		{
			return true;
		}
		string targetRoot = TargetSlot(slot);
		if (SamePath(sourceDir, targetRoot))
		{
			return true;
		}
		List<string> moveFiles = new List<string>();
		// Only human Head names move; species names are allowed in both Body and Head, so they
		// stay where they are.
		foreach (string png in GetPngFiles(body))
		{
			string name = Path.GetFileNameWithoutExtension(png);
			if (HeadNames.Contains(name))
			{
				moveFiles.Add(png);
			}
		}
		if (moveFiles.Count == 0)
		{
			error = "No Head folder and no Head sprites in Body. Make a Head folder for the Head PNG files, or put them in Body with their exact sprite names.";
			return false;
		}
		try
		{
			Directory.CreateDirectory(head);
			foreach (string png in moveFiles)
			{
				// A TXT file with the same base name moves with its PNG; movedCount counts PNG
				// files only.
				File.Move(png, Path.Combine(head, Path.GetFileName(png)));
				string txt = Path.ChangeExtension(png, ".txt");
				if (File.Exists(txt))
				{
					File.Move(txt, Path.Combine(head, Path.GetFileName(txt)));
				}
				movedCount++;
			}
		}
		catch (Exception ex)
		{
			// A failure partway leaves the files moved so far in Head, and movedCount already
			// includes them.
			error = "Cannot move the Head sprites into the Head folder: " + ex.Message;
			return false;
		}
		return true;
	}

	private static void CheckJson(string jsonSource, string sourceDir, string slot, SkinCheckResult result)
	{
		// For a skin file, its containing folder is what gets compared with the slot.
		string folderToCheck = File.Exists(sourceDir) ? Path.GetDirectoryName(sourceDir) : sourceDir;
		if (SamePath(folderToCheck, TargetSlot(slot)))
		{
			result.Errors.Add("The source folder is the target slot. Choose a different folder.");
			return;
		}
		// Without a chosen species the active one is used to parse the file.
		int species = _species < 0 ? SpriteReplacerPlugin.ActiveSpecies : _species;
		string text, encodingName;
		SkinJsonSet set;
		// On failure the third out argument carries the message text, which is reported as the
		// error.
		if (!SkinJsonFile.TryReadText(jsonSource, out text, out encodingName) || !SkinJson.TryParse(text, species, out set, out encodingName))
		{
			result.Errors.Add(encodingName);
			return;
		}
		// JSON sprites are counted as wound view or body only; HeadCount stays 0 here, but
		// TotalCount still reflects them.
		foreach (string name in set.Right.Keys)
		{
			if (!IsPackableSpriteName(name))
			{
				result.Warnings.Add("Unknown sprite skipped: " + name + ".");
			}
			else if (WoundViewNames.Contains(name))
			{
				result.WoundViewCount++;
			}
			else
			{
				result.BodyCount++;
			}
		}
		int leftOnly = 0;
		foreach (string name in set.Left.Keys)
		{
			// A left entry counts only when Right holds the same key and it is not a wound view
			// name; every other left entry is reported as skipped.
			if (set.Right.ContainsKey(name) && !WoundViewNames.Contains(name))
			{
				leftOnly++;
			}
			else
			{
				result.Warnings.Add("Left-facing sprite without a right-facing one skipped: " + name + ".");
			}
		}
		if (leftOnly > 0)
		{
			result.Warnings.Add(leftOnly + " left-facing sprites found. They are used while the body faces left.");
		}
		if (set.BadColors > 0)
		{
			result.Warnings.Add(set.BadColors + " colors are not #rrggbb or #rrggbbaa and become transparent.");
		}
		if (result.TotalCount == 0)
		{
			result.Errors.Add("No sprites with known names were found in " + Path.GetFileName(jsonSource) + ".");
		}
	}

	/// <summary>
	/// Reads the text again and writes it unchanged as the slot's JSON file after removing the
	/// slot's Body, Head and WoundView folders.
	/// </summary>
	private static bool ImportJson(string jsonSource, string targetRoot, string slot, out string backupPath, out string error)
	{
		backupPath = null;
		string text;
		if (!SkinJsonFile.TryReadText(jsonSource, out text, out error))
		{
			return false;
		}
		try
		{
			if (HasAnyTargetFiles(targetRoot))
			{
				backupPath = CreateBackup(targetRoot, slot);
			}
			// the new file replaces the old one, PNG files of the previous skin must not stay around
			foreach (string subfolder in new string[] { "Body", "Head", "WoundView" })
			{
				string targetSub = Path.Combine(targetRoot, subfolder);
				if (Directory.Exists(targetSub))
				{
					Directory.Delete(targetSub, true);
				}
			}
			Directory.CreateDirectory(targetRoot);
			// written without a BOM
			File.WriteAllText(SkinJsonFile.SlotPath(targetRoot), text, new System.Text.UTF8Encoding(false));
			return true;
		}
		catch (Exception ex)
		{
			error = ex.Message;
			if (!string.IsNullOrEmpty(backupPath))
			{
				try
				{
					RestoreBackup(backupPath, targetRoot);
				}
				catch (Exception ex2)
				{
					error += "\nBackup restore failed: " + ex2.Message;
				}
			}
			return false;
		}
	}

	/// <summary>
	/// Compares full paths without trailing separators and ignoring case, so "C:\Skins\A\" equals
	/// "c:\skins\a". A path that cannot be resolved counts as different.
	/// </summary>
	private static bool SamePath(string left, string right)
	{
		try
		{
			string fullLeft = Path.GetFullPath(left).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
			string fullRight = Path.GetFullPath(right).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
			return string.Equals(fullLeft, fullRight, StringComparison.OrdinalIgnoreCase);
		}
		catch
		{
			return false;
		}
	}

	/// <summary>
	/// Scans one subfolder's top-level PNG files, records each accepted name in present and decodes
	/// it once; the sets filled here drive the counts and cross-checks in Check.
	/// </summary>
	private static void CheckFolder(string folder, string subfolder, string slot, HashSet<string> allowed, HashSet<string> present, SkinCheckResult result)
	{
		string[] files;
		try
		{
			files = Directory.GetFiles(folder);
		}
		catch (Exception ex)
		{
			result.Errors.Add("Cannot read " + subfolder + ": " + ex.Message);
			return;
		}
		foreach (string file in files)
		{
			if (!Path.GetExtension(file).Equals(".png", StringComparison.OrdinalIgnoreCase))
			{
				continue;
			}
			string name = Path.GetFileNameWithoutExtension(file);
			if (!IsAllowedInFolder(allowed, name))
			{
				result.Warnings.Add("Unknown " + subfolder + " PNG skipped: " + name + ".");
				continue;
			}
			// Add returns false for a name already recorded, for example a.png beside a.PNG, so
			// each sprite is decoded only once.
			if (!present.Add(name))
			{
				continue;
			}
			CheckPng(file, name, subfolder, slot, result);
		}
	}

	/// <summary>
	/// A left-facing name is packable when its right-facing name is a human or species Body or Head
	/// name, never a wound view name; any other name must be in one of the three lists.
	/// </summary>
	internal static bool IsPackableSpriteName(string name)
	{
		if (SkinJson.IsLeftName(name))
		{
			return IsBodyOrHeadName(SkinJson.RightNameOf(name));
		}
		return !string.IsNullOrEmpty(name)
			&& (KnownNames.Contains(name) || WoundViewNames.Contains(name) || SpeciesLiveNames.Contains(name));
	}

	// a left-facing sprite is allowed where its right-facing name is, never in WoundView
	internal static bool IsAllowedInFolder(HashSet<string> allowed, string name)
	{
		// The WoundView test compares references, so it works only when the exact WoundViewNames
		// instance is passed, as AllowedNamesFor does.
		if (allowed.Contains(name))
		{
			return true;
		}
		return SkinJson.IsLeftName(name) && allowed != WoundViewNames && allowed.Contains(SkinJson.RightNameOf(name));
	}

	private static bool IsBodyOrHeadName(string name)
	{
		return !string.IsNullOrEmpty(name) && (KnownNames.Contains(name) || SpeciesLiveNames.Contains(name));
	}

	private static HashSet<string> AllowedNamesFor(string subfolder)
	{
		// Any subfolder other than Body or Head gets the wound view list.
		return subfolder == "Body" ? BodyAllowed : (subfolder == "Head" ? HeadAllowed : WoundViewNames);
	}

	/// <summary>
	/// Decode failures become errors, while a size different from the slot's current sprite is only
	/// a warning.
	/// </summary>
	private static void CheckPng(string file, string name, string subfolder, string slot, SkinCheckResult result)
	{
		Texture2D texture = null;
		try
		{
			byte[] bytes = File.ReadAllBytes(file);
			// LoadImage resizes this 2x2 placeholder to the PNG's size, so a width or height of 1
			// or less is treated as a failed decode.
			texture = new Texture2D(2, 2, TextureFormat.RGBA32, mipChain: false);
			if (!ImageConversion.LoadImage(texture, bytes) || texture.width <= 1 || texture.height <= 1)
			{
				result.Errors.Add("Cannot decode PNG: " + name + ".png");
				return;
			}
			if (TryGetTargetSize(slot, subfolder, name, out int targetWidth, out int targetHeight)
				&& (targetWidth != texture.width || targetHeight != texture.height))
			{
				result.Warnings.Add("Size differs for " + name + ".png: " + texture.width + "x" + texture.height
					+ ", slot has " + targetWidth + "x" + targetHeight + ".");
			}
		}
		catch (Exception ex)
		{
			result.Errors.Add("Cannot read " + name + ".png: " + ex.Message);
		}
		finally
		{
			if (texture != null)
			{
				// Destroyed in finally so the native texture is freed even on the early return or
				// an exception.
				Object.Destroy(texture);
			}
		}
	}

	/// <summary>
	/// Returns false when the slot has no sprite of that name or it cannot be decoded, so no size
	/// comparison is made.
	/// </summary>
	private static bool TryGetTargetSize(string slot, string subfolder, string name, out int width, out int height)
	{
		width = 0;
		height = 0;
		string file = Path.Combine(TargetSlot(slot), subfolder, name + ".png");
		if (!File.Exists(file))
		{
			return false;
		}
		Texture2D texture = null;
		try
		{
			texture = new Texture2D(2, 2, TextureFormat.RGBA32, mipChain: false);
			if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(file)))
			{
				return false;
			}
			width = texture.width;
			height = texture.height;
			return width > 1 && height > 1;
		}
		catch
		{
			return false;
		}
		finally
		{
			if (texture != null)
			{
				Object.Destroy(texture);
			}
		}
	}

	/// <summary>
	/// Any file in a subfolder counts, not just PNG files, so a folder holding only TXT files still
	/// leads to a backup.
	/// </summary>
	private static bool HasAnyTargetFiles(string targetRoot)
	{
		// the JSON file counts like the PNG folders, both are skin data that Import replaces
		if (SkinJsonFile.Exists(targetRoot))
		{
			return true;
		}
		foreach (string subfolder in new string[] { "Body", "Head", "WoundView" })
		{
			string path = Path.Combine(targetRoot, subfolder);
			if (Directory.Exists(path) && Directory.GetFiles(path).Length > 0)
			{
				return true;
			}
		}
		return false;
	}

	// species -1 means no selection
	private static int _species = -1;

	/// <summary>
	/// Used for the WoundView warning in Check; any file in the folder counts.
	/// </summary>
	private static bool HasAnyTargetFolder(string slot, string subfolder)
	{
		string path = Path.Combine(TargetSlot(slot), subfolder);
		return Directory.Exists(path) && Directory.GetFiles(path).Length > 0;
	}

	// the backup goes to the per-species backup folder, so backups of both species never mix
	private static string CreateBackup(string targetRoot, string slot)
	{
		// Slot name plus a second-resolution timestamp; a second backup within the same second
		// gets "_1", then "_2", and so on.
		string backupRoot = _species < 0 ? SpriteReplacerPlugin.BackupRoot : SpriteReplacerPlugin.BackupRootFor(_species);
		Directory.CreateDirectory(backupRoot);
		string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
		string backupPath = Path.Combine(backupRoot, slot + "_" + timestamp);
		int suffix = 1;
		while (Directory.Exists(backupPath))
		{
			backupPath = Path.Combine(backupRoot, slot + "_" + timestamp + "_" + suffix);
			suffix++;
		}
		Directory.CreateDirectory(backupPath);
		// Every file in each subfolder is copied, not just PNG files, so RestoreBackup can bring
		// the folders back as they were.
		foreach (string subfolder in new string[] { "Body", "Head", "WoundView" })
		{
			string targetSub = Path.Combine(targetRoot, subfolder);
			if (Directory.Exists(targetSub))
			{
				string backupSub = Path.Combine(backupPath, subfolder);
				Directory.CreateDirectory(backupSub);
				foreach (string file in Directory.GetFiles(targetSub))
				{
					File.Copy(file, Path.Combine(backupSub, Path.GetFileName(file)), true);
				}
			}
		}
		if (SkinJsonFile.Exists(targetRoot))
		{
			File.Copy(SkinJsonFile.SlotPath(targetRoot), SkinJsonFile.SlotPath(backupPath), true);
		}
		// Pruning runs after the new backup exists, so it counts toward the number kept.
		PruneBackups(slot, SpriteReplacerPlugin.BackupCount);
		return backupPath;
	}

	/// <summary>
	/// A count of zero or less keeps all backups. The loop covers slots 1 to 9 under whatever
	/// _species the last entry point stored.
	/// </summary>
	internal static void PruneAllBackups()
	{
		int keep = SpriteReplacerPlugin.BackupCount;
		if (keep <= 0)
		{
			return;
		}
		for (int i = 1; i <= 9; i++)
		{
			PruneBackups(SlotFolders.SlotId(i), keep);
		}
	}

	/// <summary>
	/// Gathers this slot's backup folders, including those named with the legacy slot id, and
	/// deletes all but the newest keep of them.
	/// </summary>
	private static void PruneBackups(string slot, int keep)
	{
		if (keep <= 0)
		{
			return;
		}
		string normalized = SlotFolders.Normalize(slot);
		if (normalized == null)
		{
			return;
		}
		slot = normalized;
		string backupRoot = _species < 0 ? SpriteReplacerPlugin.BackupRoot : SpriteReplacerPlugin.BackupRootFor(_species);
		if (!Directory.Exists(backupRoot))
		{
			return;
		}
		List<string> all = new List<string>();
		try
		{
			all.AddRange(Directory.GetDirectories(backupRoot, slot + "_*"));
			string legacy = SlotFolders.LegacySlotId(SlotFolders.Index(slot) + 1);
			if (legacy != slot)
			{
				all.AddRange(Directory.GetDirectories(backupRoot, legacy + "_*"));
			}
		}
		catch (Exception ex)
		{
			// the folder can be on a network drive or a phone with a sync app, an exception here must
			// never escape and abandon the install right after its files were already replaced
			SpriteReplacerPlugin.Log.LogWarning("Could not list old backups for " + slot + ": " + ex.Message);
			return;
		}
		if (all.Count <= keep)
		{
			return;
		}
		List<KeyValuePair<string, DateTime>> sorted = new List<KeyValuePair<string, DateTime>>();
		foreach (string directory in all)
		{
			try
			{
				// A folder whose creation time cannot be read is left out of the list and is
				// therefore never deleted.
				sorted.Add(new KeyValuePair<string, DateTime>(directory, Directory.GetCreationTimeUtc(directory)));
			}
			catch
			{
			}
		}
		// Newest first, and for equal times the name that sorts later first; with keep = 3 and 5
		// folders, positions 3 and 4, the two oldest, are deleted.
		sorted.Sort((KeyValuePair<string, DateTime> left, KeyValuePair<string, DateTime> right) =>
		{
			int byDate = right.Value.CompareTo(left.Value);
			return byDate != 0 ? byDate : string.CompareOrdinal(Path.GetFileName(right.Key), Path.GetFileName(left.Key));
		});
		for (int i = keep; i < sorted.Count; i++)
		{
			try
			{
				Directory.Delete(sorted[i].Key, true);
			}
			catch (Exception ex)
			{
				SpriteReplacerPlugin.Log.LogWarning("Could not delete old backup " + sorted[i].Key + ": " + ex.Message);
			}
		}
	}

	/// <summary>
	/// Each subfolder is replaced wholesale, so a subfolder absent from the backup ends up absent
	/// from the slot, and the JSON file is present only if the backup had one.
	/// </summary>
	private static void RestoreBackup(string backup, string targetRoot)
	{
		if (File.Exists(SkinJsonFile.SlotPath(targetRoot)))
		{
			File.Delete(SkinJsonFile.SlotPath(targetRoot));
		}
		if (File.Exists(SkinJsonFile.SlotPath(backup)))
		{
			Directory.CreateDirectory(targetRoot);
			File.Copy(SkinJsonFile.SlotPath(backup), SkinJsonFile.SlotPath(targetRoot), true);
		}
		foreach (string subfolder in new string[] { "Body", "Head", "WoundView" })
		{
			string backupSub = Path.Combine(backup, subfolder);
			string targetSub = Path.Combine(targetRoot, subfolder);
			if (Directory.Exists(targetSub))
			{
				Directory.Delete(targetSub, true);
			}
			if (Directory.Exists(backupSub))
			{
				Directory.CreateDirectory(targetSub);
				foreach (string file in Directory.GetFiles(backupSub))
				{
					File.Copy(file, Path.Combine(targetSub, Path.GetFileName(file)), true);
				}
			}
		}
	}

	/// <summary>
	/// Only the folder's top level is read, and the extension match ignores case.
	/// </summary>
	private static string[] GetPngFiles(string folder)
	{
		return Directory.GetFiles(folder)
			.Where((string file) => Path.GetExtension(file).Equals(".png", StringComparison.OrdinalIgnoreCase))
			.ToArray();
	}

	private static void DeletePngAndTxt(string folder)
	{
		foreach (string file in Directory.GetFiles(folder))
		{
			string extension = Path.GetExtension(file);
			if (extension.Equals(".png", StringComparison.OrdinalIgnoreCase) || extension.Equals(".txt", StringComparison.OrdinalIgnoreCase))
			{
				File.Delete(file);
			}
		}
	}

	/// <summary>
	/// Every name list is Ordinal, so a sprite file must match the name's exact case.
	/// </summary>
	internal static readonly HashSet<string> BodyNames = new HashSet<string>(StringComparer.Ordinal)
	{
		"experimentCrus", "experimentDownArm", "experimentDownTorso", "experimentFoot",
		"experimentHandB", "experimentHandF", "experimentTail", "experimentThigh",
		"experimentUpArm", "experimentUpTorso"
	};

	internal static readonly HashSet<string> HeadNames = new HashSet<string>(StringComparer.Ordinal)
	{
		"experimentEyeClosed", "experimentEyeGone", "experimentEyeGoneHealed",
		"experimentEyeHalfClosed", "experimentEyeHalfClosedBack", "experimentEyeHappy",
		"experimentEyeLockedIn", "experimentEyeLockedInBack", "experimentEyeLookBack",
		"experimentEyeOpen", "experimentEyePanic", "experimentEyeSad",
		"experimentEyeSadBack", "experimentEyeScared", "experimentEyeScaredBack",
		"experimentHead", "experimentHeadBack", "experimentHeadBackMouth",
		"experimentHeadBackMouthMini", "experimentHeadDisfigured1",
		"experimentHeadDisfigured1Healed", "experimentHeadDisfigured2",
		"experimentHeadDisfigured2Healed", "experimentHeadDisfigured3",
		"experimentHeadDisfigured3Healed", "experimentNosebleed"
	};

	/// <summary>
	/// The 10 body and 26 head names, 36 in all, that the partial-skin count in Check measures
	/// against. Static initializers run in text order, so this must stay below BodyNames and
	/// HeadNames, or it would read null during type initialization.
	/// </summary>
	internal static readonly HashSet<string> KnownNames = new HashSet<string>(BodyNames.Concat(HeadNames), StringComparer.Ordinal);

	/// <summary>
	/// Four of these names are also in SpeciesLiveNames; CheckJson counts them as wound view
	/// sprites because that test comes first.
	/// </summary>
	internal static readonly HashSet<string> WoundViewNames = new HashSet<string>(StringComparer.Ordinal)
	{
		"abdomenMiddle", "abdomenOutline", "armMiddle", "armOutline", "crusMiddle",
		"crusOutline", "disfiguredExpWound", "eyeGoneExpWound", "footMiddle", "footOutline",
		"forearmMiddle", "forearmOutline", "handMiddle", "handOutline", "headMiddle", "headMiddleDune", "headOuterDune",
		"headoutline", "milkheadmiddle", "milkheadouter", "thighMiddle", "thighOutline",
		"thoraxMiddle", "thoraxOutline"
	};

	// species sprites keep their own names (the suit is the body skin); left-facing companions
	// are handled in IsAllowedInFolder
	internal static readonly HashSet<string> SpeciesLiveNames = new HashSet<string>(StringComparer.Ordinal)
	{
		"duneCrus", "duneDownArm", "duneDownArmAlt", "duneDownTorso", "duneFoot",
		"duneHand", "duneHandAlt", "duneTail", "duneThigh", "duneThighAlt", "duneUpArm", "duneUpArmAlt", "duneUpTorso",
		"duneEyesClosed", "duneEyeGone", "duneEyeGoneHealed", "duneEyesHalfClosed",
		"duneEyeHappy", "duneeyelockedin", "duneEyes", "duneEyePanic", "duneEyeSad", "duneEyeScared",
		"duneHeadBack", "duneHeadMouth", "duneHeadMouthHalf",
		"duneDisfigured", "duneDisfiguredHealed",
		"headMiddleDune", "headOuterDune",
		"milkycrus", "mildownarm", "milkydowntorso", "milkyfoot", "milkyhandb", "milkyhandf", "milkytail",
		"milkythigh", "milkyuparm", "milkytorso",
		"milkyeyeclosed", "milkyeyegone", "milkyeyegonehealed", "milkyeyehalfclosed",
		"milkyeyehalfclosedback", "milkyeyehappy", "milkyeyehappyback", "milkyeyelockedin",
		"milkyeyelockedinback", "milkyeyeopen", "milkyeyeopenback", "milkyeyepanic",
		"milkyeyesad", "milkyeyesadback", "milkyeyescared", "milkyeyescaredback",
		"milkyheadback", "milkyheadbackmouthopen", "milkyheadbackmouthhalfopen",
		"milkydisfigure1", "milkydisfigure1healed", "milkydisfigure2", "milkydisfigure2healed",
		"milkheadmiddle", "milkheadouter"
	};

	// the human names plus the species' own skin names; a suit (duneCrus) belongs to the Body
	// folder as much as a human body part
	private static readonly HashSet<string> BodyAllowed = new HashSet<string>(BodyNames.Concat(SpeciesLiveNames), StringComparer.Ordinal);
	/// <summary>
	/// Like the body set, this must stay below SpeciesLiveNames and HeadNames so both are built
	/// before the union is taken.
	/// </summary>
	private static readonly HashSet<string> HeadAllowed = new HashSet<string>(HeadNames.Concat(SpeciesLiveNames), StringComparer.Ordinal);
}
