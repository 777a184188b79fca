// Stand-in for the Unity engine's audio module: the machine's microphones (none on the stand-in).
namespace UnityEngine
{
    public static class Microphone
    {
        /// <summary>The names of the recording devices; the stand-in machine has none.</summary>
        public static string[] devices => new string[0];
    }
}
