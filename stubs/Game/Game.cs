// A plain stand-in for the game that loads the plug-in: its classes with just the members the
// plug-in calls. Network objects keep their data in a local ZDO, the sky turns with a simple sun
// and moon, the ground is a height grid that terrain operations really level and smooth, and the
// player places pieces and interacts as the game's placement and use paths do. Methods that the
// plug-in patches are marked NoInlining so Harmony's patches take effect. Nothing is drawn or
// sent over a network.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Jotunn.Managers;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>The game's hash of a string, the same on every machine.</summary>
    public static int GetStableHashCode(this string s)
    {
        unchecked
        {
            int a = 5381, b = a;
            for (int i = 0; i < s.Length && s[i] != '\0'; i += 2)
            {
                a = ((a << 5) + a) ^ s[i];
                if (i == s.Length - 1 || s[i + 1] == '\0') break;
                b = ((b << 5) + b) ^ s[i + 1];
            }
            return a + b * 1566083941;
        }
    }
}

public static class Utils
{
    public static Camera GetMainCamera() => Camera.main;
    public static float DistanceXZ(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).magnitude;
    public static string GetPrefabName(GameObject go)
    {
        string n = go.name;
        int i = n.IndexOf("(Clone)", StringComparison.Ordinal);
        return i >= 0 ? n.Substring(0, i) : n;
    }
    public static string SaveDataPath { get; private set; } = System.IO.Path.GetTempPath();
    public static void SetSaveDataPath(string path) => SaveDataPath = path;
}

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

// ---- network objects

public class ZDO
{
    readonly Dictionary<int, float> _floats = new Dictionary<int, float>();
    readonly Dictionary<int, int> _ints = new Dictionary<int, int>();
    readonly Dictionary<int, long> _longs = new Dictionary<int, long>();
    readonly Dictionary<int, Vector3> _vecs = new Dictionary<int, Vector3>();
    readonly Dictionary<int, string> _strings = new Dictionary<int, string>();
    public long m_owner;
    public void SetOwner(long owner) => m_owner = owner;
    public float GetFloat(int key, float dflt = 0f) => _floats.TryGetValue(key, out var v) ? v : dflt;
    public int GetInt(int key, int dflt = 0) => _ints.TryGetValue(key, out var v) ? v : dflt;
    public long GetLong(int key, long dflt = 0) => _longs.TryGetValue(key, out var v) ? v : dflt;
    public bool GetBool(int key, bool dflt = false) => _ints.TryGetValue(key, out var v) ? v != 0 : dflt;
    public Vector3 GetVec3(int key, Vector3 dflt) => _vecs.TryGetValue(key, out var v) ? v : dflt;
    public string GetString(int key, string dflt = "") => _strings.TryGetValue(key, out var v) ? v : dflt;
    public void Set(int key, float v) => _floats[key] = v;
    public void Set(int key, int v, bool okForNotOwner = false) => _ints[key] = v;
    public void Set(int key, long v) => _longs[key] = v;
    public void Set(int key, bool v) => _ints[key] = v ? 1 : 0;
    public void Set(int key, Vector3 v) => _vecs[key] = v;
    public void Set(int key, string v) => _strings[key] = v;
}

public class ZNetView : MonoBehaviour
{
    ZDO m_zdo;
    /// <summary>Set while a placement ghost is made: its network objects get no ZDO.</summary>
    public static bool m_forceDisableInit;
    void Awake() { if (!m_forceDisableInit) m_zdo = new ZDO { m_owner = ZNet.LocalId }; }
    public bool IsValid() => m_zdo != null;
    void OnDestroy() { m_zdo = null; }
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => m_zdo != null && m_zdo.m_owner == ZNet.LocalId;
    public void ClaimOwnership() { if (m_zdo != null) m_zdo.m_owner = ZNet.LocalId; }
}

