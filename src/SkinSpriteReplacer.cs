using System.Collections.Generic;
using Casualties.Together;
using UnityEngine;

/// <summary>
/// Sits on one SpriteRenderer and, while active, shows the skin's sprite of the same name in place of the game's
/// (SkinSpritePatch asks it on every assignment); Restore puts the game's sprite back.
/// </summary>
public sealed class SkinSpriteReplacer : MonoBehaviour
{
    private SpriteRenderer _renderer;
    private IReadOnlyDictionary<string, Sprite> _sprites;
    private Sprite _stock;

    internal bool Active { get; private set; }

    internal static SkinSpriteReplacer Attach(SpriteRenderer renderer, IReadOnlyDictionary<string, Sprite> sprites)
    {
        SkinSpriteReplacer replacer = renderer.GetComponent<SkinSpriteReplacer>();
        if (replacer == null) replacer = renderer.gameObject.AddComponent<SkinSpriteReplacer>();
        replacer._renderer = renderer;
        replacer._sprites = sprites;
        return replacer;
    }

    internal void SetSprites(IReadOnlyDictionary<string, Sprite> sprites)
    {
        _sprites = sprites;
        Apply();
    }

    internal void Apply()
    {
        if (_renderer == null) return;
        // While inactive the renderer shows the game's own sprite.
        if (!Active) _stock = _renderer.sprite;
        Active = true;
        // The assignment runs SkinSpritePatch, which swaps in the skin's sprite.
        if (_stock != null) _renderer.sprite = _stock;
    }

    internal void Restore()
    {
        if (!Active) return;
        Active = false;
        if (_renderer != null && _stock != null) _renderer.sprite = _stock;
    }

    /// <summary>True when the map replaces this sprite with another one.</summary>
    internal bool Covers(Sprite sprite)
    {
        Sprite custom;
        return sprite != null && _sprites != null && _sprites.TryGetValue(sprite.name, out custom) && custom != null && !ReferenceEquals(custom, sprite);
    }

    /// <summary>The sprite to show for an assigned one; a game sprite is remembered as the one to restore.</summary>
    internal Sprite Replace(Sprite value)
    {
        if (!Active || value == null || _sprites == null) return value;
        Sprite custom;
        if (_sprites.TryGetValue(value.name, out custom) && custom != null)
        {
            if (!ReferenceEquals(custom, value)) _stock = value;
            return custom;
        }
        // Left-facing twins are the skin's own; any other sprite is the game's.
        if (!SkinJson.IsLeftName(value.name)) _stock = value;
        return value;
    }
}
