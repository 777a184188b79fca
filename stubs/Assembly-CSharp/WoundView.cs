// Stand-in for the game's own classes (Assembly-CSharp): the close view of a body's wounds.
using UnityEngine;

public class WoundView : MonoBehaviour
{
    public static WoundView view;
    public Body body;
    /// <summary>The view's numbers (the run's save id is the third).</summary>
    public int[] cInfo = new int[4];

    void Awake() { view = this; }
}
