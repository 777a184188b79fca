using UnityEngine;

namespace Together;

public static class TrackerExtensions
{
    /// <summary>The network tracker on the component's object, when it is registered.</summary>
    public static bool TryGetTracker(this Component component, out SyncInfoGameObjectTracker tracker)
    {
        tracker = null;
        return component != null && component.TryGetComponent(out tracker) && tracker != null;
    }
}