public class ZNet : MonoBehaviour
{
    internal const long LocalId = 1;
    public static ZNet instance { get; private set; }
    double m_netTime;
    void Awake() { instance = this; }
    void Update() { m_netTime += Time.deltaTime; }
    public double GetTimeSeconds() => m_netTime;
    /// <summary>
    /// Always true in this stub; the game answers by whether this instance is hosting the world.
    /// </summary>
    public bool IsServer() => true;
    /// <summary>
    /// Saving the world does nothing here, and neither does SetServer below; in the game these
    /// write the world and set up hosting.
    /// </summary>
    public void Save(bool sync, bool saveOtherPlayerProfiles, bool waitForNextFrame) { }
    public static void SetServer(bool server, bool openServer, bool publicServer, string serverName, string password, World world) { }
    public static void ResetServerHost() { }
    /// <summary>The world clock, as the server sets it.</summary>
    public void SetNetTime(double seconds) { m_netTime = seconds; }
    void OnDestroy() { if (instance == this) instance = null; }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance { get; private set; }
    public List<GameObject> m_prefabs = new List<GameObject>();

    void Awake()
    {
        instance = this;
        m_prefabs.AddRange(Vanilla.Create());
        PrefabManager.RaiseVanillaPrefabsAvailable();
    }
    void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p != null && p.name == name);
    public void AddPrefab(GameObject prefab) { if (!m_prefabs.Contains(prefab)) m_prefabs.Add(prefab); }
    public void Destroy(GameObject go) => UnityEngine.Object.Destroy(go);
}

public static class ZInput
{
    static readonly HashSet<string> Held = new HashSet<string>();
    static float _scroll;

    /// <summary>What the player presses and scrolls this frame, as the input device would report.</summary>
    public static void SetButton(string name, bool held) { if (held) Held.Add(name); else Held.Remove(name); }
    public static void SetMouseScrollWheel(float value) => _scroll = value;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButton(string name) => Held.Contains(name);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonDown(string name) => false;
    public static float GetMouseScrollWheel() => Internal_GetMouseScrollWheel();

    [MethodImpl(MethodImplOptions.NoInlining)]
    static float Internal_GetMouseScrollWheel() => _scroll;
}

// ---- items, pieces, recipes

public enum PieceCategory { Misc = 0, Crafting = 1, BuildingWorkbench = 2, BuildingStonecutter = 3, Furniture = 4, All = 100 }

public class Piece : MonoBehaviour
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel;
        public bool m_recover = true;
    }

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public bool m_enabled = true;
    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;
    public bool m_groundOnly;
    public bool m_noInWater;
    public bool m_canBeRemoved = true;
    public bool m_canRotate = true;
    public int m_comfort;
    public bool m_noClipping;
    public bool m_clipEverything;
    public bool m_notOnTiltingSurface;
    public float m_extraPlacementDistance;
    public EffectList m_placeEffect = new EffectList();
    public long m_creator;

    /// <summary>The snap points: children tagged snappoint, in order.</summary>
    public void GetSnapPoints(List<Transform> points)
    {
        foreach (Transform t in transform)
            if (t.CompareTag("snappoint")) points.Add(t);
    }
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";

    /// <summary>
    /// The range is a fixed 20 units here, where the game uses each station's own build range;
    /// stations come from FindObjectsOfType, so only active ones are found.
    /// </summary>
    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point) =>
        FindObjectsOfType<CraftingStation>().FirstOrDefault(s => s.m_name == name && Vector3.Distance(s.transform.position, point) < 20f);
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public int m_minStationLevel = 1;
    public CraftingStation m_craftingStation;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class ItemData
    {
        public enum ItemType { None = 0, Material = 1, Consumable = 2, OneHandedWeapon = 3, Misc = 16, Trophy = 13, Utility = 18 }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Material;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public bool m_useDurability;
            public bool m_teleportable = true;
            public int m_value;
            public bool m_questItem;
            public PieceTable m_buildPieces;
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public Vector2i m_gridPos;
        public int m_quality = 1;
        public GameObject m_dropPrefab;
    }

    public ItemData m_itemData = new ItemData();
    public string m_name => gameObject.name;
}

