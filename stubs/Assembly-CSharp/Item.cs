// Stand-in for the game's own classes (Assembly-CSharp): items and containers.
using UnityEngine;

public class Item : MonoBehaviour
{
    public string id = "";
}

public class Container : MonoBehaviour
{
}
