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

    /// <summary>
    /// Builds the song list from the player's music folder (Music in the save folder): a clip per file in name order, named
    /// after it (its bytes taken as 16-bit stereo samples), shown in the dropdown.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateList()
    {
        clips = new List<AudioClip>();
        dropdownList = new List<TMP_Dropdown.OptionData>();
        string folder = System.IO.Path.Combine(Application.persistentDataPath, "Music");
        string[] files = System.IO.Directory.Exists(folder) ? System.IO.Directory.GetFiles(folder) : new string[0];
        System.Array.Sort(files, System.StringComparer.Ordinal);
        foreach (string file in files)
        {
            string name = System.IO.Path.GetFileNameWithoutExtension(file);
            clips.Add(AudioClip.Create(name, (int)(new System.IO.FileInfo(file).Length / 4), 2, 44100, false));
            dropdownList.Add(new TMP_Dropdown.OptionData(name));
        }
        if (dropdown == null) return;
        dropdown.ClearOptions();
        dropdown.AddOptions(dropdownList);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Play()
    {
        if (clips != null && dropdown != null && dropdown.value >= 0 && dropdown.value < clips.Count) playing = clips[dropdown.value];
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Exit() { gameObject.SetActive(false); }
}
