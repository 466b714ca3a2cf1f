// A plain stand-in for the game's world: the sky (environments, biomes, a sun and a moon that
// turn with the world clock), the ground (height grids that terrain operations level, smooth and
// pave) and the vanilla prefabs the plug-in clones. Values are the stand-in's own, chosen only so
// that the plug-in's code has a world to work on.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Builds a small world for the plug-in to run in. EnvMan keeps a few fixed environments and turns
/// one directional light with the world clock. Each Heightmap holds a height grid filled from
/// WorldGenerator.GetHeight, and each TerrainOp applies its settings once, through that map's
/// TerrainComp, to every Heightmap it reaches, then destroys itself. ZoneSystem reads ground height
/// back from those grids, and Vanilla builds inactive prefab copies under one hidden holder. EnvMan
/// and Heightmap each create the WorldGenerator if none exists yet, so either may wake first.
/// </summary>
[Serializable]
public class EnvSetup
{
    public string m_name = "";
    public float m_sunAngle = 45f;
    public bool m_alwaysDark;
    public float m_lightIntensityDay = 1.2f;
    public float m_lightIntensityNight = 0.2f;
    public bool m_isWet;
    public float m_fogDensityDay = 0.01f;
}

[Serializable]
public class EnvEntry
{
    public string m_environment = "";
    public EnvSetup m_env;
    public float m_weight = 1f;
}

[Serializable]
public class BiomeEnvSetup
{
    public string m_name = "";
    public Heightmap.Biome m_biome;
    public List<EnvEntry> m_environments = new List<EnvEntry>();
}

public class WorldGenerator
{
    public static WorldGenerator instance { get; set; }
    /// <summary>
    /// The point is ignored and every place is Meadows, whereas the game's generator picks the
    /// biome from the position.
    /// </summary>
    public Heightmap.Biome GetBiome(Vector3 point) => Heightmap.Biome.Meadows;
    /// <summary>The generated ground: gentle meadow hills some 30 m above the sea.</summary>
    public float GetHeight(float x, float z) => 30f + 1.2f * Mathf.Sin(x / 23f) + 0.9f * Mathf.Cos(z / 17f);
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance { get; private set; }
    public Light m_dirLight;
    public float m_smoothDayFraction;
    public long m_dayLengthSec = 1200;
    public bool m_debugTimeOfDay;
    public float m_debugTime = 0.5f;
    public string m_debugEnv = "";
    public List<EnvSetup> m_environments = new List<EnvSetup>();
    public List<BiomeEnvSetup> m_biomes = new List<BiomeEnvSetup>();
    /// <summary>
    /// The current environment stays Clear unless one is forced; nothing here moves through the
    /// biome's weighted entries over time as the game's EnvMan does.
    /// </summary>
    string m_currentEnv = "Clear";

    void Awake()
    {
        instance = this;
        m_environments.Add(new EnvSetup { m_name = "Clear" });
        m_environments.Add(new EnvSetup { m_name = "Rain", m_isWet = true, m_lightIntensityDay = 0.9f });
        m_environments.Add(new EnvSetup { m_name = "Darklands_dark", m_alwaysDark = true, m_lightIntensityDay = 0.05f });
        m_biomes.Add(new BiomeEnvSetup
        {
            m_name = "Meadows", m_biome = Heightmap.Biome.Meadows,
            m_environments = new List<EnvEntry> { new EnvEntry { m_environment = "Clear", m_weight = 5f }, new EnvEntry { m_environment = "Rain", m_weight = 1f } }
        });
        if (WorldGenerator.instance == null) WorldGenerator.instance = new WorldGenerator();
        var light = new GameObject("Directional Light");
        m_dirLight = light.AddComponent<Light>();
        Update();
    }
    void OnDestroy() { if (instance == this) instance = null; }

    public EnvSetup GetEnv(string name) => m_environments.FirstOrDefault(e => e.m_name == name);
    public EnvSetup GetCurrentEnvironment() => GetEnv(string.IsNullOrEmpty(m_debugEnv) ? m_currentEnv : m_debugEnv);
    public BiomeEnvSetup GetBiomeEnvSetup(Heightmap.Biome biome) => m_biomes.FirstOrDefault(b => b.m_biome == biome);
    public void SetForceEnvironment(string name) => m_debugEnv = name;

