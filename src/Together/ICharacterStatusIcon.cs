using UnityEngine;

namespace Together
{
    /// <summary>
    /// One kind of icon shown over a player (e.g. "in the inventory"): when it appears and goes, how it is
    /// set up on its sprite renderer and how it changes while shown.
    /// </summary>
    internal interface ICharacterStatusIcon
    {
        bool AppearCondition();
        void Create(CharStatusVisuals visual, SpriteRenderer spr);
        bool DisappearCondition();
        void Update();
    }
}
