/*
 * While a network session runs in the world, hides the local player's own nametag each frame.
 * OnGUI draws a dark pill-backed name label above each remote player's body, and shows a
 * right-click hint at the bottom of the screen when a remote body is within 3.2 units. The
 * proximity check for the hint runs at most every 0.5 s of unscaled time, and its result is cached
 * in showHint between checks.
 */
using System.Linq;
using CasualtiesTogetherUtils;
using UnityEngine;

namespace Together;

/// <summary>Draws remote player names above their bodies.</summary>
public class CulMpOverlay : MonoBehaviour
{
    private float nextHint;
    private bool showHint;

    void Update()
    {
        if (!Net.IsRunning || !Util.IsInWorld()) return;
        // Hide the local player's vanilla nametag.
        try
        {
            // Deactivated every Update, so it stays hidden even if something reactivates it.
            var local = ScavPlayer.LocalPlayer;
            if (local != null && local.netBody != null && local.netBody.visual != null && local.netBody.visual.nametag != null)
                local.netBody.visual.nametag.SetActive(false);
        }
        catch { }
    }

    void OnGUI()
    {
        if (!Net.IsRunning || !Util.IsInWorld()) return;
        try
        {
            DrawRemoteNames();
            DrawHealHint();
        }
        catch (System.Exception e)
        {
            Debug.LogWarning("[CUL-MP] overlay: " + e);
        }
    }

    private void DrawRemoteNames()
    {
        // Names are drawn only when the multiplayer rules allow nametags.
        if (!Multiplayer.rules.EnableNametags) return;
        var cam = Camera.main;
        if (cam == null && PlayerCamera.main != null) cam = PlayerCamera.main.GetComponent<Camera>();
        if (cam == null) return;

        var style = new GUIStyle(GUI.skin.label)
        {
            alignment = TextAnchor.MiddleCenter,
            fontSize = 12,
            fontStyle = FontStyle.Bold,
            normal = { textColor = new Color(0.94f, 0.98f, 0.95f) },
        };

        // ToArray draws from a snapshot of the player list.
        foreach (ScavPlayer p in ScavPlayer.AllPlayers.ToArray())
        {
            if (p == null || p.IsLocal) continue;
            var body = p.body;
            if (body == null) continue;
            Vector3 wp = body.transform.position;
            Vector3 sp = cam.WorldToScreenPoint(wp);
            // A negative or zero z means the body is behind the camera.
            if (sp.z <= 0f) continue;
            float x = sp.x;
            // Y is flipped for IMGUI and raised 34 px. Labels more than 100 px off any screen edge
            // are skipped.
            float y = Screen.height - sp.y - 34f;
            if (x < -100 || x > Screen.width + 100) continue;
            if (y < -100 || y > Screen.height + 100) continue;

            string label = string.IsNullOrEmpty(p.playerName) ? "队友" : p.playerName;
            // small dark pill behind text
            Vector2 sz = style.CalcSize(new GUIContent(label));
            // Pill with 6 px padding left and right and 2 px above and below the text.
            var bg = new Rect(x - sz.x * 0.5f - 6f, y - 2f, sz.x + 12f, sz.y + 4f);
            GUI.color = new Color(0.04f, 0.07f, 0.05f, 0.68f);
            GUI.DrawTexture(bg, Texture2D.whiteTexture);
            // GUI.color is set to white here, not back to its earlier value.
            GUI.color = Color.white;
            GUI.Label(new Rect(x - sz.x * 0.5f, y, sz.x, sz.y), label, style);
        }
    }

    private NetBody NearestRemoteBody(float range)
    {
        var localP = ScavPlayer.LocalPlayer;
        if (localP == null || localP.body == null) return null;
        NetBody best = null;
        // The best distance starts at range, so only bodies strictly closer than range qualify;
        // distance uses x/y only, and the closest one wins.
        float bd = range;
        var lp = (Vector2)localP.body.transform.position;
        foreach (ScavPlayer p in ScavPlayer.AllPlayers)
        {
            if (p == null || p.IsLocal || p.netBody == null || p.body == null) continue;
            float d = Vector2.Distance(lp, p.body.transform.position);
            if (d < bd)
            {
                bd = d;
                best = p.netBody;
            }
        }
        return best;
    }

    private void DrawHealHint()
    {
        if (Time.unscaledTime >= nextHint)
        {
            nextHint = Time.unscaledTime + 0.5f;
            showHint = NearestRemoteBody(3.2f) != null;
        }
        if (!showHint) return;

        var style = new GUIStyle(GUI.skin.label)
        {
            alignment = TextAnchor.MiddleCenter,
            fontSize = 11,
            normal = { textColor = new Color(0.9f, 0.97f, 0.92f) },
        };
        GUI.Label(new Rect(Screen.width * 0.5f - 180f, Screen.height - 62f, 360f, 20f), "右键队友：互动 / 查看健康 / 医疗", style);
    }
}
