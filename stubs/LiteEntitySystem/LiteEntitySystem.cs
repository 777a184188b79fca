// Replacement of the entity library LiteEntitySystem: only the members the mod calls, doing real replication
// over the mod's own transport.
namespace LiteEntitySystem
{
    /// <summary>Base of the server's and the client's entity managers.</summary>
    public abstract class EntityManager
    {
    }
}
