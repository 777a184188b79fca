using System;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Together
{
    /// <summary>
    /// The mod's own files, embedded in its assembly under AssetsPrefix: the locale tables, the filter list and
    /// the images (status icons, menu icon) that are turned into sprites when the class is first used.
    /// </summary>
    public static class CoopModAssets
    {
        public const string AssetsPrefix = "Together.Assets.";
        private const float IconPixelsPerUnit = 16f;

        public static Sprite alttab, cmdicon, crafting, handcrank, healicon, inspectself, lockpick, mpmod_icon;
        public static Sprite speechbubbleicon0, speechbubbleicon1, speechbubbleicon2, speechbubbleicon3;
        /// <summary>The backpack icon at six loads, empty to over capacity.</summary>
        public static Sprite[] inventory;
        /// <summary>The game's text font, for the mod's IMGUI (read by name through reflection too).</summary>
        public static Font gamefont;

        static CoopModAssets()
        {
            alttab = LoadSprite("alttab");
            cmdicon = LoadSprite("cmdicon");
            crafting = LoadSprite("crafting");
            handcrank = LoadSprite("handcrank");
            healicon = LoadSprite("healicon");
            inspectself = LoadSprite("inspectself");
            lockpick = LoadSprite("lockpick");
            mpmod_icon = LoadSprite("mpmod_icon");
            speechbubbleicon0 = LoadSprite("speechbubbleicon0");
            speechbubbleicon1 = LoadSprite("speechbubbleicon1");
            speechbubbleicon2 = LoadSprite("speechbubbleicon2");
            speechbubbleicon3 = LoadSprite("speechbubbleicon3");
            inventory = Enumerable.Range(0, 6).Select(i => LoadSprite("inventory" + i)).ToArray();
            gamefont = Resources.FindObjectsOfTypeAll<Font>().FirstOrDefault();
        }

        /// <summary>The bytes of an embedded file by its name under AssetsPrefix (e.g. "textures.alttab.png"), or null.</summary>
        public static byte[] ReadResource(string name)
        {
            using Stream stream = typeof(CoopModAssets).Assembly.GetManifestResourceStream(AssetsPrefix + name);
            if (stream == null) return null;
            using var memory = new MemoryStream();
            stream.CopyTo(memory);
            return memory.ToArray();
        }

        private static Sprite LoadSprite(string name)
        {
            try
            {
                byte[] bytes = ReadResource("textures." + name + ".png");
                if (bytes == null)
                {
                    log.error("CoopModAssets: missing texture " + name);
                    return null;
                }
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!ImageConversion.LoadImage(tex, bytes)) return null;
                tex.filterMode = FilterMode.Point;
                tex.name = name;
                Sprite sprite = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), IconPixelsPerUnit);
                sprite.name = name;
                return sprite;
            }
            catch (Exception e)
            {
                log.error($"CoopModAssets: {name}: {e}");
                return null;
            }
        }
    }
}
