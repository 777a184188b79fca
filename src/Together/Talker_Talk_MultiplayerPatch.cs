using System.Collections.Generic;

namespace Together;

/// <summary>A body's speech in a session.</summary>
public static class Talker_Talk_MultiplayerPatch
{
    /// <summary>Says one of the lines over the body even where the session would keep it quiet (an effect the host sent).</summary>
    public static void Force(Talker talker, List<string> lines, Limb limb, bool important, bool force)
    {
        if (talker == null || lines == null || lines.Count == 0) return;
        talker.Talk(lines, limb, important, force);
    }
}
