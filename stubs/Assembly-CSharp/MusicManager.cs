// Stand-in for the game's own classes (Assembly-CSharp): the music player.
using System.Runtime.CompilerServices;
using UnityEngine;

public class MusicManager : MonoBehaviour
{
    public static MusicManager main;
    public float cutsceneVolMult = 1f;
    public string playing;

    void Awake() { main = this; }


    public void StopSong() { playing = null; }

    public bool specialLoop;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlaySong(AudioClip song) { playing = song != null ? song.name : null; }

    public System.Collections.IEnumerator EscapeMusic() { playing = "escape"; yield break; }
}
