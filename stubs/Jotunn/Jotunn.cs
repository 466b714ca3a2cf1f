// A small working replacement for Jotunn, the modding library: its managers really register the
// prefabs, pieces, items and texts they are given, clone vanilla prefabs, and raise their events
// (vanilla prefabs available) when the game's stand-in reaches those points. GUI and icon
// rendering are plain: panels and texts are objects that hold their settings, icons are blank.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace BepInEx.Configuration
{
    /// <summary>How the configuration manager shows an entry; IsAdminOnly marks what the server synchronises.</summary>
    public class ConfigurationManagerAttributes
    {
        public bool? IsAdminOnly;
        public bool? Browsable;
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod, ClientMustHaveMod, ServerMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
        public NetworkCompatibilityAttribute(CompatibilityLevel level, VersionStrictness strictness)
        { EnforceModOnClients = level; EnforceSameVersion = strictness; }
    }

    public static class AssetUtils
    {
        /// <summary>Reads an 8-bit, non-interlaced PNG (grey, RGB, grey+alpha or RGBA) into the texture.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            try
            {
                if (data.Length < 8 || data[0] != 0x89 || data[1] != (byte)'P') return false;
                int pos = 8, w = 0, h = 0, type = 0;
                var idat = new MemoryStream();
                while (pos + 8 <= data.Length)
                {
                    int len = (data[pos] << 24) | (data[pos + 1] << 16) | (data[pos + 2] << 8) | data[pos + 3];
                    string kind = System.Text.Encoding.ASCII.GetString(data, pos + 4, 4);
                    int body = pos + 8;
                    if (kind == "IHDR")
                    {
                        w = (data[body] << 24) | (data[body + 1] << 16) | (data[body + 2] << 8) | data[body + 3];
                        h = (data[body + 4] << 24) | (data[body + 5] << 16) | (data[body + 6] << 8) | data[body + 7];
                        if (data[body + 8] != 8 || data[body + 12] != 0) return false;
                        type = data[body + 9];
                    }
                    else if (kind == "IDAT") idat.Write(data, body, len);
                    else if (kind == "IEND") break;
                    pos = body + len + 4;
                }
                int bpp = type == 0 ? 1 : type == 2 ? 3 : type == 4 ? 2 : type == 6 ? 4 : 0;
                if (bpp == 0 || w <= 0 || h <= 0) return false;
                idat.Position = 0;
                var raw = new MemoryStream();
                using (var z = new ZLibStream(idat, CompressionMode.Decompress)) z.CopyTo(raw);
                byte[] src = raw.ToArray();
                int stride = w * bpp;
                var cur = new byte[stride];
                var prev = new byte[stride];
                var px = new Color32[w * h];
                for (int y = 0; y < h; y++)
                {
                    int f = src[y * (stride + 1)];
                    Array.Copy(src, y * (stride + 1) + 1, cur, 0, stride);
                    for (int i = 0; i < stride; i++)
                    {
                        int a = i >= bpp ? cur[i - bpp] : 0, b = prev[i], c = i >= bpp ? prev[i - bpp] : 0;
                        int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
                        int add = f == 1 ? a : f == 2 ? b : f == 3 ? (a + b) / 2 : f == 4 ? (pa <= pb && pa <= pc ? a : pb <= pc ? b : c) : 0;
                        cur[i] = (byte)(cur[i] + add);
                    }
                    // PNG rows run top down, texture rows bottom up.
                    for (int x = 0; x < w; x++)
                    {
                        int o = x * bpp;
                        byte r = cur[o], g = bpp >= 3 ? cur[o + 1] : r, bl = bpp >= 3 ? cur[o + 2] : r;
                        byte al = bpp == 4 ? cur[o + 3] : bpp == 2 ? cur[o + 1] : (byte)255;
                        px[(h - 1 - y) * w + x] = new Color32(r, g, bl, al);
                    }
                    (cur, prev) = (prev, cur);
                }
                tex.Reinitialize(w, h);
                tex.SetPixels32(px);
                return true;
            }
            catch (Exception) { return false; }
        }
    }
}

