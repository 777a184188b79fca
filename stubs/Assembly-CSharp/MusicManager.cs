// Stand-in for the game's own classes (Assembly-CSharp): the music player.
using System.Runtime.CompilerServices;
using UnityEngine;

public class MusicManager : MonoBehaviour
{
    public static MusicManager main;
    public float cutsceneVolMult = 1f;

    void Awake() { main = this; }


    public void StopSong() { }

    public bool specialLoop;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlaySong(AudioClip song) { }

    public System.Collections.IEnumerator EscapeMusic() { yield break; }
}
