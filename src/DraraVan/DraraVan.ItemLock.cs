using UnityEngine;

namespace DraraVan
{
    // Marks an item whose rigidbody the host holds still (e.g. stuck in a wall): the client keeps it put too.
    public sealed class ItemLock : MonoBehaviour
    {
    }
}
