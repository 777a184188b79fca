using UnityEngine;

namespace Together
{
    /// <summary>Which of its start sprites a corpse shows, chosen once on the host so clients show the same.</summary>
    public class CorpseScriptMultiplayerRewrite : MonoBehaviour
    {
        public byte corpseSpriteIndex;

        void Awake()
        {
            if (!TryGetComponent(out CorpseScript corpse) || corpse.startSprites == null || corpse.startSprites.Length == 0) return;
            SpriteRenderer sr = GetComponent<SpriteRenderer>();
            int i = sr != null ? System.Array.IndexOf(corpse.startSprites, sr.sprite) : -1;
            corpseSpriteIndex = (byte)Mathf.Max(0, i);
        }
    }
}
