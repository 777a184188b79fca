// Stand-in for the game's own classes (Assembly-CSharp): the tutorial, with its course picker.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public class TutorialHandler : MonoBehaviour
{
    public GameObject courseSelectScreen;
    /// <summary>The course running, or null while the picker shows.</summary>
    public Type currentCourse;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start()
    {
        if (courseSelectScreen != null) courseSelectScreen.SetActive(true);
    }

    public void StartCourse(Type course) { currentCourse = course; }
}

/// <summary>The tutorial's free-play course.</summary>
public class SandboxCourse { }
