// Stand-in for the game's prefabs in its Resources (what the game's build holds): the world's buildings that
// host/ places through Utils.Create (a trader, traps) and the items a trader stocks.
using UnityEngine;

public static class GamePrefabs
{
    /// <summary>Makes the prefabs loadable under their ids (the game loads them from its Resources).</summary>
    public static void Register()
    {
        Building("trader", 300f, go => go.AddComponent<TraderScript>());
        Building("beartrap", 100f, go => go.AddComponent<BearTrap>());
        Building("coil", 100f, go => go.AddComponent<CoilScript>());
        Building("fantrap", 100f, go =>
        {
            go.AddComponent<FanTrap>();
            foreach (string blade in new[] { "Fan1", "Fan2" })
            {
                var part = new GameObject(blade);
                part.transform.SetParent(go.transform, false);
                part.AddComponent<SpriteRenderer>();
            }
        });
        Building("radioactivebarrel", 100f, go => go.AddComponent<RadioactiveObject>().radAtZero = 10f);
        foreach (string id in new[] { "bandage", "painkillers", "water", "flashlight", "rope", "splint" })
        {
            var item = new GameObject(id);
            item.AddComponent<Item>().id = id;
            item.AddComponent<BoxCollider2D>();
            Resources.Register(id, item);
        }
    }

    static void Building(string id, float health, System.Action<GameObject> parts)
    {
        var go = new GameObject(id);
        BuildingEntity build = go.AddComponent<BuildingEntity>();
        build.id = id;
        build.health = health;
        go.AddComponent<SpriteRenderer>();
        go.AddComponent<BoxCollider2D>();
        parts(go);
        Resources.Register(id, go);
    }
}
