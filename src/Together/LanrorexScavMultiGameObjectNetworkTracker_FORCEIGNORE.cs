using UnityEngine;

namespace Together;

/// <summary>
/// Marks an object the network registry must leave alone (a crystal's local child objects, such as its
/// light and effect holders), so it is never registered or synced on its own.
/// </summary>
public class LanrorexScavMultiGameObjectNetworkTracker_FORCEIGNORE : MonoBehaviour
{
}
