/*
 * Resolves the container recorded on a SyncInfo, either as a NetBody or as another SyncInfo
 * registered under the same net id. A target whose version differs from the stored container_ver
 * is treated as not found.
 */
using LiteEntitySystem.Internal;

namespace Together
{
    internal static class ContainerLink
    {
        /// <summary>
        /// Returns 0 when the body or its syncBody is missing.
        /// </summary>
        internal static byte VersionOf(NetBody body)
            => body == null || body.syncBody == null ? (byte)0 : body.syncBody.Version;

        internal static bool TryBody(SyncInfo item, out NetBody body)
        {
            body = null;
            if (item == null) return false;

            ushort id = item.container_netId.Value.id;
            // An id of 0 means no container, so no lookup is made.
            if (id == 0) return false;
            if (!NetBody.TryGetNetBodyFromId(new knetid(id), out body)) return false;
            if (body == null || body.syncBody == null) return false;

            if (body.syncBody.Version != item.container_ver.Value)
            {
                // The out value is cleared before a version mismatch is reported.
                body = null;
                return false;
            }
            return true;
        }

        internal static bool TryBag(SyncInfo item, out SyncInfo bag)
        {
            bag = null;
            if (item == null) return false;

            ushort id = item.container_netId.Value.id;
            if (id == 0) return false;
            if (!NetObjectRegistry.TryGetSyncInfo(new knetid(id), out bag)) return false;
            // A registered entry with no game object counts as not found.
            if (bag == null || bag.go == null) return false;

            if (bag.Version != item.container_ver.Value)
            {
                bag = null;
                return false;
            }
            return true;
        }
    }
}