    public float GetDayFraction()
    {
        if (m_debugTimeOfDay) return m_debugTime;
        double t = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0;
        return (float)(t % m_dayLengthSec / m_dayLengthSec);
    }

    // The sun runs on a circle whose noon height is the environment's sun angle, rising in the
    // east (+X) and standing south (-Z) at noon. By night the moon stands opposite it.
    void Update()
    {
        m_smoothDayFraction = GetDayFraction();
        var env = GetCurrentEnvironment() ?? new EnvSetup();
        float h = (m_smoothDayFraction * 24f - 12f) * 15f * Mathf.Deg2Rad;
        float tilt = env.m_sunAngle * Mathf.Deg2Rad;
        Vector3 noon = new Vector3(0f, Mathf.Sin(tilt), -Mathf.Cos(tilt));
        Vector3 toSun = noon * Mathf.Cos(h) - Vector3.right * Mathf.Sin(h);
        bool night = m_smoothDayFraction < 0.25f || m_smoothDayFraction > 0.75f;
        Vector3 toward = night ? -toSun : toSun;
        m_dirLight.transform.rotation = Quaternion.LookRotation(-toward);
        m_dirLight.intensity = night ? env.m_lightIntensityNight : env.m_lightIntensityDay;
    }
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance { get; private set; }
    void Awake() { instance = this; }
}

// ---- the ground

public class Heightmap : MonoBehaviour
{
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }
    static readonly List<Heightmap> All = new List<Heightmap>();

    /// <summary>Cells along each side, and metres per cell; the grid is centred on the object.</summary>
    public int m_width = 64;
    public float m_scale = 1f;
    float[] m_heights;
    TerrainModifier.PaintType[] m_paint;
    TerrainComp m_compiler;

    void Awake()
    {
        m_heights = new float[(m_width + 1) * (m_width + 1)];
        m_paint = new TerrainModifier.PaintType[m_heights.Length];
        All.Add(this);
        if (WorldGenerator.instance == null) WorldGenerator.instance = new WorldGenerator();
        Shape(WorldGenerator.instance.GetHeight);
    }
    void OnDestroy() => All.Remove(this);

    public float Half => m_width * m_scale * 0.5f;
    Vector3 Corner => transform.position - new Vector3(Half, 0f, Half);

    public bool IsPointInside(Vector3 p, float radius = 0f) =>
        Mathf.Abs(p.x - transform.position.x) <= Half + radius && Mathf.Abs(p.z - transform.position.z) <= Half + radius;

    public static void FindHeightmap(Vector3 point, float radius, List<Heightmap> found)
    {
        foreach (var h in All) if (h.IsPointInside(point, radius)) found.Add(h);
    }
    public static Heightmap FindHeightmap(Vector3 point) => All.FirstOrDefault(h => h.IsPointInside(point));

    /// <summary>The world height of every grid point, taken from a function of x and z.</summary>
    public void Shape(Func<float, float, float> height)
    {
        for (int z = 0; z <= m_width; z++)
            for (int x = 0; x <= m_width; x++)
            {
                Vector3 p = Point(x, z);
                m_heights[z * (m_width + 1) + x] = height(p.x, p.z);
            }
    }

    internal Vector3 Point(int x, int z) => Corner + new Vector3(x * m_scale, 0f, z * m_scale);
    internal int Points => m_width + 1;
    internal float this[int x, int z] { get => m_heights[z * Points + x]; set => m_heights[z * Points + x] = value; }
    internal void Paint(int x, int z, TerrainModifier.PaintType t) => m_paint[z * Points + x] = t;
    public TerrainModifier.PaintType GetPaint(Vector3 p)
    {
        Vector3 l = p - Corner;
        return m_paint[Mathf.Clamp(Mathf.RoundToInt(l.z / m_scale), 0, m_width) * Points + Mathf.Clamp(Mathf.RoundToInt(l.x / m_scale), 0, m_width)];
    }

    public bool IsCleared(Vector3 p) => GetPaint(p) != TerrainModifier.PaintType.Dirt;

    public bool GetHeight(Vector3 p, out float height)
    {
        height = 0f;
        if (!IsPointInside(p)) return false;
        Vector3 l = p - Corner;
        float fx = Mathf.Clamp(l.x / m_scale, 0f, m_width), fz = Mathf.Clamp(l.z / m_scale, 0f, m_width);
        int x0 = Mathf.Min(Mathf.FloorToInt(fx), m_width - 1), z0 = Mathf.Min(Mathf.FloorToInt(fz), m_width - 1);
        float tx = fx - x0, tz = fz - z0;
        float a = Mathf.LerpUnclamped(this[x0, z0], this[x0 + 1, z0], tx);
        float b = Mathf.LerpUnclamped(this[x0, z0 + 1], this[x0 + 1, z0 + 1], tx);
        height = Mathf.LerpUnclamped(a, b, tz);
        return true;
    }

    public TerrainComp GetAndCreateTerrainCompiler()
    {
        if (m_compiler == null)
        {
            var go = new GameObject("_TerrainCompiler");
            go.transform.SetParent(transform, false);
            go.AddComponent<ZNetView>();
            m_compiler = go.AddComponent<TerrainComp>();
            m_compiler.m_hmap = this;
        }
        return m_compiler;
    }
}

