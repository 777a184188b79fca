// Stand-in for the Unity engine's audio module: clips are names; nothing is heard.
namespace UnityEngine
{
    public class AudioClip : Object
    {
    }
}
