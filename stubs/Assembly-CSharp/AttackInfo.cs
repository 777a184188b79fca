// Stand-in for the game's own classes (Assembly-CSharp): what an attack carries.
using UnityEngine;

public struct AttackInfo
{
}
