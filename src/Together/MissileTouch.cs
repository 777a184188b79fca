using UnityEngine;

namespace Together;

/// <summary>
/// Sits on a prop the host's telekinesis flings: its own contacts and trigger touches go to the crush
/// rules, so a body it hits takes the hit even when the body's own collision message never fires.
/// </summary>
internal sealed class MissileTouch : MonoBehaviour
{
    private void OnCollisionEnter2D(Collision2D collision)
    {
        PlayerCrush.NoteContact(collision, gameObject);
    }

    private void OnTriggerEnter2D(Collider2D other)
    {
        PlayerCrush.NoteTrigger(gameObject, other);
    }
}