public class TerrainComp : MonoBehaviour
{
    public ZNetView m_nview;
    public bool m_initialized;
    internal Heightmap m_hmap;
    public int m_operations;
    void Awake() { m_nview = GetComponent<ZNetView>(); m_initialized = true; }

    /// <summary>Changes the heights and paint of its heightmap around a spot.</summary>
    public void ApplyOperation(Vector3 at, TerrainOp.Settings s)
    {
        // Raise settings, paint strength, paint exponent and the paint height check are ignored in
        // this stub, unlike the game's terrain compiler, which also raises and lowers ground.
        m_operations++;
        float level = at.y + s.m_levelOffset;
        for (int z = 0; z < m_hmap.Points; z++)
            for (int x = 0; x < m_hmap.Points; x++)
            {
                Vector3 p = m_hmap.Point(x, z);
                float d = s.m_square ? Mathf.Max(Mathf.Abs(p.x - at.x), Mathf.Abs(p.z - at.z)) : Utils.DistanceXZ(p, at);
                if (s.m_level && d <= s.m_levelRadius) m_hmap[x, z] = level;
                if (s.m_smooth && d <= s.m_smoothRadius)
                    m_hmap[x, z] = Mathf.Lerp(m_hmap[x, z], level, Mathf.Pow(1f - d / s.m_smoothRadius, 1f / Mathf.Max(0.01f, s.m_smoothPower)));
                if (s.m_paintCleared && d <= s.m_paintRadius) m_hmap.Paint(x, z, s.m_paintType);
            }
    }
}

public static class TerrainModifier
{
    public enum PaintType { Dirt, Cultivate, Paved, Reset, ClearVegetation }
}

public class TerrainOp : MonoBehaviour
{
    [Serializable]
    public class Settings
    {
        public float m_levelOffset;
        public bool m_level;
        public float m_levelRadius = 2f;
        public bool m_square = true;
        public bool m_raise;
        public float m_raiseRadius = 2f;
        public float m_raisePower;
        public float m_raiseDelta;
        public bool m_smooth;
        public float m_smoothRadius = 2f;
        public float m_smoothPower = 3f;
        public bool m_paintCleared = true;
        public bool m_paintHeightCheck;
        public TerrainModifier.PaintType m_paintType;
        public float m_paintRadius = 2f;
        public float m_paintStrength = 1f;
        public float m_paintExp = 1f;
    }

    public Settings m_settings = new Settings();

    public float GetRadius()
    {
        float r = 0f;
        if (m_settings.m_level) r = Mathf.Max(r, m_settings.m_levelRadius);
        if (m_settings.m_smooth) r = Mathf.Max(r, m_settings.m_smoothRadius);
        if (m_settings.m_raise) r = Mathf.Max(r, m_settings.m_raiseRadius);
        if (m_settings.m_paintCleared) r = Mathf.Max(r, m_settings.m_paintRadius);
        return r;
    }