public class Inventory
{
    readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public ItemDrop.ItemData GetItem(string name) => m_inventory.FirstOrDefault(i => i.m_shared.m_name == name);
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    /// <summary>
    /// Quality and world level are ignored here, so every stack with the name counts, where the
    /// game can count a given quality only.
    /// </summary>
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true) => m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);
    /// <summary>
    /// Quality is ignored here as well; stacks with the name are drawn down in list order until the
    /// amount is taken.
    /// </summary>
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (var i in m_inventory.Where(i => i.m_shared.m_name == name).ToList())
        {
            int take = Math.Min(amount, i.m_stack);
            i.m_stack -= take; amount -= take;
            if (i.m_stack <= 0) m_inventory.Remove(i);
            if (amount <= 0) break;
        }
    }
    public void RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);

    /// <summary>An item of the named prefab, from the item database.</summary>
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool pickedUp = false, bool isNew = false)
    {
        // Quality, variant and crafter are dropped here; the new item takes only the prefab's
        // shared data and the stack.
        var prefab = ObjectDB.instance?.GetItemPrefab(name);
        return prefab == null ? null : AddItem(prefab, stack);
    }

    /// <summary>Puts one of the prefab's items into the inventory and returns it.</summary>
    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        var src = prefab.GetComponent<ItemDrop>().m_itemData;
        // Each call adds one new entry holding the whole amount, with no stack size limit, no
        // merging into existing stacks and no check for free room, all of which the game applies;
        // positions fill rows of eight by entry count.
        var item = new ItemDrop.ItemData { m_shared = src.m_shared, m_stack = amount, m_dropPrefab = prefab, m_gridPos = new Vector2i(m_inventory.Count % 8, m_inventory.Count / 8) };
        m_inventory.Add(item);
        return item;
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance { get; private set; }
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public Dictionary<int, TerrainOp> m_terrainOpsByHash = new Dictionary<int, TerrainOp>();
    readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    void Awake()
    {
        instance = this;
        if (ZNetScene.instance != null)
            m_items.AddRange(ZNetScene.instance.m_prefabs.Where(p => p.GetComponent<ItemDrop>() != null && !m_items.Contains(p)));
        UpdateRegisters();
        ItemManager.Instance.Register(this);
    }
    void OnDestroy() { if (instance == this) instance = null; }


    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (var item in m_items.Where(i => i != null)) m_itemByHash[item.name.GetStableHashCode()] = item;
    }

    public GameObject GetItemPrefab(string name) => m_itemByHash.TryGetValue(name.GetStableHashCode(), out var go) ? go : null;
    public Recipe GetRecipe(ItemDrop.ItemData item) =>
        item == null ? null : m_recipes.FirstOrDefault(r => r != null && r.m_item != null && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name);
}

public class EffectList
{
    /// <summary>Effects are not shown by the stand-in; the call returns the (no) objects it made.</summary>
    public GameObject[] Create(Vector3 pos, Quaternion rot, Transform parent = null, float scale = 1f, int variant = -1) => new GameObject[0];
}

// ---- wear

public class WearNTear : MonoBehaviour
{
    public enum MaterialType { Wood, Stone, Iron, HardWood, Marble, Ashstone, Ancient }
    static readonly int HealthKey = ZDOVars.s_health;

    public GameObject m_new, m_worn, m_broken, m_wet, m_snow, m_snowWorn, m_snowBroken;
    public float m_health = 100f;
    public Vector3 m_comOffset;
    public bool m_autoCreateFragments = true;
    public GameObject[] m_fragmentRoots;
    public MaterialType m_materialType = MaterialType.Stone;
    public ZNetView m_nview;
    /// <summary>Support from the ground: pieces stand on the ground here, so it is always full.</summary>
    public float m_support = 1500f;

