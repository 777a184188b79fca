// Stand-in for the game's own classes (Assembly-CSharp): the liquids and their effects on a body.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class Liquids
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void HighGradeStimulantStep(Limb limb) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void LowGradeStimulantStep(Limb limb) { }
}
