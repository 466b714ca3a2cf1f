// More of the plain game stand-in: the start-up menu that loads a world, profiles and worlds,
// the HUD, and the world objects (trees, rocks, locations, spawners) the self-test looks for.
// None of these do more than the plug-in's code needs to run.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public static class ZDOVars
{
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
}

public class HitData { public float m_damage; }

public static class FileHelpers
{
    public enum FileSource { Local, Cloud }
}

public class PlayerProfile
{
    public string m_filename;
    public string m_name = "";
    public bool m_firstSpawn = true;
    public PlayerProfile(string filename, FileHelpers.FileSource source) { m_filename = filename; }
    public void SetName(string name) => m_name = name;
    public bool Save() => true;
}

public class World
{
    static readonly Dictionary<string, World> Saved = new Dictionary<string, World>();
    public string m_name;
    public string m_seedName;
    public FileHelpers.FileSource m_fileSource;
    public World(string name, string seed) { m_name = name; m_seedName = seed; }
    public static World GetCreateWorld(string name, FileHelpers.FileSource source) =>
        Saved.TryGetValue(name, out var w) ? w : new World(name, "stand-in");
    public void SaveWorldFWLData(DateTime when) => Saved[m_name] = this;
}

public class ServerJoinDataDedicated { public string m_address; public ServerJoinDataDedicated(string address) { m_address = address; } }
public class ServerJoinData { public ServerJoinDataDedicated m_dedicated; public ServerJoinData(ServerJoinDataDedicated d) { m_dedicated = d; } }

/// <summary>The main menu. Its scene holds the prefabs and the item database; TransitionToMainScene loads the world.</summary>
public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance { get; private set; }
    public World m_world;
    public bool m_startingWorld;
    ServerJoinData m_join;

    void Awake()
    {
        instance = this;
        gameObject.AddComponent<ZNetScene>();
        gameObject.AddComponent<ObjectDB>();
    }
    void OnDestroy() { if (instance == this) instance = null; }

    public void SetServerToJoin(ServerJoinData data) => m_join = data;
    /// <summary>There is no network here: joining loads the world locally.</summary>
    public void JoinServer() => TransitionToMainScene();

    /// <summary>Loads the main scene: network, ground, sky, HUD and chat, the game, and the player at the spawn.</summary>
    public void TransitionToMainScene()
    {
        var main = new GameObject("_GameMain");
        main.AddComponent<ZNet>();
        main.AddComponent<ZoneSystem>();
        main.AddComponent<EnvMan>();
        main.AddComponent<MessageHud>();
        main.AddComponent<Chat>();
        main.AddComponent<Hud>();
        main.AddComponent<ClutterSystem>();
        main.AddComponent<GameCamera>();
        main.AddComponent<SpawnSystem>();
        var cam = new GameObject("Main Camera");
        Camera.main = cam.AddComponent<Camera>();
        var ground = new GameObject("Heightmap");
        ground.AddComponent<Heightmap>();
        main.AddComponent<Game>();
        var player = new GameObject("Player");
        player.layer = LayerMask.NameToLayer("character");
        player.transform.position = new Vector3(0f, WorldGenerator.instance.GetHeight(0f, 0f), 0f);
        player.AddComponent<Player>();
        cam.transform.SetParent(player.transform, false);
        cam.transform.localPosition = new Vector3(0f, 1.8f, -3f);
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance { get; private set; }
    public bool m_userHidden;
    void Awake() { instance = this; }
}

public class ClutterSystem : MonoBehaviour
{
    public static ClutterSystem instance { get; private set; }
    void Awake() { instance = this; }
    public void ClearAll() { }
}

public class SpawnSystem : MonoBehaviour
{
    void Update() => UpdateSpawning();
    /// <summary>Nothing spawns in the stand-in world.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateSpawning() { }
}

public class Location : MonoBehaviour
{
    public float m_exteriorRadius = 20f;
    public bool m_noBuild = true;
    static readonly List<Location> All = new List<Location>();
    void OnEnable() => All.Add(this);
    void OnDisable() => All.Remove(this);
    public static bool IsInsideNoBuildLocation(Vector3 p) =>
        All.Exists(l => l.m_noBuild && Utils.DistanceXZ(l.transform.position, p) < l.m_exteriorRadius);
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    /// <summary>The buildable pieces by category, as the build menu shows them.</summary>
    public List<List<Piece>> m_availablePieces = new List<List<Piece>> { new List<Piece>() };
}

public class TimedDestruction : MonoBehaviour { public float m_timeout = 1f; }
public class TreeBase : MonoBehaviour { }
public class TreeLog : MonoBehaviour { }
public class MineRock : MonoBehaviour { }
public class MineRock5 : MonoBehaviour { }
public class Destructible : MonoBehaviour { }
public class Pickable : MonoBehaviour { }
public class ItemStand : MonoBehaviour { }
