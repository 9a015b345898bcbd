// The start: does the loader's and the game's part, offline, in the working folder.
using System;
using System.Linq;
using LordaRio;
using UnityEngine;

static class Program
{
    /// <summary>
    /// Builds a scene object with a LevelPoint at (x, 0, 0), so the ten path points below come out
    /// at x 0, 4, …, 36 and the truck at x -2.
    /// </summary>
    static LevelPoint Point(float x) { var p = new GameObject("Point").AddComponent<LevelPoint>(); p.transform.position = new Vector3(x, 0f, 0f); return p; }
    /// <summary>
    /// Resources.Add takes the object out of the scene, so the searches below never find the prefab
    /// itself; they only find copies made from it.
    /// </summary>
    static GameObject Prefab(string path, string name) { var go = new GameObject(name); Resources.Add(path, go); return go; }
    /// <summary>
    /// Steps the player loop in 0.1-second frames: 1 second gives 10 steps, 2.5 gives 25 and 0.1
    /// gives one.
    /// </summary>
    static void Frames(float seconds) { for (int i = 0; i < (int)Math.Round(seconds / 0.1f); i++) MonoBehaviour.Step(0.1f); }
    /// <summary>
    /// Only spawned copies count as loot: they carry the Rigidbody cloned from the prefab and keep
    /// its name, such as "Valuable Cup".
    /// </summary>
    static GameObject[] Loot() => UnityEngine.Object.FindObjectsOfType<Rigidbody>().Select(r => r.gameObject).Where(g => g.name.StartsWith("Valuable")).ToArray();

    static void Main()
    {
        // The game's part: a floor, a level along x with the truck at its start, the effect and loot prefabs.
        var floor = new GameObject("Floor").AddComponent<BoxCollider>();
        floor.size = new Vector3(100f, 1f, 100f);
        // A center of -0.5 with a height of 1 makes the box span y -1 to 0, so its top is the
        // ground the points stand on.
        floor.center = new Vector3(0f, -0.5f, 0f);
        var level = new GameObject("Level").AddComponent<LevelGenerator>();
        for (int i = 0; i < 10; i++) level.LevelPathPoints.Add(Point(i * 4f));
        level.LevelPathTruck = Point(-2f);
        level.Generated = true;
        LevelGenerator.Instance = level;
        var valuables = new LevelValuables();
        foreach (string name in new[] { "Valuable Cup", "Valuable Clock" })
            valuables.small.Add(Prefab("Valuables/" + name, name));
        // The Rigidbody goes on the prefabs before any copy is made, so every dropped copy carries
        // one and Loot can find it.
        valuables.small.ForEach(v => v.AddComponent<Rigidbody>());
        RunManager.instance = new GameObject("Run").AddComponent<RunManager>();
        RunManager.instance.levelCurrent = new Level { ValuablePresets = { valuables } };
        GameDirector.instance = new GameObject("Director").AddComponent<GameDirector>();
        GameDirector.instance.currentState = GameDirector.gameState.Main;
        SemiFunc.InLevel = true;
        var explosion = Prefab("Effects/Part Prefab Explosion", "Explosion");
        explosion.AddComponent<ParticlePrefabExplosion>();
        var sound = new GameObject("Sound");
        sound.AddComponent<AudioSource>();
        // The sound child sits at the explosion's origin; the explosion's Start reports itself
        // silent only when every AudioSource in it and its children is muted.
        sound.transform.SetParent(explosion.transform, false);
        PlayerController.instance = new GameObject("Player").AddComponent<PlayerController>();
        PlayerController.instance.transform.position = level.LevelPathTruck.transform.position;

        // The loader's part: the plugin reads BepInEx/config/<GUID>.cfg, or writes it with the defaults.
        new GameObject("BepInEx_Manager").AddComponent<LordaRioPlugin>();
        // Ten frames covers the spawning delay, which the tests place between 0.3 and 0.7 seconds
        // after load.
        Frames(1f);
        // The presents' ids stand in their names after "AlranixPresent_".
        var presents = UnityEngine.Object.FindObjectsOfType<Transform>().Where(t => t.gameObject.name.StartsWith("AlranixPresent_")).ToArray();
        Console.WriteLine($"{presents.Length} present(s) stand in the level:");
        // 15 is the length of "AlranixPresent_", so Substring leaves only the id.
        foreach (var p in presents) Console.WriteLine($"  {p.gameObject.name.Substring(15)} at {p.position}");

        // This throws if nothing spawned, so the run needs at least one present.
        Transform present = presents[0];
        // One unit off on x puts the player inside the two-unit range in which the tests have E
        // open a present.
        PlayerController.instance.transform.position = present.position + new Vector3(1f, 0f, 0f);
        Console.WriteLine($"The player walks to {present.gameObject.name.Substring(15)} and presses E.");
        Frames(0.1f);
        // Press marks the key down for the next frame only, so the first step of the Frames call
        // that follows is the one that delivers E.
        SemiFunc.Press(InputKey.Interact);
        // 25 frames is more than the two seconds after which the tests expect a present to
        // resolve.
        Frames(2.5f);
        Console.WriteLine(Loot().Length == 0 ? "It exploded." : $"It gave a treat and {Loot().Length} loot drop(s): {string.Join(", ", Loot().Select(g => g.name))}.");
        // A destroyed present converts to false under the stub's Unity rule, so this line tells
        // whether the present was opened.
        Console.WriteLine(present ? "The present is still there." : "The present is gone.");
    }
}
