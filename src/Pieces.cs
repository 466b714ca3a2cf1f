/*
 * Registers a sundial piece and a sun-circle piece for each stone style, and keeps their recipes,
 * crafting stations and enabled flags in step with the configuration. Each piece is a clone of a
 * vanilla stone pillar, rebuilt with sculpted meshes, colliders, snap points and wear settings.
 * Init subscribes Add to the vanilla-prefab event, hooks configuration and sync changes to
 * ApplyConfig, and builds the terrain-op templates that the ObjectDB patch adds to the game's op
 * table. The Dials and Circles dictionaries are filled by Add and read by ApplyConfig. LevelGround
 * checks that a circle rests on the terrain, then starts a coroutine that plans the ground, waits
 * for the terrain compilers, levels and, if the plan allows, smooths the ground.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using Sundial.Gameplay;
using Sundial.Visual;

namespace Sundial
{
    /// <summary>
    /// The sundial and the sun circle: their meshes, materials, pieces and recipes. The stone
    /// styles differ in their crafting recipe, their crafting station and whether they are enabled.
    /// </summary>
    public static class Pieces
    {
        public const string SundialPrefab = "piece_sundial";
        public const string CirclePrefab = "piece_suncircle";
        private const string LevelOpName = "sundial_level_ground";
        private const string SmoothOpName = "sundial_smooth_ground";
        /// <summary>
        /// Shared by every level op, the smooth op and the ground plan, so the paved patch is
        /// always the same size whichever level op is chosen.
        /// </summary>
        private const float PaintRadius = 5.4399996f;
        /// <summary>
        /// Used both as the smooth op's radius and as the area the ground plan and the heightmap
        /// search cover; it is the widest reach of any op.
        /// </summary>
        private const float SmoothRadius = 7.74f;
        private const int CircleExtraReach = 6;

        /// <summary>Any piece prefab the game can supply: the objects DB, the network scene or Jotunn.</summary>
        internal static GameObject FindPrefab(string name)
        {
            // A null or empty name returns null without asking any registry.
            if (string.IsNullOrEmpty(name)) return null;
            GameObject prefab = null;
            // Lookup order is ObjectDB items first, then the network scene, then Jotunn; the first
            // hit wins.
            if ((UnityEngine.Object)ObjectDB.instance != null) prefab = ObjectDB.instance.GetItemPrefab(name);
            if ((UnityEngine.Object)prefab == null && (UnityEngine.Object)ZNetScene.instance != null) prefab = ZNetScene.instance.GetPrefab(name);
            if ((UnityEngine.Object)prefab == null)
            {
                // An exception from Jotunn is swallowed, so a failed lookup there simply leaves
                // null.
                try { prefab = PrefabManager.Instance.GetPrefab(name); }
                catch (Exception) { }
            }
            return prefab;
        }
        /// <summary>What the player chose in the configuration manager, per style.</summary>
        private static string RecipeFor(StoneStyle s, bool circle)
        {
            // The casts make these reference comparisons against the StoneStyle instances; every
            // style other than BlackMarble and Grausten, Granite included, falls through to the
            // default entries.
            if (s == StoneStyle.BlackMarble) return (circle ? Cfg.MarbleCircleRecipe : Cfg.MarbleRecipe).Value;
            if (s == StoneStyle.Grausten) return (circle ? Cfg.GraustenCircleRecipe : Cfg.GraustenRecipe).Value;
            return (circle ? Cfg.CircleRecipe : Cfg.Recipe).Value;
        }
        private static string StationFor(StoneStyle s, bool circle)
        {
            // Black marble and grausten use one station for both the dial and the circle; the
            // other styles have separate dial and circle stations.
            if (s == StoneStyle.BlackMarble) return Cfg.MarbleStation.Value;
            if (s == StoneStyle.Grausten) return Cfg.GraustenStation.Value;
            return (circle ? Cfg.CircleStation : Cfg.Station).Value;
        }
        /// <summary>Copy the configured recipe and station onto a live piece prefab.</summary>
        internal static void Apply(GameObject prefab, string recipe, string station, bool enabled)
        {
            // The whole body is guarded, so a bad prefab only logs a warning and the remaining
            // styles in ApplyConfig still get their settings.
            try
            {
                if ((UnityEngine.Object)prefab == null) return;
                Piece piece = prefab.GetComponent<Piece>();
                if ((UnityEngine.Object)piece == null) return;
                // The enabled flag is set before the recipe is parsed, so it takes effect even
                // when every recipe entry turns out to be invalid.
                piece.m_enabled = enabled;
                List<Piece.Requirement> reqs = new List<Piece.Requirement>();
                foreach (RequirementConfig req in ParseRecipe(recipe))
                {
                    // Items are resolved by prefab name and must carry an ItemDrop; for example
                    // "Wood:5,Nothing:2" yields one requirement and one warning.
                    ItemDrop drop = FindPrefab(req.Item)?.GetComponent<ItemDrop>();
                    if ((UnityEngine.Object)drop == null)
                    {
                        SundialPlugin.Log.LogWarning($"{prefab.name} recipe: unknown item '{req.Item}'.");
                        continue;
                    }
                    reqs.Add(new Piece.Requirement { m_resItem = drop, m_amount = req.Amount, m_recover = true });
                }
                // When no entry resolves, the previous resources are kept, so an empty or fully
                // invalid recipe does not make the piece free.
                if (reqs.Count > 0) piece.m_resources = reqs.ToArray();
                // A blank station removes the station requirement; an unknown station name keeps
                // whatever station was set before.
                if (string.IsNullOrWhiteSpace(station)) piece.m_craftingStation = null;
                else
                {
                    CraftingStation cs = FindPrefab(station.Trim())?.GetComponent<CraftingStation>();
                    if ((UnityEngine.Object)cs != null) piece.m_craftingStation = cs;
                    else SundialPlugin.Log.LogWarning($"{prefab.name} station: unknown crafting station '{station}'.");
                }
            }
            catch (Exception ex) { SundialPlugin.Log.LogWarning($"Could not apply the recipe of {prefab?.name}: {ex.Message}"); }
        }

        /// <summary>
        /// Styles whose pieces were never registered are absent from the dictionaries and skipped,
        /// so calling this before Add has run changes nothing.
        /// </summary>
        public static void ApplyConfig()
        {
            foreach (StoneStyle s in StoneStyle.All)
            {
                if (Dials.TryGetValue(s, out GameObject dial))
                    Apply(dial, RecipeFor(s, false), StationFor(s, false), Enabled(s, false));
                if (Circles.TryGetValue(s, out GameObject circle))
                    Apply(circle, RecipeFor(s, true), StationFor(s, true), Enabled(s, true));
            }
        }

        /// <summary>Whether a style is switched on.</summary>
        private static bool Enabled(StoneStyle s, bool circle)
        {
            // The sun-circle switch overrides the style switches for circles; Granite and any
            // other unlisted style stays enabled unless that switch blocks it.
            if (circle && !Cfg.EnableSunCircle.Value) return false;
            if (s == StoneStyle.BlackMarble) return Cfg.EnableBlackMarble.Value;
            if (s == StoneStyle.Grausten) return Cfg.EnableGrausten.Value;
            return true;
        }
        /// <summary>
        /// Rebuilding the local player's known recipes and available pieces makes the build menu
        /// show or hide the pieces at once after the enabled flags change.
        /// </summary>
        internal static void RefreshPlayer()
        {
            Player player = Player.m_localPlayer;
            // Without a local player or an ObjectDB there is no menu to rebuild, so the call
            // returns quietly.
            if ((UnityEngine.Object)player == null || (UnityEngine.Object)ObjectDB.instance == null) return;
            try
            {
                player.UpdateKnownRecipesList();
                player.UpdateAvailablePiecesList();
            }
            catch (Exception ex) { SundialPlugin.Log.LogWarning($"Could not refresh the build menu: {ex.Message}"); }
        }


        /// <summary>Extra level reach beyond the ring, one level op each.</summary>
        private static readonly float[] LevelReach = { 1f, 0.7f, 0.35f, 0f };

        /// <summary>
        /// Keyed by style and filled by Add; a style whose clone failed maps to null, which Apply
        /// ignores.
        /// </summary>
        private static readonly Dictionary<StoneStyle, GameObject> Dials = new Dictionary<StoneStyle, GameObject>();
        private static readonly Dictionary<StoneStyle, GameObject> Circles = new Dictionary<StoneStyle, GameObject>();

        /// <summary>
        /// Holds only the Granite style's icons; the other styles' icons go straight into their
        /// piece configs.
        /// </summary>
        public static Sprite Icon { get; private set; }
        public static Sprite CircleIcon { get; private set; }

        /// <summary>
        /// Recipe and station changes only reapply the prefabs, while toggles and server sync also
        /// rebuild the menu, because only they change which pieces are shown.
        /// </summary>
        public static void Init()
        {
            PrefabManager.OnVanillaPrefabsAvailable += Add;
            SynchronizationManager.OnConfigurationSynchronized += (_, __) => { ApplyConfig(); RefreshPlayer(); };
            foreach (ConfigEntry<string> cfg in new[]
                { Cfg.Recipe, Cfg.Station, Cfg.CircleRecipe, Cfg.CircleStation,
                  Cfg.MarbleRecipe, Cfg.MarbleCircleRecipe, Cfg.MarbleStation,
                  Cfg.GraustenRecipe, Cfg.GraustenCircleRecipe, Cfg.GraustenStation })
                cfg.SettingChanged += (_, __) => ApplyConfig();
            foreach (ConfigEntry<bool> cfg in new[] { Cfg.EnableSunCircle, Cfg.EnableBlackMarble, Cfg.EnableGrausten })
                cfg.SettingChanged += (_, __) => { ApplyConfig(); RefreshPlayer(); };
            // The op templates are built here, before any world loads, so the UpdateRegisters
            // patch finds them as soon as it first runs.
            CreateTerrainOps();
        }

        /// <summary>The vanilla piece both pieces are cloned from.</summary>
        private const string BasePrefab = "stone_pillar";

        /// <summary>
        /// Runs once, when the vanilla prefabs exist; the finally block unsubscribes it even after
        /// a failure, so an exception midway leaves the later styles unregistered.
        /// </summary>
        private static void Add()
        {
            try
            {
                Mats.Init();
                foreach (StoneStyle style in StoneStyle.All)
                {
                    // The current style is set before each model is created, and the finally block
                    // resets it to Granite for any later model building.
                    Mats.Style = style;
                    SundialModel dial = SundialModel.Create(45d);
                    Sprite icon = RenderIcon(dial.gameObject, Quaternion.Euler(-38f, 155f, 0f));
                    if (style == StoneStyle.Granite) Icon = icon;
                    Dials[style] = Register(style.Suffixed(SundialPrefab), "$" + style.Suffixed(SundialPrefab),
                        "$piece_sundial_desc", style, icon, dial.gameObject, false);

                    SunCircleModel circle = SunCircleModel.Create(45d);
                    icon = RenderIcon(circle.gameObject, Quaternion.Euler(-24f, 160f, 0f));
                    if (style == StoneStyle.Granite) CircleIcon = icon;
                    Circles[style] = Register(style.Suffixed(CirclePrefab), "$" + style.Suffixed(CirclePrefab),
                        "$piece_suncircle_desc", style, icon, circle.gameObject, true);
                }
            }
            catch (Exception ex) { SundialPlugin.Log.LogError("Could not register the sundial pieces: " + ex); }
            finally
            {
                // Reset and unsubscription happen whether registration succeeded or not.
                Mats.Style = StoneStyle.Granite;
                PrefabManager.OnVanillaPrefabsAvailable -= Add;
            }
        }

        private static GameObject Register(string prefabName, string name, string desc,
            StoneStyle style, Sprite icon, GameObject visual, bool circle)
        {
            // Register reads the same configuration as ApplyConfig, so a piece starts with the
            // settings in force at registration.
            string recipe = RecipeFor(style, circle);
            string station = StationFor(style, circle);
            PieceConfig cfg = new PieceConfig
            {
                Name = name,
                Description = desc,
                PieceTable = "Hammer",
                Category = "Misc",
                CraftingStation = station ?? "",
                Icon = icon
            };
            foreach (RequirementConfig req in ParseRecipe(recipe)) cfg.AddRequirement(req);
            CustomPiece piece = new CustomPiece(prefabName, BasePrefab, cfg);
            // When the clone fails, the sculpted visual would be orphaned, so it is destroyed and
            // null is stored for that style.
            if ((UnityEngine.Object)piece.PiecePrefab == null)
            {
                SundialPlugin.Log.LogError($"Cloning {BasePrefab} failed; no {prefabName}.");
                UnityEngine.Object.Destroy(visual);
                return null;
            }
            Piece p = piece.PiecePrefab.GetComponent<Piece>();
            // A blank station is cleared explicitly on the clone rather than left to whatever the
            // Jotunn config produced.
            if ((UnityEngine.Object)p != null && string.IsNullOrWhiteSpace(station)) p.m_craftingStation = null;
            if ((UnityEngine.Object)p != null) p.m_enabled = Enabled(style, circle);
            Reskin(piece.PiecePrefab, visual, circle);
            PieceManager.Instance.AddPiece(piece);
            return piece.PiecePrefab;
        }

        /// <summary>Swap the meshes for the sculpted ones and put the colliders back in.</summary>
        private static void Reskin(GameObject prefab, GameObject visual, bool circle)
        {
            // Children are removed back to front so the indices stay valid; DestroyImmediate
            // removes them at once, leaving the sculpted visual as the only child.
            Transform root = prefab.transform;
            for (int i = root.childCount - 1; i >= 0; i--)
                UnityEngine.Object.DestroyImmediate(root.GetChild(i).gameObject); // stone_pillar's own meshes

            foreach (Collider c in prefab.GetComponents<Collider>())
                UnityEngine.Object.DestroyImmediate(c); // ditto the old colliders

            // Parenting without keeping world position lets the local position and rotation below
            // place the visual exactly at the prefab's origin.
            visual.transform.SetParent(root, false);
            visual.transform.localPosition = Vector3.zero;
            visual.transform.localRotation = Quaternion.identity;
            // The whole visual hierarchy takes the prefab's layer, so it matches the piece for any
            // layer-based query.
            SetLayer(visual, prefab.layer);

            if (!circle)
            {
                // A plinth: a stepped box from the floor up to the top stone's chamfered shelf.
                BoxCollider column = prefab.AddComponent<BoxCollider>();
                // The column spans from 0 to 1.081 m; the cap is centred at 1.09825 with a height
                // of 0.069, so it spans from 1.06375 to 1.13275, the dial's top snap height.
                column.center = new Vector3(0f, 0.5405f, 0f);
                column.size = new Vector3(0.529f, 1.081f, 0.529f);
                BoxCollider cap = prefab.AddComponent<BoxCollider>();
                cap.center = new Vector3(0f, 1.09825f, 0f);
                cap.size = new Vector3(0.759f, 0.069f, 0.759f);
            }
            // The circle carries no collider: it is walked over like the ground it lies on.

            // Build-menu snap points: corners, edge midpoints and the top surface.
            foreach (KeyValuePair<string, Vector3> snap in SnapPoints(circle)) AddSnapPoint(prefab, snap.Key, snap.Value);

            WearNTear wear = prefab.GetComponent<WearNTear>();
            if ((UnityEngine.Object)wear != null)
            {
                // The three wear states are found through WearState.Marker; the new state is the
                // only one marked true.
                wear.m_new = WearState.Marker(prefab, "new", true);
                wear.m_worn = WearState.Marker(prefab, "worn", false);
                wear.m_broken = WearState.Marker(prefab, "broken", false);
                wear.m_health = circle ? 6000f : 1000f;
                wear.m_comOffset = new Vector3(0f, circle ? 0.5f : 0.566375f, 0f);
                // Wet and snow variants are cleared, so none of them are shown on these pieces.
                wear.m_wet = null;
                wear.m_snow = null;
                wear.m_snowWorn = null;
                wear.m_snowBroken = null;
                if (circle)
                {
                    // The circle leaves no fragments.
                    wear.m_autoCreateFragments = false;
                    wear.m_fragmentRoots = null;
                }
                else
                    wear.m_fragmentRoots = visual.GetComponent<SundialModel>().FragmentRoots();
            }

            Piece piece = prefab.GetComponent<Piece>();
            if ((UnityEngine.Object)piece != null)
            {
                // Both pieces may be placed off the ground, not in water, removed and rotated, and
                // give no comfort.
                piece.m_groundOnly = false;
                piece.m_noInWater = true;
                piece.m_canBeRemoved = true;
                piece.m_canRotate = true;
                piece.m_comfort = 0;
                if (circle)
                {
                    piece.m_noClipping = false;   // let the vanilla clearance check run
                    piece.m_clipEverything = true; // and clear floors, walls and other pieces
                    piece.m_notOnTiltingSurface = true; // only lay the ring on level ground
                    // Let the builder reach across the wide ring.
                    piece.m_extraPlacementDistance = 6;
                }
            }

            // The SundialPiece component is added last, after the colliders, snap points and wear
            // settings are in place.
            prefab.AddComponent<SundialPiece>();
        }


        /// <summary>
        /// Snap points for placing pieces next to the dial or the ring: corners and edge
        /// midpoints at ground level, plus the bottom and the top surface.
        /// </summary>
        internal static List<KeyValuePair<string, Vector3>> SnapPoints(bool circle)
        {
            // For the circle, corners sit at ±4.74 m on both axes, the same as the smallest level
            // radius; for the dial the top point is 1.13275 m, the top of its cap collider.
            float half = circle ? 4.74f : 0.345f;
            float height = circle ? 0.15f : 1.13275f;
            List<KeyValuePair<string, Vector3>> points = new List<KeyValuePair<string, Vector3>>
            {
                Snap("$sundial_snap_bottom", Vector3.zero),
                Snap("$sundial_snap_top", new Vector3(0f, height, 0f))
            };
            Vector3[] corners = { new Vector3(half, 0f, half), new Vector3(half, 0f, -half), new Vector3(-half, 0f, -half), new Vector3(-half, 0f, half) };
            Vector3[] edges = { new Vector3(0, 0, half), new Vector3(half, 0, 0), new Vector3(0, 0, -half), new Vector3(-half, 0, 0) };
            // Ten points in all: bottom, top, four corners and four edge midpoints, numbered 1 to
            // 4 in their names.
            for (int i = 0; i < 4; i++) points.Add(Snap("$sundial_snap_corner " + (i + 1), corners[i]));
            for (int i = 0; i < 4; i++) points.Add(Snap("$sundial_snap_edge " + (i + 1), edges[i]));
            return points;
        }
        private static KeyValuePair<string, Vector3> Snap(string name, Vector3 at)
        { return new KeyValuePair<string, Vector3>(name, at); }

        private static void AddSnapPoint(GameObject prefab, string name, Vector3 at)
        {
            // Each point is an empty child tagged snappoint on the piece's layer and kept
            // inactive.
            GameObject snap = new GameObject(name) { tag = "snappoint", layer = prefab.layer };
            snap.transform.SetParent(prefab.transform, false);
            snap.transform.localPosition = at;
            snap.SetActive(false);
        }

        private static void SetLayer(GameObject go, int layer)
        {
            go.layer = layer;
            // Recursion covers every descendant, however deep.
            foreach (Transform child in go.transform) SetLayer(child.gameObject, layer);
        }

        /// <summary>Render a build-menu icon of a visual.</summary>
        internal static Sprite RenderIcon(GameObject visual, Quaternion rotation)
        {
            // A headless server has nothing to render with, so its pieces get a null icon.
            if (GUIManager.IsHeadless()) return null;
            GameObject holder = null;
            try
            {
                // The bronze shading is switched on only for the render and is always switched off
                // again in finally, even when rendering throws.
                Mats.ShadeBronze(true);
                // A copy is rendered so the registered visual keeps its transform; the copy is
                // destroyed afterwards.
                holder = UnityEngine.Object.Instantiate(visual);
                holder.transform.position = Vector3.zero;
                holder.transform.rotation = Quaternion.identity;
                return RenderManager.Instance.Render(new RenderManager.RenderRequest(holder)
                {
                    Rotation = rotation,
                    Width = 128,
                    Height = 128,
                    ParticleSimulationTime = -1f,
                    UseCache = false
                });
            }
            catch (Exception ex) { SundialPlugin.Log.LogWarning("Icon rendering failed: " + ex.Message); return null; }
            finally
            {
                if ((UnityEngine.Object)holder != null) UnityEngine.Object.DestroyImmediate(holder);
                Mats.ShadeBronze(false);
            }
        }

        /// <summary>wood:300,greydwarfeye:6 into config entries.</summary>
        public static List<RequirementConfig> ParseRecipe(string recipe)
        {
            // Entries are split on commas or semicolons, and each entry must be "name:amount" with
            // a positive whole amount; for example "Wood:5; Stone:0,Flint" keeps Wood 5 and warns
            // about the other two.
            List<RequirementConfig> reqs = new List<RequirementConfig>();
            if (string.IsNullOrWhiteSpace(recipe)) return reqs;
            foreach (string part in recipe.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] kv = part.Split(new[] { ':' });
                // An entry with more than one colon splits into more than two parts and is
                // rejected.
                if (kv.Length == 2 && int.TryParse(kv[1].Trim(), out int amount) && amount > 0 && kv[0].Trim().Length > 0)
                    reqs.Add(new RequirementConfig(kv[0].Trim(), amount, 0, true));
                else
                    SundialPlugin.Log.LogWarning($"Ignoring invalid recipe entry '{part}'.");
            }
            return reqs;
        }

        // ---- Terrain ops -----------------------------------------------------------------

        private static TerrainOp[] _levelOps;
        /// <summary>
        /// The level ops and this smooth op are inactive templates; Apply instantiates a copy at a
        /// circle's position each time the ground is changed.
        /// </summary>
        private static TerrainOp _smoothOp;

        /// <summary>Other sun circles around a spot: their distance and height difference.</summary>
        internal static List<Sundial.Core.GroundPlan.Neighbour> Neighbours(SundialPiece self, Vector3 at)
        {
            // Each neighbour carries its horizontal distance and the height of this spot above it,
            // so a negative value means the other circle is higher.
            List<Sundial.Core.GroundPlan.Neighbour> list = new List<Sundial.Core.GroundPlan.Neighbour>();
            foreach (SundialPiece other in SundialPiece.All)
            {
                if (other == null || other == self || !other.IsValid || !other.IsCircle) continue;
                Vector3 p = other.transform.position;
                float d = Utils.DistanceXZ(p, at);
                // Circles within half a metre horizontally are skipped as sitting on the same
                // spot.
                if (d > 0.5f) list.Add(new Sundial.Core.GroundPlan.Neighbour(d, at.y - p.y));
            }
            return list;
        }
        /// <summary>The distance to the nearest other built piece around a spot; sun circles are left out.</summary>
        internal static double NearestBuilt(SundialPiece self, Vector3 at, out string what)
        {
            what = "";
            // With no other piece found, the result stays positive infinity and the name stays
            // empty.
            double best = double.PositiveInfinity;
            float span = 9.24f;
            Piece mine = self != null ? self.GetComponent<Piece>() : null;
            // The box is centred half a metre below the spot with half-extents of 9.24 by 3.5 by
            // 9.24, so it covers from 4 m below to 3 m above the spot.
            foreach (Collider c in Physics.OverlapBox(at + Vector3.down * 0.5f, new Vector3(span, 3.5f, span), Quaternion.identity, LayerMask.GetMask("piece", "piece_nonsolid"), QueryTriggerInteraction.Ignore))
            {
                Piece p = c.GetComponentInParent<Piece>();
                if (p == null || p == mine) continue;
                ZNetView v = p.GetComponent<ZNetView>();
                // Pieces whose network view is missing or invalid are skipped.
                if (v == null || !v.IsValid()) continue;
                SundialPiece bc = p.GetComponent<SundialPiece>();
                if (bc != null && bc.IsCircle) continue; // another ring: the ground plan already reads those
                Bounds b = c.bounds;
                // The distance runs in the horizontal plane to the collider's axis-aligned bounds;
                // a piece with several colliders counts its nearest one.
                double d = Sundial.Core.GroundPlan.DistanceToBox(at.x, at.z, b.min.x, b.max.x, b.min.z, b.max.z);
                if (d < best) { best = d; what = p.gameObject.name; }
            }
            return best;
        }
        /// <summary>Plan the ground for a circle at a spot and remember the plan.</summary>
        private static Sundial.Core.GroundPlan.Result PlanGround(SundialPiece circle, Vector3 at)
        {
            List<double> reaches = new List<double>();
            // The reaches come from the level ops in order: 5.74, 5.44, 5.09 and 4.74 m, so the
            // plan's Level is an index into _levelOps.
            foreach (TerrainOp op in _levelOps) reaches.Add(op.m_settings.m_levelRadius);
            string what;
            double nearest = NearestBuilt(circle, at, out what);
            System.Func<double, bool> free = null;
            // The access check is only passed in when there is a local player; otherwise the plan
            // receives null for it.
            if (Player.m_localPlayer != null) free = delegate (double r) { return PrivateArea.CheckAccess(at, (float)r, false, true); };
            Sundial.Core.GroundPlan.Result result = Sundial.Core.GroundPlan.Choose(reaches, PaintRadius, SmoothRadius, SunCircleModel.PavingRadius, Neighbours(circle, at), nearest, free);
            // The plan text gains the nearest piece's name and distance, for example ", nearest
            // built wood_wall 3.2 m", unless nothing was found.
            LastGroundPlan = result + (double.IsInfinity(nearest) ? "" : string.Format(", nearest built {0} {1:0.0} m", what, nearest));
            return result;
        }

        internal static string LastGroundPlan { get; private set; } = "";

        public static void LevelGround(SundialPiece circle)
        {
            try
            {
                // Nothing happens before the ops exist or outside a loaded zone system.
                if (circle == null || _levelOps == null || (UnityEngine.Object)ZoneSystem.instance == null) return;

                Vector3 at = circle.transform.position;
                // The circle must sit no more than 0.35 m above the terrain and no more than 1 m
                // below it; with terrain at 10.0 and the circle at 10.5 the ground is left alone.
                if (!ZoneSystem.instance.GetGroundHeight(at, out float terrain) || at.y - terrain > 0.35f || terrain - at.y > 1f)
                {
                    LastGroundPlan = string.Format("not on the ground (terrain {0:0.00}, circle {1:0.00})", terrain, at.y);
                    SundialPlugin.Log.LogInfo($"Sun circle at {at}: {LastGroundPlan}, leaving the ground as it is.");
                    return;
                }
                // The work runs in a coroutine on the plugin, because it waits over several
                // frames.
                SundialPlugin.Instance.StartCoroutine(LevelSoon(circle, at));
            }
            catch (Exception ex) { SundialPlugin.Log.LogWarning("Could not level the ground: " + ex.Message); }
        }

        private static System.Collections.IEnumerator LevelSoon(SundialPiece circle, Vector3 at)
        {
            // Waiting one frame first; the null check stops the coroutine if the circle has been
            // destroyed in the meantime.
            yield return null;
            if (circle == null) yield break;

            // Gather the terrain compilers of every heightmap the smoothing covers.
            List<Heightmap> maps = new List<Heightmap>();
            List<TerrainComp> comps = new List<TerrainComp>();
            Sundial.Core.GroundPlan.Result now;
            try
            {
                // A negative level index means no level op fits, so the ground is left untouched
                // and the player is told.
                if (PlanGround(circle, at).Level < 0) { LeftAlone(at); yield break; }
                // Heightmaps are gathered over the smooth radius, the widest op, so every map
                // either op can touch has a terrain compiler.
                Heightmap.FindHeightmap(at, _smoothOp.GetRadius(), maps);
                foreach (Heightmap h in maps) comps.Add(h.GetAndCreateTerrainCompiler());
            }
            catch (Exception ex) { SundialPlugin.Log.LogWarning("Could not prepare the ground: " + ex.Message); yield break; }

            // Wait for the owned compilers to initialise, for up to ten seconds.
            float until = Time.time + 10f;
            while (Time.time < until && comps.Exists(delegate (TerrainComp c) { return c != null && c.m_nview != null && c.m_nview.IsValid() && c.m_nview.IsOwner() && !c.m_initialized; })) yield return null;
            // The wait above covers only compilers this client owns and gives up after ten
            // seconds; one more frame passes before the plan is made again.
            yield return null;
            if (circle == null) yield break;

            // Level first, and smooth in a later frame.
            try
            {
                // Plan again: the surroundings may have changed while waiting.
                now = PlanGround(circle, at);
                // The second plan can choose another level index or give up, because other pieces
                // or circles may have appeared during the wait.
                if (now.Level < 0) { LeftAlone(at); yield break; }
                Apply(_levelOps[now.Level], at);
            }
            catch (Exception ex) { SundialPlugin.Log.LogWarning("Could not level the ground: " + ex.Message); yield break; }

            // When the plan forbids smoothing, only the level op is applied.
            if (!now.Smooth)
            {
                SundialPlugin.Log.LogInfo($"Sun circle at {at}: levelled the ground, the edge left unsmoothed ({LastGroundPlan}).");
                yield break;
            }

            yield return new WaitForSeconds(1.5f); // let the level settle before smoothing it
            try
            {
                // The smooth op is centred on the same spot as the level op.
                Apply(_smoothOp, at);
                SundialPlugin.Log.LogInfo($"Sun circle at {at}: levelled the ground ({maps.Count} heightmaps, {LastGroundPlan}).");
            }
            catch (Exception ex) { SundialPlugin.Log.LogWarning("Could not smooth the ground: " + ex.Message); }
        }

        private static void LeftAlone(Vector3 at)
        {
            SundialPlugin.Log.LogInfo($"Sun circle at {at}: ground left as it is ({LastGroundPlan}).");
            Player p = Player.m_localPlayer;
            // The on-screen message reaches only a local player; the log line is always written.
            if (p != null) p.Message(MessageHud.MessageType.TopLeft, Lang.T("suncircle_msg_noground"));
        }

        /// <summary>Instantiate an op at a spot, as m_placeOpAfter does after an in-game build.</summary>
        private static void Apply(TerrainOp template, Vector3 at)
        {
            // Ops are placed unrotated at the circle's position.
            GameObject op = UnityEngine.Object.Instantiate(template.gameObject, at, Quaternion.identity);
            // This also keeps the copy's name equal to the template's, whose stable hash is the
            // key the register patch stores.
            op.name = template.gameObject.name; // drop the "(Clone)" suffix
            // The template is inactive, so the copy stays inactive until it is switched on here.
            op.SetActive(true);
        }

        private static void CreateTerrainOps()
        {
            // One level op per reach; the names depend on the reach, for example 0.7 gives
            // "sundial_level_ground_70" and 0 gives "sundial_level_ground_0".
            _levelOps = new TerrainOp[LevelReach.Length];
            for (int i = 0; i < LevelReach.Length; i++)
            {
                // The first keeps the plain name; the others are named by their extra reach.
                _levelOps[i] = NewOp(i == 0 ? LevelOpName : "sundial_level_ground_" + Mathf.RoundToInt(LevelReach[i] * 100f));
                TerrainOp.Settings s = _levelOps[i].m_settings;
                // The level radius is 4.74 m plus the extra reach, from 5.74 down to 4.74 m.
                s.m_level = true; s.m_levelRadius = 4.74f + LevelReach[i];
                s.m_paintCleared = true; s.m_paintType = TerrainModifier.PaintType.Paved;
                s.m_paintRadius = PaintRadius; s.m_paintStrength = 1f; s.m_paintExp = 0.25f;
            }
            // A single smooth op, registered under the constant name the patch hashes.
            _smoothOp = NewOp(SmoothOpName);
            TerrainOp.Settings ss = _smoothOp.m_settings;
            ss.m_smooth = true;
            ss.m_smoothRadius = SmoothRadius;
            ss.m_smoothPower = 2.2f;
            ss.m_paintCleared = true;
            ss.m_paintType = TerrainModifier.PaintType.Paved;
            ss.m_paintRadius = PaintRadius;
            ss.m_paintStrength = 1f;
            ss.m_paintExp = 0.25f;
        }

        /// <summary>
        /// Every flag starts off so each caller switches on only what it uses; the object is
        /// inactive and survives scene loads.
        /// </summary>
        private static TerrainOp NewOp(string name)
        {
            GameObject go = new GameObject(name);
            go.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(go); // outlive menu/world switches for registration
            TerrainOp op = go.AddComponent<TerrainOp>();
            op.m_settings.m_levelOffset = 0f;
            op.m_settings.m_level = false;
            op.m_settings.m_square = false;
            op.m_settings.m_raise = false;
            op.m_settings.m_smooth = false;
            op.m_settings.m_paintCleared = false;
            op.m_settings.m_paintHeightCheck = false;
            return op;
        }

        /// <summary>
        /// Reapplying when the game starts picks up configuration that was changed or synced before
        /// the pieces existed.
        /// </summary>
        [HarmonyPatch(typeof(Game), "Start")]
        private static class ApplyOnWorldStart
        {
            private static void Postfix()
            {
                Pieces.ApplyConfig();
                Sundial.Gameplay.RingDial.ApplyConfig();
            }
        }

        /// <summary>Register the custom ops together with the vanilla ones whenever the registers are updated.</summary>
        [HarmonyPatch(typeof(ObjectDB), "UpdateRegisters")]
        private static class RegisterLevelOp
        {
            private static void Postfix(ObjectDB __instance)
            {
                // The patch does nothing until CreateTerrainOps has run.
                if (Pieces._levelOps == null || (UnityEngine.Object)Pieces._smoothOp == null || (UnityEngine.Object)__instance == null) return;
                // Entries are written by key, so repeated register updates overwrite the same
                // slots instead of adding more.
                foreach (TerrainOp template in Pieces._levelOps) __instance.m_terrainOpsByHash[template.gameObject.name.GetStableHashCode()] = template;
                __instance.m_terrainOpsByHash[SmoothOpName.GetStableHashCode()] = Pieces._smoothOp;
            }
        }
    }
}
