// Stand-in for the game's own classes (Assembly-CSharp): the MP3 player's song menu (the player's own songs).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class MP3Menu : MonoBehaviour
{
    /// <summary>The songs found, in the dropdown's order; null until the list is built.</summary>
    public static List<AudioClip> clips;
    public static List<TMP_Dropdown.OptionData> dropdownList;

    public TMP_Dropdown dropdown;
    public AudioClip playing;

    /// <summary>Opened by using an MP3 player item.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Open(Item mp3player)
    {
        gameObject.SetActive(true);
        UpdateList();
    }

    /// <summary>Builds the song list from the player's music folder.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateList()
    {
        clips = new List<AudioClip>();
        dropdownList = new List<TMP_Dropdown.OptionData>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Play()
    {
        if (clips != null && dropdown != null && dropdown.value >= 0 && dropdown.value < clips.Count) playing = clips[dropdown.value];
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Exit() { gameObject.SetActive(false); }
}