namespace Jotunn.Configs
{
    public class RequirementConfig
    {
        public string Item { get; set; }
        public int Amount { get; set; } = 1;
        public int AmountPerLevel { get; set; }
        public bool Recover { get; set; }
        public RequirementConfig() { }
        public RequirementConfig(string item, int amount, int amountPerLevel = 0, bool recover = false)
        { Item = item; Amount = amount; AmountPerLevel = amountPerLevel; Recover = recover; }

        internal static Piece.Requirement[] Resolve(IEnumerable<RequirementConfig> reqs) =>
            reqs.Select(r => new Piece.Requirement
            {
                m_resItem = Managers.PrefabManager.Instance.GetPrefab(r.Item)?.GetComponent<ItemDrop>(),
                m_amount = r.Amount, m_amountPerLevel = r.AmountPerLevel, m_recover = r.Recover
            }).Where(r => r.m_resItem != null).ToArray();

        internal static CraftingStation Station(string name) =>
            string.IsNullOrEmpty(name) ? null : Managers.PrefabManager.Instance.GetPrefab(name)?.GetComponent<CraftingStation>();
    }

    public class PieceConfig
    {
        readonly List<RequirementConfig> _reqs = new List<RequirementConfig>();
        public string Name { get; set; }
        public string Description { get; set; }
        public string PieceTable { get; set; }
        public string Category { get; set; }
        public string CraftingStation { get; set; }
        public Sprite Icon { get; set; }
        public RequirementConfig[] Requirements => _reqs.ToArray();
        public void AddRequirement(RequirementConfig r) => _reqs.Add(r);

        internal void Apply(Piece p)
        {
            if (Name != null) p.m_name = Name;
            if (Description != null) p.m_description = Description;
            if (Icon != null) p.m_icon = Icon;
            if (Enum.TryParse(Category, out PieceCategory cat)) p.m_category = cat;
            p.m_resources = RequirementConfig.Resolve(_reqs);
            p.m_craftingStation = RequirementConfig.Station(CraftingStation);
        }
    }

    public class ItemConfig
    {
        readonly List<RequirementConfig> _reqs = new List<RequirementConfig>();
        public string Name { get; set; }
        public string Description { get; set; }
        public string CraftingStation { get; set; }
        public int MinStationLevel { get; set; } = 1;
        public int Amount { get; set; } = 1;
        public float Weight { get; set; } = -1f;
        public int StackSize { get; set; } = -1;
        public Sprite Icon { get; set; }
        public bool Enabled { get; set; } = true;
        public RequirementConfig[] Requirements => _reqs.ToArray();
        public void AddRequirement(RequirementConfig r) => _reqs.Add(r);

        internal void Apply(ItemDrop drop)
        {
            var s = drop.m_itemData.m_shared;
            if (Name != null) s.m_name = Name;
            if (Description != null) s.m_description = Description;
            if (Weight >= 0f) s.m_weight = Weight;
            if (StackSize > 0) s.m_maxStackSize = StackSize;
            if (Icon != null) s.m_icons = new[] { Icon };
        }

        internal Recipe MakeRecipe(ItemDrop drop)
        {
            var r = ScriptableObject.CreateInstance<Recipe>();
            r.name = "Recipe_" + drop.gameObject.name;
            r.m_item = drop;
            r.m_amount = Amount;
            r.m_enabled = Enabled;
            r.m_minStationLevel = MinStationLevel;
            r.m_resources = RequirementConfig.Resolve(_reqs);
            r.m_craftingStation = RequirementConfig.Station(CraftingStation);
            return r;
        }
    }
}

namespace Jotunn.Entities
{
    public class CustomPiece
    {
        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public string PieceTable { get; }
        public CustomPiece(string name, string baseName, PieceConfig config)
        {
            PiecePrefab = Managers.PrefabManager.Instance.CreateClonedPrefab(name, baseName);
            PieceTable = config.PieceTable;
            Piece = PiecePrefab?.GetComponent<Piece>();
            if (Piece != null) config.Apply(Piece);
        }
    }