    void Awake() { m_nview = GetComponent<ZNetView>(); }
    /// <summary>
    /// One fixed minimum for every material here; in the game the minimum support depends on the
    /// material type.
    /// </summary>
    public float GetMinSupport() => 10f;
    public void Highlight() { }
    /// <summary>Takes the piece down; dropping its resources is not modelled.</summary>
    public void Remove(bool repairMode = false) => Destroy(gameObject);
    void Start() { UpdateVisual(); }

    public float GetHealthPercentage() =>
        m_nview != null && m_nview.IsValid() ? Mathf.Clamp01(m_nview.GetZDO().GetFloat(HealthKey, m_health) / m_health) : 1f;

    /// <summary>Takes damage as a hit would; at no health left the piece is destroyed.</summary>
    public void ApplyDamage(float damage, HitData hitData = null)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        float health = m_nview.GetZDO().GetFloat(HealthKey, m_health) - damage;
        m_nview.GetZDO().Set(HealthKey, health);
        if (health <= 0f) { Destroy(gameObject); return; }
        UpdateVisual();
    }

    public void Repair()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(HealthKey, m_health);
        UpdateVisual();
    }

    void UpdateVisual()
    {
        float h = GetHealthPercentage();
        if (m_new != null) m_new.SetActive(h > 0.75f);
        if (m_worn != null) m_worn.SetActive(h > 0.25f && h <= 0.75f);
        if (m_broken != null) m_broken.SetActive(h <= 0.25f);
    }
}

public class PrivateArea : MonoBehaviour
{
    public static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public float m_radius = 10f;
    void OnEnable() => m_allAreas.Add(this);
    void OnDisable() => m_allAreas.Remove(this);
    bool m_enabled = true;
    public bool IsEnabled() => m_enabled;
    public void SetEnabled(bool enabled) => m_enabled = enabled;
    /// <summary>
    /// Always false, so no ward counts as the player's own, and CheckAccess below treats every
    /// enabled ward as blocking; the game lets a ward's owner and permitted players build inside
    /// it.
    /// </summary>
    public bool HaveLocalAccess() => false;

    /// <summary>False when the point (widened by radius) lies inside another player's ward.</summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false) =>
        !m_allAreas.Any(a => a.m_enabled && Utils.DistanceXZ(a.transform.position, point) < a.m_radius + radius);
}

// ---- characters

public class Character : MonoBehaviour
{
    static readonly List<Character> s_characters = new List<Character>();
    public static List<Character> GetAllCharacters() => s_characters;
    void OnEnable() => s_characters.Add(this);
    void OnDisable() => s_characters.Remove(this);
    public Vector3 m_moveDir;
    protected Vector3 m_velocity;
    protected bool m_dead;
    public bool IsDead() => m_dead;
    public Vector3 GetVelocity() => m_velocity;
    /// <summary>
    /// Fixed answers in this stub: always on the ground, never attached or teleporting, and
    /// standing on no ship; in the game these follow the character's state.
    /// </summary>
    public bool IsOnGround() => true;
    public bool IsAttached() => false;
    public Vector3 GetHeadPoint() => transform.position + Vector3.up * 1.8f;
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }
    public bool IsTeleporting() => false;
    public void SetWalk(bool walk) { }
    public Ship GetStandingOnShip() => null;
}

public class Humanoid : Character
{
    readonly Inventory m_inventory = new Inventory();
    protected GameObject m_hoveringObject;
    public Inventory GetInventory() => m_inventory;
    public GameObject GetHoverObject() => m_hoveringObject;
    public void DoInteractAnimation(GameObject target) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        // Nothing of the game's own use applies to the stand-in's items.
    }
}

