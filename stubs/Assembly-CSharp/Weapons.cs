// Stand-in for the game's own classes (Assembly-CSharp): guns and ammunition boxes.
using UnityEngine;

public class GunScript : MonoBehaviour
{
    public enum RoundInChamber { None, Round, BulletCasing, ShellCasing }

    public bool racked, safe, hasMag;
    public RoundInChamber roundInChamber;
    public int roundsInMag;
}

public class AmmoScript : MonoBehaviour
{
    public int rounds;
}
