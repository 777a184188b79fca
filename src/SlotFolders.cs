using System;

/// <summary>
/// Names of the skin slot folders inside a species folder: "default" holds the game's own sprites, "slot1" to
/// "slot9" hold skins. Older versions named the slots "1" to "9"; those names still read as the same slots.
/// </summary>
internal static class SlotFolders
{
    internal const string Default = "default";
    internal const int Count = 9;

    internal static string SlotId(int number)
    {
        return "slot" + number;
    }

    internal static string LegacySlotId(int number)
    {
        return number.ToString();
    }

    /// <summary>The 0-based index of a skin slot, or -1 for the default slot and unknown names.</summary>
    internal static int Index(string slot)
    {
        if (string.IsNullOrEmpty(slot)) return -1;
        string digits = slot.StartsWith("slot", StringComparison.OrdinalIgnoreCase) ? slot.Substring(4) : slot;
        int number;
        if (digits.Length != 1 || !int.TryParse(digits, out number) || number < 1 || number > Count) return -1;
        return number - 1;
    }

    /// <summary>The folder name of a skin slot (current or legacy name), or null when it names none.</summary>
    internal static string Normalize(string slot)
    {
        int index = Index(slot == null ? null : slot.Trim());
        return index < 0 ? null : SlotId(index + 1);
    }

    internal static string DisplayName(string slot)
    {
        if (SpriteReplacerPlugin.IsDefaultSlotName(slot)) return "Default";
        int index = Index(slot);
        return index < 0 ? slot : "Slot " + (index + 1);
    }
}
