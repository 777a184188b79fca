using UnityEngine;

namespace Together;

/// <summary>
/// Marks a building that late joiners should keep.
/// </summary>
internal sealed class KeepForJoiners : MonoBehaviour
{
}
