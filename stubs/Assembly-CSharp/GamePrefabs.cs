// Stand-in for the game's prefabs in its Resources (what the game's build holds): the world's buildings that
// host/ places through Utils.Create (a trader, traps, a landmine, the blue heart, crystals, a turret, a drone, a piston, a guard, a crystal enemy, a spider) and the items a trader stocks.
using UnityEngine;
using UnityEngine.Rendering.Universal;

public static class GamePrefabs
{
    /// <summary>Makes the prefabs loadable under their ids (the game loads them from its Resources).</summary>
    public static void Register()
    {
        Building("trader", 300f, go => go.AddComponent<TraderScript>());
        Building("beartrap", 100f, go => go.AddComponent<BearTrap>());
        Building("coil", 100f, go => go.AddComponent<CoilScript>());
        // A landmine, with the sprite it shows once pressed.
        Building("landmine", 100f, go => go.AddComponent<MineScript>().pressedSprite = CharacterParts.StockSprite("minePressed"));
        Building("blueheart", 100f, go => go.AddComponent<BlueHeart>());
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
        // A crystal (its effects, colour and light rolled when the world's generation finishes).
        Building("crystal", 100f, go => { go.AddComponent<Light2D>(); go.AddComponent<CrystalBehaviour>(); });
        // A ceiling turret that sees still bodies too: its upper gun turns, the barrel below it recoils.
        Building("ceilingturret", 100f, go =>
        {
            var upper = new GameObject("UpperGun");
            upper.transform.SetParent(go.transform, false);
            new GameObject("LowerGun").transform.SetParent(upper.transform, false);
            go.AddComponent<AudioSource>();
            go.AddComponent<CeilingTurret>().alwaysSee = true;
        });
        // A laser drone hidden in the wall until a body comes near, its barrel in front; the frost line its shot leaves.
        Building("laserdrone", 100f, go =>
        {
            new GameObject("Barrel").transform.SetParent(go.transform, false);
            go.AddComponent<Rigidbody2D>();
            go.AddComponent<LaserDroneScript>().hidden = true;
        });
        // A piston in the floor: its valve (first child) pushes up, the area over it (second child) sees a body standing there.
        Building("piston", 100f, go =>
        {
            var valve = new GameObject("Valve");
            valve.transform.SetParent(go.transform, false);
            valve.AddComponent<Rigidbody2D>().isKinematic = true;
            valve.AddComponent<BoxCollider2D>();
            var over = new GameObject("Overlap");
            over.transform.SetParent(go.transform, false);
            over.transform.localPosition = Vector2.up;
            over.AddComponent<BoxCollider2D>().isTrigger = true;
            go.AddComponent<PistonScript>();
        });
        // A guard of the lab's escape, as its spawner sends it out.
        Building("guard", 100f, go => go.AddComponent<GuardScript>());
        // The crystal enemy: a floating crystal that hunts a body and lunges at it, its aim line drawn by its line renderer.
        Building("crystalenemy", 450f, go =>
        {
            go.AddComponent<Rigidbody2D>().gravityScale = 0f;
            go.AddComponent<AudioSource>();
            go.AddComponent<LineRenderer>().positionCount = 2;
            go.AddComponent<CrystalEnemy>();
        });
        // A spider: a creature with a body of its own.
        Building("spider", 250f, go => { go.AddComponent<Rigidbody2D>(); go.AddComponent<SpiderHandler>(); });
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