    public class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public Recipe Recipe { get; internal set; }
        internal ItemConfig Config { get; }
        public CustomItem(string name, string baseName, ItemConfig config)
        {
            Config = config;
            ItemPrefab = Managers.PrefabManager.Instance.CreateClonedPrefab(name, baseName);
            ItemDrop = ItemPrefab?.GetComponent<ItemDrop>();
            if (ItemDrop != null)
            {
                ItemDrop.m_itemData.m_dropPrefab = ItemPrefab;
                config.Apply(ItemDrop);
            }
        }
    }

    public class CustomLocalization
    {
        internal readonly Dictionary<string, Dictionary<string, string>> Translations = new Dictionary<string, Dictionary<string, string>>();
        public void AddTranslation(string language, Dictionary<string, string> texts)
        {
            if (!Translations.TryGetValue(language, out var table)) Translations[language] = table = new Dictionary<string, string>();
            foreach (var kv in texts) table[kv.Key] = kv.Value;
        }
        public string TryTranslate(string language, string token) =>
            Translations.TryGetValue(language, out var t) && t.TryGetValue(token, out var s) ? s : null;
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();
        public static event Action OnVanillaPrefabsAvailable;
        readonly Dictionary<string, GameObject> _prefabs = new Dictionary<string, GameObject>();
        GameObject _container;

        /// <summary>The game's stand-in calls this once its vanilla prefabs exist.</summary>
        internal static void RaiseVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        public GameObject GetPrefab(string name)
        {
            if (_prefabs.TryGetValue(name, out var own) && own != null) return own;
            if (ZNetScene.instance != null && ZNetScene.instance.GetPrefab(name) is GameObject z) return z;
            return ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        }

        // Clones sit under an inactive holder, so none of their components wake up.
        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            var original = GetPrefab(baseName);
            if (original == null) return null;
            if (_container == null) { _container = new GameObject("Prefabs"); _container.SetActive(false); }
            var clone = UnityEngine.Object.Instantiate(original, _container.transform);
            clone.name = name;
            _prefabs[name] = clone;
            return clone;
        }
    }

    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();
        readonly List<CustomPiece> _pieces = new List<CustomPiece>();
        public IReadOnlyList<CustomPiece> Pieces => _pieces;

        public bool AddPiece(CustomPiece piece)
        {
            if (piece?.PiecePrefab == null || _pieces.Any(p => p.PiecePrefab.name == piece.PiecePrefab.name)) return false;
            _pieces.Add(piece);
            ZNetScene.instance?.AddPrefab(piece.PiecePrefab);
            // The piece goes into the build list of the tool its config names.
            var table = ZNetScene.instance?.GetPrefab(piece.PieceTable)?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces;
            table?.m_pieces.Add(piece.PiecePrefab);
            return true;
        }

        public CustomPiece GetPiece(string name) => _pieces.FirstOrDefault(p => p.PiecePrefab.name == name);
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();
        readonly List<CustomItem> _items = new List<CustomItem>();

        public bool AddItem(CustomItem item)
        {
            if (item?.ItemPrefab == null || _items.Any(i => i.ItemPrefab.name == item.ItemPrefab.name)) return false;
            _items.Add(item);
            if (ObjectDB.instance != null) Register(ObjectDB.instance);
            return true;
        }

        /// <summary>Puts the items and their recipes into the game's item database, as on its start.</summary>
        internal void Register(ObjectDB db)
        {
            foreach (var item in _items)
            {
                if (!db.m_items.Contains(item.ItemPrefab)) db.m_items.Add(item.ItemPrefab);
                ZNetScene.instance?.AddPrefab(item.ItemPrefab);
                if (item.Recipe == null || !db.m_recipes.Contains(item.Recipe))
                {
                    item.Recipe = item.Config.MakeRecipe(item.ItemDrop);
                    db.m_recipes.Add(item.Recipe);
                }
            }
            db.UpdateRegisters();
        }
    }

    public class ConfigurationSynchronizationEventArgs : EventArgs
    {
        public bool InitialSynchronization { get; set; }
        public HashSet<string> UpdatedPluginGUIDs { get; set; } = new HashSet<string>();
    }

    public class SynchronizationManager
    {
        public static SynchronizationManager Instance { get; } = new SynchronizationManager();
        public static event EventHandler<ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;
        internal static void RaiseSynchronized(ConfigurationSynchronizationEventArgs e) => OnConfigurationSynchronized?.Invoke(Instance, e);
    }

    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();
        readonly Dictionary<System.Reflection.Assembly, CustomLocalization> _byMod = new Dictionary<System.Reflection.Assembly, CustomLocalization>();
        internal IEnumerable<CustomLocalization> All => _byMod.Values;

        /// <summary>The texts of the calling mod.</summary>
        public CustomLocalization GetLocalization()
        {
            var mod = System.Reflection.Assembly.GetCallingAssembly();
            if (!_byMod.TryGetValue(mod, out var loc)) _byMod[mod] = loc = new CustomLocalization();
            return loc;
        }

        internal string Translate(string language, string token) =>
            All.Select(l => l.TryTranslate(language, token)).FirstOrDefault(s => s != null);
    }

    public class GUIManager
    {
        public static GUIManager Instance { get; } = new GUIManager();
        static GameObject _front;
        /// <summary>
        /// Always false in this stub, unlike Jotunn, which reports whether the game runs without a
        /// graphics device, as a dedicated server does.
        /// </summary>
        public static bool IsHeadless() => false;

        /// <summary>The front GUI layer; it exists once the game's GUI is up.</summary>
        public static GameObject CustomGUIFront
        {
            get
            {
                if (_front == null && Player.m_localPlayer != null) _front = new GameObject("CustomGUIFront", typeof(RectTransform));
                return _front;
            }
        }

        /// <summary>
        /// Only a Font object carrying that name; Jotunn hands out the game's loaded font of this
        /// name.
        /// </summary>
        public Font AveriaSerifBold { get; } = new Font { name = "AveriaSerifLibre-Bold" };

        /// <summary>
        /// The panel is a bare Image with no sprite, and draggable is ignored; Jotunn gives it the
        /// game's wood panel sprite and adds a drag handler when draggable is true.
        /// </summary>
        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            float width, float height, bool draggable)
        {
            var go = new GameObject("Woodpanel", typeof(RectTransform));
            var r = (RectTransform)go.transform;
            r.SetParent(parent, false);
            r.anchorMin = anchorMin; r.anchorMax = anchorMax; r.anchoredPosition = position;
            r.sizeDelta = new Vector2(width, height);
            go.AddComponent<Image>();
            return go;
        }

        /// <summary>
        /// addContentSizeFitter is ignored here, whereas Jotunn adds a ContentSizeFitter to the
        /// text when it is true.
        /// </summary>
        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            Font font, int fontSize, Color color, bool outline, Color outlineColor, float width, float height, bool addContentSizeFitter)
        {
            var go = new GameObject("Text", typeof(RectTransform));
            var r = (RectTransform)go.transform;
            r.SetParent(parent, false);
            r.anchorMin = anchorMin; r.anchorMax = anchorMax; r.anchoredPosition = position;
            r.sizeDelta = new Vector2(width, height);
            var t = go.AddComponent<Text>();
            t.text = text; t.font = font; t.fontSize = fontSize; t.color = color;
            if (outline) go.AddComponent<Outline>().effectColor = outlineColor;
            return go;
        }
    }

    public class RenderManager
    {
        public static RenderManager Instance { get; } = new RenderManager();

        public class RenderRequest
        {
            public GameObject Target { get; }
            public Quaternion Rotation { get; set; } = Quaternion.identity;
            public int Width { get; set; } = 128;
            public int Height { get; set; } = 128;
            public float ParticleSimulationTime { get; set; } = 5f;
            public bool UseCache { get; set; } = true;
            public RenderRequest(GameObject target) { Target = target; }
        }

        /// <summary>Nothing is drawn here: the icon is a blank sprite of the asked size.</summary>
        public Sprite Render(RenderRequest request)
        {
            // The request's Rotation, ParticleSimulationTime and UseCache are ignored here; Jotunn
            // renders the target turned by that rotation and can hand back a cached icon.
            if (request.Target == null) return null;
            var tex = new Texture2D(request.Width, request.Height) { name = request.Target.name + "_icon" };
            return Sprite.Create(tex, new Rect(0, 0, request.Width, request.Height), new Vector2(0.5f, 0.5f));
        }
    }
}

namespace Jotunn.Extensions
{
    public static class GameObjectExtensions
    {
    }
}
