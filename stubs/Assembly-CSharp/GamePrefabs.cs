// Stand-in for the game's prefabs in its Resources (what the game's build holds): the world's buildings that
// host/ places through Utils.Create (a trader, traps, crystals, a turret, a drone) and the items a trader stocks.
using UnityEngine;
using UnityEngine.Rendering.Universal;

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
        // A crystal (its effects, colour and light rolled when the world's generation finishes).
        Building("crystal", 100f);
        Add<Light2D>("crystal");
        Add<CrystalBehaviour>("crystal");
        // A ceiling turret that sees still bodies too: its upper gun turns, the barrel below it recoils.
        var turret = new GameObject("ceilingturret");
        var upper = new GameObject("UpperGun");
        upper.transform.SetParent(turret.transform, false);
        new GameObject("LowerGun").transform.SetParent(upper.transform, false);
        Building(turret, "ceilingturret", 100f);
        Add<AudioSource>("ceilingturret");
        Add<CeilingTurret>("ceilingturret").alwaysSee = true;
        // A laser drone hidden in the wall until a body comes near, its barrel in front; the frost line its shot leaves.
        var drone = new GameObject("laserdrone");
        new GameObject("Barrel").transform.SetParent(drone.transform, false);
        Building(drone, "laserdrone", 100f);
        Add<Rigidbody2D>("laserdrone");
        Add<LaserDroneScript>("laserdrone").hidden = true;
        var line = new GameObject("DroneCryoLine");
        line.AddComponent<LineRenderer>().positionCount = 2;
        Resources.Register("Special/DroneCryoLine", line);
        foreach (string id in new[] { "bandage", "painkillers", "water", "flashlight", "rope", "splint" })
        {
            var item = new GameObject(id);
            item.AddComponent<Item>().id = id;
            item.AddComponent<BoxCollider2D>();
            Resources.Register(id, item);
        }
    }

    static T Add<T>(string id) where T : Component => Resources.Load<GameObject>(id).AddComponent<T>();

    static GameObject Building(string id, float health) => Building(new GameObject(id), id, health);

    static GameObject Building(GameObject go, string id, float health)
    {
        BuildingEntity build = go.AddComponent<BuildingEntity>();
        build.id = id;
        build.health = health;
        go.AddComponent<SpriteRenderer>();
        go.AddComponent<BoxCollider2D>();
        Resources.Register(id, go);
        return go;
    }
}