public class Player : Humanoid
{
    public enum PlacementStatus { Valid, Invalid, BlockedbyPlayer, NoBuildZone, PrivateZone, MoreSpace, NoTeleportArea, ExtensionMissingStation, WrongBiome, NeedCultivated, NeedDirt, NotInDungeon, NoRayHits }
    public static Player m_localPlayer;
    public PlacementStatus m_placementStatus = PlacementStatus.Valid;
    public GameObject m_hovering;
    bool m_placeMode;
    public readonly HashSet<string> m_knownRecipes = new HashSet<string>();
    public readonly Dictionary<string, int> m_knownStations = new Dictionary<string, int>();
    public Rigidbody m_body;
    public Transform m_eye;
    public PieceTable m_buildPieces;
    public GameObject m_placementGhost;
    public int m_placeRotation;
    public int m_manualSnapPoint = -1;
    public float m_maxPlaceDistance = 8f;
    public bool m_noPlacementCost;
    Piece m_selected;
    Vector3 m_lookDir = Vector3.forward;
    ItemDrop.ItemData m_rightItem;
    bool m_godMode;
    readonly HashSet<string> m_knownMaterial = new HashSet<string>();

    void Awake()
    {
        m_localPlayer = this;
        m_eye = new GameObject("EyePos").transform;
        m_eye.SetParent(transform, false);
        m_eye.localPosition = new Vector3(0f, 1.6f, 0f);
        m_body = gameObject.AddComponent<Rigidbody>();
    }

