/*
 * Makes a centered text object 2.2 units above the body in Start and, each frame, writes the
 * player's name into it, or hides it when the body is not a player.
 */
namespace Together;

/// <summary>What a player's body shows over it in a session: its player's name tag.</summary>
public class NetBodyVisual : MonoBehaviour
{
    public NetBody netBody;
    public GameObject nametag;
    private TextMeshPro label;

    private void Start()
    {
        // An unset field falls back to a NetBody on this same object.
        if (netBody == null) netBody = GetComponent<NetBody>();
        nametag = new GameObject("Nametag");
        nametag.transform.SetParent(transform, false);
        nametag.transform.localPosition = new Vector3(0f, 2.2f, 0f);
        label = nametag.AddComponent<TextMeshPro>();
        label.alignment = TextAlignmentOptions.Center;
    }

    private void Update()
    {
        // Update can run before Start has made the label.
        if (label == null) return;
        bool player = netBody != null && netBody.IsPlayer;
        if (player) label.text = netBody.plr.playerName;
        else if (nametag.activeSelf) nametag.SetActive(false);
    }
}
