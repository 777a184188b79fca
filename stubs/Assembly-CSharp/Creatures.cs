// Stand-in for the game's own classes (Assembly-CSharp): creatures and the trader.
using UnityEngine;

public class CrystalDeathAnimation : MonoBehaviour { }
