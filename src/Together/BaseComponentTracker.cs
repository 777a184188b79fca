using UnityEngine;

namespace Together;

/// <summary>
/// A tracker added beside one of the game's components: <see cref="og"/> is that component, taken on Awake.
/// </summary>
public abstract class BaseComponentTracker<T> : MonoBehaviour where T : Component
{
    public T og;

    private void Awake()
    {
        og = GetComponent<T>();
        TrackerAwake();
    }

    protected abstract void TrackerAwake();
}