    public void SetGodMode(bool on) => m_godMode = on;
    public void SetLookDir(Vector3 dir, float transitionTime = 0f) => m_lookDir = dir.normalized;
    public void UpdateEyeRotation() => m_eye.rotation = Quaternion.LookRotation(m_lookDir);
    public void AddKnownItem(ItemDrop.ItemData item) => m_knownMaterial.Add(item.m_shared.m_name);
    public ItemDrop.ItemData GetRightItem() => m_rightItem;
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        m_rightItem = item;
        m_placeMode = item?.m_shared.m_buildPieces != null;
        if (m_placeMode) m_buildPieces = item.m_shared.m_buildPieces;
        return true;
    }
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (m_rightItem != item) return;
        m_rightItem = null;
        m_placeMode = false;
        if (m_placementGhost != null) Destroy(m_placementGhost);
    }

    public bool SetSelectedPiece(Piece piece)
    {
        if (m_buildPieces == null || !m_buildPieces.m_pieces.Contains(piece.gameObject)) return false;
        m_selected = piece;
        SetupPlacementGhost();
        return true;
    }
    public Piece GetSelectedPiece() => m_selected;

    public void SetupPlacementGhost()
    {
        if (m_placementGhost != null) Destroy(m_placementGhost);
        m_placementGhost = null;
        if (m_selected == null) return;
        ZNetView.m_forceDisableInit = true;
        try { m_placementGhost = Instantiate(m_selected.gameObject); }
        finally { ZNetView.m_forceDisableInit = false; }
        m_placementGhost.name = m_selected.gameObject.name;
        m_placementGhost.SetActive(false);
    }

    /// <summary>Aims the ghost where the look ray meets the ground within reach.</summary>
    public void UpdatePlacementGhost(bool flashGuardStone)
    {
        if (m_placementGhost == null || m_selected == null) { m_placementStatus = PlacementStatus.Invalid; return; }
        float reach = m_maxPlaceDistance + m_selected.m_extraPlacementDistance;
        Vector3 from = m_eye.position;
        // Only the height grid stops the look ray here, sampled every 0.05 units; the game's
        // raycast also hits other pieces and snaps to snap points.
        for (float d = 0f; d <= reach; d += 0.05f)
        {
            Vector3 p = from + m_lookDir * d;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(p, out float g) && p.y <= g)
            {
                m_placementGhost.transform.position = new Vector3(p.x, g, p.z);
                m_placementGhost.transform.rotation = Quaternion.Euler(0f, 22.5f * m_placeRotation, 0f);
                m_placementGhost.SetActive(true);
                // Ward access is the only check here, so the status is Valid, PrivateZone,
                // NoRayHits or Invalid, never one of the other placement failures the game
                // reports.
                m_placementStatus = PrivateArea.CheckAccess(p, 0f, flashGuardStone) ? PlacementStatus.Valid : PlacementStatus.PrivateZone;
                return;
            }
        }
        m_placementGhost.SetActive(false);
        m_placementStatus = PlacementStatus.NoRayHits;
    }

    public bool TryPlacePiece(Piece piece)
    {
        UpdatePlacementGhost(false);
        if (m_placementStatus != PlacementStatus.Valid || !HaveRequirements(piece)) return false;
        if (!m_noPlacementCost && !m_godMode) ConsumeResources(piece.m_resources, 0);
        PlacePiece(piece, m_placementGhost.transform.position, m_placementGhost.transform.rotation);
        return true;
    }

    bool HaveRequirements(Piece piece) =>
        m_noPlacementCost || m_godMode || piece.m_resources.All(r => r.m_resItem == null || GetInventory().CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= r.m_amount);

    public void ConsumeResources(Piece.Requirement[] reqs, int qualityLevel, int itemQuality = -1)
    {
        foreach (var r in reqs)
            if (r.m_resItem != null) GetInventory().RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.m_amount);
    }

    public Piece GetHoveringPiece() => m_hovering != null ? m_hovering.GetComponentInParent<Piece>() : null;
    public void UpdateWearNTearHover() { }

    /// <summary>Takes down the hovered piece, if it may be removed.</summary>
    public bool RemovePiece()
    {
        var piece = GetHoveringPiece();
        if (piece == null || !piece.m_canBeRemoved) return false;
        var wnt = piece.GetComponent<WearNTear>();
        if (wnt != null) wnt.Remove(); else Destroy(piece.gameObject);
        return true;
    }

    public void Repair(ItemDrop.ItemData toolItem, Piece repairPiece)
    {
        var wnt = repairPiece != null ? repairPiece.GetComponent<WearNTear>() : null;
        if (wnt != null) wnt.Repair();
    }
    void OnDestroy() { if (m_localPlayer == this) m_localPlayer = null; }

    public bool InPlaceMode() => m_placeMode;
    public Ship GetControlledShip() => null;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) =>
        MessageHud.instance?.ShowMessage(type, msg);

    // A recipe or piece becomes known once its station and all its materials are; known ones stay known.
    bool Knows(Piece.Requirement[] reqs, CraftingStation station) =>
        (station == null || m_knownStations.ContainsKey(station.m_name))
        && reqs.All(r => r.m_resItem == null || m_knownMaterial.Contains(r.m_resItem.m_itemData.m_shared.m_name));

    public void UpdateKnownRecipesList()
    {
        if (ObjectDB.instance == null) return;
        foreach (var r in ObjectDB.instance.m_recipes)
            if (r != null && r.m_enabled && r.m_item != null && Knows(r.m_resources, r.m_craftingStation)) m_knownRecipes.Add(r.m_item.m_itemData.m_shared.m_name);
        foreach (var item in ObjectDB.instance.m_items)
            foreach (var go in item.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces?.m_pieces ?? new List<GameObject>())
                if (go.GetComponent<Piece>() is Piece p && p.m_enabled && Knows(p.m_resources, p.m_craftingStation)) m_knownRecipes.Add(p.m_name);
    }
    public bool IsRecipeKnown(string name) => m_knownRecipes.Contains(name);

    /// <summary>Fills the held tool's build menu with its enabled pieces that are known (all of them without placement cost).</summary>
    public void UpdateAvailablePiecesList()
    {
        if (m_buildPieces == null) return;
        m_buildPieces.m_availablePieces[0] = m_buildPieces.m_pieces.Select(go => go.GetComponent<Piece>())
            .Where(p => p != null && p.m_enabled && (m_noPlacementCost || m_knownRecipes.Contains(p.m_name))).ToList();
    }
    public List<Piece> GetBuildPieces() => m_buildPieces?.m_availablePieces[0];

    /// <summary>Builds a piece as the game's placement does: a networked copy of its prefab at the spot.</summary>
    public GameObject PlacePiece(Piece piece, Vector3 pos, Quaternion rot)
    {
        m_placeMode = false;
        // The copy keeps the prefab's m_creator; the game records the placing player as creator.
        var go = Instantiate(piece.gameObject, pos, rot);
        go.SetActive(true);
        piece.m_placeEffect?.Create(pos, rot);
        return go;
    }

    /// <summary>Looks at an object, as the crosshair would, so it becomes the hovered one.</summary>
    public void SetHover(GameObject go) { m_hovering = go; m_hoveringObject = go; }

    /// <summary>The use key on the hovered object: alt is the AltPlace modifier, hold a held key.</summary>
    public bool Interact(GameObject go, bool hold, bool alt)
    {
        var i = go != null ? go.GetComponentInParent<Interactable>() : null;
        return i != null && i.Interact(this, hold, alt);
    }

    public void SetMoving(Vector3 moveDir, Vector3 velocity) { m_moveDir = moveDir; m_velocity = velocity; }
}

