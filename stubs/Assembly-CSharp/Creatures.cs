// Stand-in for the game's own classes (Assembly-CSharp): creatures and the trader.
using UnityEngine;

public class CrystalEnemy : MonoBehaviour
{
    private bool stuck;
    private float timeBeforeAttack;
}
public class CrystalDeathAnimation : MonoBehaviour { }
public class TraderScript : MonoBehaviour
{
    public Vector2 desiredPos;
    public Transform torso;
}
public class SpiderHandler : MonoBehaviour
{
    public Vector2 target;
    public float biteCooldown, stunTime;
    public bool doDeathExplode;
}
