// Stand-in for the game's own classes (Assembly-CSharp): something a body can climb (ladders, ropes).
using UnityEngine;

public class Climbable : MonoBehaviour
{
}
