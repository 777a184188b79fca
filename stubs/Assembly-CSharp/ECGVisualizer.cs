// Stand-in for the game's own classes (Assembly-CSharp): the HUD's heart monitor, a scrolling trace drawn column by
// column into a texture, over the body it follows.
using UnityEngine;

public class ECGVisualizer : MonoBehaviour
{
    public Vector2Int textureSize = new Vector2Int(200, 30);
    public bool followBody = true;
    public Texture2D tex;
    /// <summary>The column written last; it moves one to the right each frame and wraps.</summary>
    public int writeX;
    /// <summary>How far above and below the middle the trace reached since it was last reset, in pixels.</summary>
    public int writeHeight;
    /// <summary>The level drawn next, 0 to 1.</summary>
    public float level;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void Update()
    {
        int w = Mathf.Max(1, textureSize.x), h = Mathf.Max(1, textureSize.y);
        if (tex == null || tex.width != w || tex.height != h)
        {
            tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point };
            writeX = 0;
        }

        writeX = (writeX + 1) % w;
        int mid = h / 2;
        writeHeight = Mathf.Max(writeHeight, Mathf.RoundToInt(Mathf.Clamp01(level) * mid));
        for (int y = 0; y < h; y++)
            tex.SetPixel(writeX, y, Mathf.Abs(y - mid) <= writeHeight ? Color.green : Color.clear);
        tex.Apply();
    }
}
