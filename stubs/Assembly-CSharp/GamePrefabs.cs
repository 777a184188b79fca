// Stand-in for the game's prefabs in its Resources (what the game's build holds): the world's buildings that
// host/ places through Utils.Create (a trader, traps) and the items a trader stocks.
using UnityEngine;

public static class GamePrefabs
{
    /// <summary>Makes the prefabs loadable under their ids (the game loads them from its Resources).</summary>
    public static void Register()
    {
        GameObject trader = Building("trader", 300f);
        trader.AddComponent<TraderScript>();
        Building("beartrap", 100f).AddComponent<BearTrap>();
        Building("fantrap", 100f).AddComponent<FanTrap>();
        Building("radioactivebarrel", 100f).AddComponent<RadioactiveObject>().radAtZero = 10f;
        foreach (string id in new[] { "bandage", "painkillers", "water", "flashlight", "rope", "splint" })
        {
            var item = new GameObject(id);
            item.AddComponent<Item>().id = id;
            item.AddComponent<BoxCollider2D>();
            Resources.Register(id, item);
        }
    }

    static GameObject Building(string id, float health)
    {
        var go = new GameObject(id);
        BuildingEntity build = go.AddComponent<BuildingEntity>();
        build.id = id;
        build.health = health;
        go.AddComponent<SpriteRenderer>();
        go.AddComponent<BoxCollider2D>();
        Resources.Register(id, go);
        return go;
    }
}
