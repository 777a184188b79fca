using System;
using System.Collections.Generic;
using UnityEngine;

namespace Together
{
    /// <summary>
    /// The status icons over one networked player's body. Each kind of icon has its own sprite over the head,
    /// shown while its condition holds; the icons shown sit side by side, centred.
    /// </summary>
    internal class CharStatusVisuals : MonoBehaviour
    {
        private const float HeadHeight = 2.2f;
        private const float Spacing = 0.8f;

        /// <summary>Every kind of icon, in the order they are laid out.</summary>
        private static readonly Func<ICharacterStatusIcon>[] Kinds =
        {
            () => new LanrorexMP_CharacterStatusIcon_Textchat(),
            () => new LanrorexMP_CharacterStatusIcon_Inventory(),
            () => new LanrorexMP_CharacterStatusIcon_Crafting(),
            () => new LanrorexMP_CharacterStatusIcon_Healing(),
            () => new LanrorexMP_CharacterStatusIcon_HandCrank(),
            () => new LanrorexMP_CharacterStatusIcon_Lockpick(),
            () => new LanrorexMP_CharacterStatusIcon_Cmd(),
            () => new LanrorexMP_CharacterStatusIcon_AltTab(),
        };

        public Body body;
        public NetBody netbody;

        private readonly ICharacterStatusIcon[] icons = new ICharacterStatusIcon[Kinds.Length];
        private readonly SpriteRenderer[] sprites = new SpriteRenderer[Kinds.Length];

        /// <summary>Gives another player's body its icons (when the body is built).</summary>
        internal static void Attach(NetBody nb)
        {
            if (nb == null || nb.body == null || nb.body.GetComponent<CharStatusVisuals>() != null) return;
            var visuals = nb.body.gameObject.AddComponent<CharStatusVisuals>();
            visuals.body = nb.body;
            visuals.netbody = nb;
        }

        /// <summary>Each icon gets its sprite over the head, hidden until its condition holds.</summary>
        private void Start()
        {
            for (int i = 0; i < Kinds.Length; i++)
            {
                icons[i] = Kinds[i]();
                var go = new GameObject("MP_StatusIcon_" + icons[i].GetType().Name.Substring("LanrorexMP_CharacterStatusIcon_".Length));
                go.transform.SetParent(transform, false);
                sprites[i] = go.AddComponent<SpriteRenderer>();
                sprites[i].sortingOrder = 100;
                icons[i].Create(this, sprites[i]);
                go.SetActive(false);
            }
        }

        private void LateUpdate()
        {
            using var charged = FindTheBugInator.Time(FindTheBugInator.Icons);
            if (sprites[0] == null) return;
            bool on = Net.IsRunning && netbody != null && body != null && Multiplayer.rules.EnableStatusIcons;
            int count = 0;
            for (int i = 0; i < icons.Length; i++)
            {
                GameObject go = sprites[i].gameObject;
                if (!go.activeSelf)
                {
                    if (!on || !icons[i].AppearCondition()) continue;
                    go.SetActive(true);
                }
                else if (!on || icons[i].DisappearCondition())
                {
                    go.SetActive(false);
                    continue;
                }
                icons[i].Update();
                count++;
            }

            // The icons shown sit side by side, centred over the head.
            float x = -(count - 1) * Spacing * 0.5f;
            foreach (SpriteRenderer spr in sprites)
            {
                if (!spr.gameObject.activeSelf) continue;
                spr.transform.position = body.transform.position + new Vector3(x, HeadHeight, 0f);
                x += Spacing;
            }
        }
    }
}
