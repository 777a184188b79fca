// Stand-in for the game's own classes (Assembly-CSharp): the status icons of the local body.
using UnityEngine;

public class MoodleManager : MonoBehaviour
{
    public static MoodleManager main;
    public Body body;
    void Awake() { main = this; }

    /// <summary>The status icons by name, and their backgrounds by intensity.</summary>
    public System.Collections.Generic.Dictionary<string, Sprite> icons = new System.Collections.Generic.Dictionary<string, Sprite>();
    public Sprite[] backgroundIcons = new Sprite[0];
}
