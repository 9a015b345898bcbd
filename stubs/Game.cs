// Stand-in for the game the plugin runs in: plain classes and fields that the host sets, no game rules.
using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;

public sealed class LevelPoint : MonoBehaviour { }

public sealed class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated;
    public List<LevelPoint> LevelPathPoints = new List<LevelPoint>();
    public LevelPoint LevelPathTruck;
}

public sealed class LevelValuables : UnityEngine.Object
{
    public List<GameObject> tiny = new List<GameObject>();
    public List<GameObject> small = new List<GameObject>();
}

public sealed class Level : UnityEngine.Object
{
    public List<LevelValuables> ValuablePresets = new List<LevelValuables>();
}

public sealed class RunManager : MonoBehaviour
{
    public static RunManager instance;
    public Level levelCurrent;
}

public sealed class GameDirector : MonoBehaviour
{
    public enum gameState { Load, Main }
    public static GameDirector instance;
    public gameState currentState;
}

public sealed class PlayerAvatar : MonoBehaviour
{
    public PhotonView photonView;
}

public sealed class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
}

public enum InputKey { Interact }

public static class SemiFunc
{
    private static readonly Dictionary<InputKey, int> pressedFrame = new Dictionary<InputKey, int>();
    /// <summary>Set by the host while the run is in a level, not the lobby or the shop.</summary>
    public static bool InLevel;

    public static bool RunIsLevel() => InLevel;
    public static List<PlayerAvatar> PlayerGetList() => UnityEngine.Object.FindObjectsOfType<PlayerAvatar>().ToList();
    public static void UIFocusText(string message, Color mainColor, Color flashColor, float time) => Console.WriteLine("[Prompt] " + message);
    public static bool InputDown(InputKey key) => pressedFrame.TryGetValue(key, out int frame) && frame == Time.frameCount;

    /// <summary>The host's part: the key is down in the next frame step.</summary>
    public static void Press(InputKey key) => pressedFrame[key] = Time.frameCount + 1;
}

/// <summary>Prints what the plugin set when it starts, so a run shows the effect.</summary>
public sealed class ParticlePrefabExplosion : MonoBehaviour
{
    private float explosionSize = 1f;
    private int explosionDamage = 0;
    private int explosionDamageEnemy = 0;
    private float forceMultiplier = 1f;

    private void Start()
    {
        bool silent = gameObject.GetComponentsInChildren<AudioSource>(true).All(a => a.mute);
        Console.WriteLine($"[Explosion] size {explosionSize}, damage {explosionDamage}, enemy damage {explosionDamageEnemy}, force {forceMultiplier}{(silent ? ", silent" : "")}");
    }
}
