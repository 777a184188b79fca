using System.Reflection;

// a host chooses the skin each creature species wears, from nine custom skin slots. these are
// definition made settings, so the game builds the menu rows; this file maps a chosen row to a
// skin folder and back.

namespace Together
{
    public static class SkinSettings
    {
        // the folder the game draws from when a species has no skin chosen.
        public const string DefaultFolder = "default";

        /// <summary>
        /// makes the game read the setting declarations on this class. Remember calls it before
        /// writing a row, so the row it writes to has been read first.
        /// </summary>
        public static void EnsureLoaded()
        {
            UIMainMenu.GetSettingsFromStaticClass(typeof(SkinSettings));
        }

        // the skin folder a species is drawing from, by the number its setting row holds. zero is
        // the game's own art, and any number with no slot behind it falls back to that art as well.
        public static string Folder(int index)
        {
            // only 1 through 9 reach a slot, one for each of the nine slot choices after the
            // default row.
            if (index <= 0 || index > 9) return DefaultFolder;
            return SlotFolders.SlotId(index);
        }

        // the row number a skin is drawn by. the game's own art is 0, a slot is that slot plus
        // one, and anything that is not a known slot is -1.
        public static int IndexOf(string folder)
        {
            // a null or empty folder counts as the game's own art, row 0.
            if (string.IsNullOrEmpty(folder)) return 0;
            // case is ignored, so "Default" is also row 0.
            if (string.Equals(folder, DefaultFolder, System.StringComparison.OrdinalIgnoreCase)) return 0;

            var slot = SlotFolders.Index(folder);
            // slot 0 becomes row 1, which is "setting_skins_choice_slot1", the second entry in
            // each choice list.
            return slot < 0 ? -1 : slot + 1;
        }

        // writes one species' chosen skin into its setting row and saves the settings to disk.
        public static void Remember(int charType, string folder)
        {
            var index = IndexOf(folder);
            // an unknown folder leaves both the settings and the file on disk untouched.
            if (index < 0) return;

            EnsureLoaded();

            var field = SpeciesField(charType);
            if (field == null) return;

            var setting = field.GetCustomAttribute<SettingDeclarerThingyChoiceAttribute>();
            if (setting == null) return;

            setting.Save(field, index);
            SettingsJsonThing.json.Save();
        }

        /// <summary>
        /// species 0 is experiment, 1 is milky and 2 is dune. Any other number gives null, and
        /// Remember then writes nothing.
        /// </summary>
        private static FieldInfo SpeciesField(int charType)
        {
            string field = null;
            if (charType == 0) field = nameof(experimentSkin);
            if (charType == 1) field = nameof(milkySkin);
            if (charType == 2) field = nameof(duneSkin);

            return field == null ? null : typeof(SkinSettings).GetField(field);
        }

        [SettingDeclarerThingyBool("setting_skins_enable")]
        public static bool skinsEnable = true;

        /// <summary>
        /// the position of each entry in these lists is the row number that Folder and IndexOf use,
        /// so the order must stay default first, then slots 1 to 9.
        /// </summary>
        [SettingDeclarerThingyChoice("setting_skins_experiment", new[] {
            "setting_skins_choice_default",
            "setting_skins_choice_slot1", "setting_skins_choice_slot2", "setting_skins_choice_slot3",
            "setting_skins_choice_slot4", "setting_skins_choice_slot5", "setting_skins_choice_slot6",
            "setting_skins_choice_slot7", "setting_skins_choice_slot8", "setting_skins_choice_slot9" })]
        public static int experimentSkin = 0;

        [SettingDeclarerThingyChoice("setting_skins_milky", new[] {
            "setting_skins_choice_default",
            "setting_skins_choice_slot1", "setting_skins_choice_slot2", "setting_skins_choice_slot3",
            "setting_skins_choice_slot4", "setting_skins_choice_slot5", "setting_skins_choice_slot6",
            "setting_skins_choice_slot7", "setting_skins_choice_slot8", "setting_skins_choice_slot9" })]
        public static int milkySkin = 0;

        [SettingDeclarerThingyChoice("setting_skins_dune", new[] {
            "setting_skins_choice_default",
            "setting_skins_choice_slot1", "setting_skins_choice_slot2", "setting_skins_choice_slot3",
            "setting_skins_choice_slot4", "setting_skins_choice_slot5", "setting_skins_choice_slot6",
            "setting_skins_choice_slot7", "setting_skins_choice_slot8", "setting_skins_choice_slot9" })]
        public static int duneSkin = 0;
    }
}