    // An op works once, where it is placed, then removes itself.
    void Awake()
    {
        var maps = new List<Heightmap>();
        Heightmap.FindHeightmap(transform.position, GetRadius(), maps);
        foreach (var h in maps) h.GetAndCreateTerrainCompiler().ApplyOperation(transform.position, m_settings);
        Destroy(gameObject);
    }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance { get; private set; }
    public float m_waterLevel = 10f;
    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    public bool GetGroundHeight(Vector3 p, out float height)
    {
        var h = Heightmap.FindHeightmap(p);
        height = 0f;
        return h != null && h.GetHeight(p, out height);
    }
    public float GetGroundHeight(Vector3 p) { GetGroundHeight(p, out float h); return h; }
}

// ---- the vanilla prefabs the plug-in clones or names

internal static class Vanilla
{
    static GameObject _holder;

    internal static List<GameObject> Create()
    {
        if (_holder == null) { _holder = new GameObject("_Vanilla"); _holder.SetActive(false); }
        var list = new List<GameObject>();
        foreach (var item in new[] { "Stone", "Bronze", "BlackMarble", "Grausten", "Wood", "Flint" })
            list.Add(Item(item, item.ToLowerInvariant(), false));
        list.Add(Item("BronzeNails", "bronzenails", true));
        var hammer = Item("Hammer", "hammer", false);
        hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = hammer.AddComponent<PieceTable>();
        list.Add(hammer);
        foreach (var (name, title) in new[] { ("piece_workbench", "$piece_workbench"), ("piece_stonecutter", "$piece_stonecutter"), ("forge", "$piece_forge") })
        {
            var station = Prefab(name);
            station.AddComponent<Piece>().m_name = title;
            station.AddComponent<CraftingStation>().m_name = title;
            list.Add(station);
        }
        var pillar = Prefab("stone_pillar");
        pillar.layer = LayerMask.NameToLayer("piece");
        pillar.AddComponent<ZNetView>();
        var piece = pillar.AddComponent<Piece>();
        piece.m_name = "$piece_stonepillar";
        piece.m_resources = new[] { new Piece.Requirement { m_resItem = list[0].GetComponent<ItemDrop>(), m_amount = 5 } };
        piece.m_craftingStation = list.First(p => p.name == "piece_stonecutter").GetComponent<CraftingStation>();
        var wear = pillar.AddComponent<WearNTear>();
        wear.m_health = 1500f;
        pillar.AddComponent<BoxCollider>().size = new Vector3(1f, 2f, 1f);
        foreach (var state in new[] { "new", "worn", "broken" })
        {
            var look = Mesh(state, "stone");
            look.transform.SetParent(pillar.transform, false);
            typeof(WearNTear).GetField("m_" + state).SetValue(wear, look);
        }
        list.Add(pillar);
        var ward = Prefab("guard_stone");
        ward.AddComponent<ZNetView>();
        ward.AddComponent<Piece>().m_name = "$piece_guardstone";
        ward.AddComponent<PrivateArea>();
        list.Add(ward);
        return list;
    }

    static GameObject Prefab(string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(_holder.transform, false);
        return go;
    }

    static GameObject Mesh(string name, string material)
    {
        var go = new GameObject(name);
        go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name };
        go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Custom/Piece")) { name = material };
        return go;
    }

    static GameObject Item(string name, string material, bool withMesh)
    {
        var go = Prefab(name);
        go.layer = LayerMask.NameToLayer("item");
        var drop = go.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared.m_name = "$item_" + name.ToLowerInvariant();
        drop.m_itemData.m_shared.m_maxStackSize = 50;
        drop.m_itemData.m_dropPrefab = go;
        go.AddComponent<BoxCollider>().size = new Vector3(0.2f, 0.2f, 0.2f);
        if (withMesh)
        {
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name };
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Custom/Piece")) { name = material };
        }
        return go;
    }
}
