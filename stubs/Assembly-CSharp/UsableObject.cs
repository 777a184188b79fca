// Stand-in for the game's own classes (Assembly-CSharp): UsableObject.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
// Stand-in for the game's own classes (Assembly-CSharp): something a body can use, with its prompt text.
using UnityEngine;

public class UsableObject : MonoBehaviour
{
    public string toggleString = "";
}
