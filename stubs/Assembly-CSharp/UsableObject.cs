// Stand-in for the game's own classes (Assembly-CSharp): UsableObject.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class UsableObject : MonoBehaviour
{
}
