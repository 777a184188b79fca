using System.Collections.Generic;
using UnityEngine;

namespace Together
{
    /// <summary>
    /// Buildings the world generator places as parts of a bigger object share their ids (or have none), so the
    /// id alone does not say which prefab a client must make. Each such part is kept under a "KMPSR_" key that
    /// becomes its synced id; clients make the object from the table or, failing that, from the plain id.
    /// </summary>
    public static class ScavMPBuildingSynchronizer
    {
        public const string Prefix = "KMPSR_";
        public static readonly Dictionary<string, GameObject> known_entities_with_nonunique_id = new Dictionary<string, GameObject>();

        public static void RegisterNonUniqueIdBg(Transform t, bool overwrite)
        {
            if (t == null || !t.TryGetComponent(out BuildingEntity b)) return;
            if (!string.IsNullOrEmpty(b.id) && b.id.StartsWith(Prefix)) return;
            string key = Prefix + (string.IsNullOrEmpty(b.id) ? t.name : b.id);
            if (overwrite || !known_entities_with_nonunique_id.ContainsKey(key)) known_entities_with_nonunique_id[key] = t.gameObject;
            b.id = key;
        }
    }
}