public class Ship : MonoBehaviour
{
    public static Ship GetLocalShip() => null;
    public Rigidbody m_body;
    public bool IsPlayerInBoat(Player p) => false;
}

// ---- HUD, chat and menus

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance { get; private set; }
    /// <summary>What has been shown, newest last.</summary>
    public readonly List<string> m_shown = new List<string>();
    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }
    public void ShowMessage(MessageType type, string text) => m_shown.Add(text);
}

public class Chat : MonoBehaviour
{
    public static Chat instance { get; private set; }
    /// <summary>The speech bubbles shown, newest last.</summary>
    public readonly List<string> m_npcTexts = new List<string>();
    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }
    public bool HasFocus() => false;
    public void SetNpcText(GameObject talker, Vector3 offset, float cullDistance, float ttl, string topic, string text, bool large) =>
        m_npcTexts.Add(text);
}

/// <summary>
/// These four always report closed here, as chat reports no focus; in the game they follow the
/// menus the player has open.
/// </summary>
public static class InventoryGui { public static bool IsVisible() => false; }
public static class Menu { public static bool IsVisible() => false; }
public static class Minimap { public static bool IsOpen() => false; }
public static class Console { public static bool IsVisible() => false; }

public class Localization
{
    public static Localization instance { get; } = new Localization();
    string m_language = "English";
    static readonly Dictionary<string, string> Keys = new Dictionary<string, string>
    {
        { "KEY_Use", "E" }, { "KEY_AltPlace", "Shift" }
    };
    public string GetSelectedLanguage() => m_language;
    public void SetLanguage(string language) => m_language = language;

    /// <summary>Replaces each $token with its text in the selected language, falling back to English.</summary>
    public string Localize(string text)
    {
        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] != '$') { sb.Append(text[i]); continue; }
            int j = i + 1;
            while (j < text.Length && (char.IsLetterOrDigit(text[j]) || text[j] == '_')) j++;
            string token = text.Substring(i + 1, j - i - 1);
            string found = Keys.TryGetValue(token, out var k) ? k
                : LocalizationManager.Instance.Translate(m_language, token) ?? LocalizationManager.Instance.Translate("English", token);
            sb.Append(found ?? "[" + token + "]");
            i = j - 1;
        }
        return sb.ToString();
    }
}

public class Game : MonoBehaviour
{
    public static Game instance { get; private set; }
    void Awake() { instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start() { }

    /// <summary>
    /// Choosing and saving player profiles does nothing in this stub.
    /// </summary>
    public static void SetProfile(string filename, FileHelpers.FileSource source) { }
    public void SavePlayerProfile(bool setLogoutPoint, bool instant = false) { }
}
