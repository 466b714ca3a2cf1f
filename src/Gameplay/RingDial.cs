/*
 * Registers the pocket ring as a Jotunn item, cloned from a vanilla prefab once vanilla prefabs
 * load. It replaces the clone's visuals with a generated model and a rendered icon, then keeps the
 * recipe in step with the config. Add runs once and stores the prefab. ApplyConfig needs that
 * prefab and ObjectDB, so before then it returns quietly. Server config sync, recipe and station
 * edits, and the enable switch all lead into ApplyConfig. A Harmony prefix on Humanoid.UseItem
 * turns using the ring into opening or closing RingDialView.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using Sundial.Core;
using UnityEngine;

namespace Sundial.Gameplay
{
    // The pocket ring dial: a craftable item whose recipe and station follow the config.
    // Using it opens RingDialView.
    public static class RingDial
    {
        public const string Prefab = "Sundial_RingDial";
        public const string Token = "$item_sundial_ring";
        /// <summary>
        /// The vanilla item the ring is cloned from. Reskin strips its visuals and colliders.
        /// </summary>
        private const string BasePrefab = "BronzeNails";

        /// <summary>
        /// Set only after AddItem succeeds. While it is null the ring is not registered and
        /// ApplyConfig does nothing.
        /// </summary>
        private static GameObject _prefab;

        public static void Init()
        {
            // Add unsubscribes itself in its finally block, so it runs once for this subscription
            // even if registration throws.
            PrefabManager.OnVanillaPrefabsAvailable += Add;
            // Re-read the recipe when the server sends its values.
            SynchronizationManager.OnConfigurationSynchronized +=
                (_, __) => ApplyConfig();
            foreach (ConfigEntry<string> c in new[] { Cfg.RingRecipe, Cfg.RingStation })
            {
                c.SettingChanged += (_, __) => ApplyConfig();
            }

            // Enabling or disabling the ring also refreshes the player.
            Cfg.EnableRingDial.SettingChanged += (_, __) => { ApplyConfig(); Pieces.RefreshPlayer(); };
        }

        /// <summary>
        /// True for the pocket ring, by its shared name or, failing that, by its drop prefab's name.
        /// </summary>
        public static bool IsRing(ItemDrop.ItemData item)
        {
            return item?.m_shared != null
                && (item.m_shared.m_name == Token
                    || (item.m_dropPrefab != null && item.m_dropPrefab.name == Prefab));
        }

        /// <summary>The ring's rendered icon.</summary>
        public static Sprite Icon { get; private set; }

        /// <summary>Read the config again. Safe to call now; does nothing until the item exists.</summary>
        internal static void ApplyConfig()
        {
            try
            {
                if (_prefab == null || ObjectDB.instance == null)
                {
                    return;
                }
                ItemDrop d = _prefab.GetComponent<ItemDrop>();
                // The recipe is found through the item's data. If ObjectDB has no recipe for it
                // yet, there is nothing to change.
                Recipe recipe = ObjectDB.instance.GetRecipe(d?.m_itemData);
                if (recipe == null)
                {
                    return;
                }
                // Disabling only switches the recipe off; the item prefab stays registered.
                recipe.m_enabled = Cfg.EnableRingDial.Value;

                List<Piece.Requirement> needs = new List<Piece.Requirement>();
                foreach (RequirementConfig rc in Pieces.ParseRecipe(Cfg.RingRecipe.Value))
                {
                    // Each entry must name a prefab that has an ItemDrop. Anything else is logged
                    // and left out rather than failing the whole recipe.
                    ItemDrop it = Pieces.FindPrefab(rc.Item)?.GetComponent<ItemDrop>();
                    if (it == null)
                    {
                        SundialPlugin.Log.LogWarning("Ring dial recipe: unknown item '" + rc.Item + "'.");
                        continue;
                    }
                    needs.Add(new Piece.Requirement
                    {
                        m_resItem = it,
                        m_amount = rc.Amount,
                        m_recover = true
                    });
                }
                // If nothing valid was parsed (empty text or only unknown names), the previous
                // requirements stay in place instead of becoming an empty recipe.
                if (needs.Count > 0)
                {
                    recipe.m_resources = needs.ToArray();
                }

                string station = Cfg.RingStation.Value;
                // A blank setting means no station, so the ring is crafted by hand. An unknown
                // name keeps the current station.
                if (string.IsNullOrWhiteSpace(station))
                {
                    recipe.m_craftingStation = null;
                }
                else
                {
                    CraftingStation cs =
                        Pieces.FindPrefab(station.Trim())?.GetComponent<CraftingStation>();
                    if (cs != null)
                    {
                        recipe.m_craftingStation = cs;
                    }
                    else
                    {
                        SundialPlugin.Log.LogWarning(
                            "Ring dial station: unknown crafting station '" + station + "'.");
                    }
                }
            }
            catch (Exception e)
            {
                SundialPlugin.Log.LogWarning("Could not apply the ring dial's recipe: " + e.Message);
            }
        }

        private static void Add()
        {
            try
            {
                // These are the first values only; later changes go through ApplyConfig, which
                // edits the live recipe. A null station setting becomes an empty string here.
                ItemConfig ic = new ItemConfig
                {
                    Name = Token,
                    Description = "$item_sundial_ring_desc",
                    CraftingStation = Cfg.RingStation.Value ?? "",
                    MinStationLevel = 1,
                    Amount = 1,
                    Weight = 0.3f,
                    StackSize = 1
                };
                foreach (RequirementConfig need in Pieces.ParseRecipe(Cfg.RingRecipe.Value))
                {
                    ic.AddRequirement(need);
                }

                // The model is used twice: first as the subject of the icon render, then moved
                // into the prefab by Reskin, so it must survive until then.
                GameObject model = Visual.RingModel.Create();
                // Render the icon at a slight angle.
                Icon = Pieces.RenderIcon(model, Quaternion.Euler(12f, 200f, 0f));
                ic.Icon = Icon;

                CustomItem item = new CustomItem(Prefab, BasePrefab, ic);
                // When the clone fails, nothing else owns the model, so it is destroyed here. The
                // finally block still unsubscribes Add.
                if (item.ItemPrefab == null)
                {
                    UnityEngine.Object.Destroy(model);
                    SundialPlugin.Log.LogError("Cloning BronzeNails failed; no ring dial.");
                    return;
                }
                Reskin(item.ItemPrefab, model);

                // Overrides what the cloned nails carried: one unstackable misc item with a single
                // quality level, no durability, free to teleport and worth nothing.
                ItemDrop.ItemData.SharedData s = item.ItemDrop.m_itemData.m_shared;
                s.m_itemType = ItemDrop.ItemData.ItemType.Misc;
                s.m_maxStackSize = 1;
                s.m_maxQuality = 1;
                s.m_useDurability = false;
                s.m_teleportable = true;
                s.m_value = 0;
                s.m_questItem = false;
                if (Icon != null)
                {
                    s.m_icons = new[] { Icon };
                }

                ItemManager.Instance.AddItem(item);
                _prefab = item.ItemPrefab;
            }
            catch (Exception e)
            {
                SundialPlugin.Log.LogError("Could not register the ring dial: " + e);
            }
            finally
            {
                PrefabManager.OnVanillaPrefabsAvailable -= Add;
            }
        }

        /// <summary>
        /// Replace the copied item's visuals with the model, placed under a "model" child, and its
        /// colliders with a single box that fits the ring.
        /// </summary>
        private static void Reskin(GameObject prefab, GameObject visual)
        {
            Transform root = prefab.transform;
            // The loop runs backwards because DestroyImmediate removes a child at once, which
            // would shift the indices of the remaining children.
            for (int i = root.childCount - 1; i >= 0; i--)
            {
                UnityEngine.Object.DestroyImmediate(root.GetChild(i).gameObject);
            }
            // The copied item may carry several colliders.
            foreach (Collider c in prefab.GetComponents<Collider>())
            {
                UnityEngine.Object.DestroyImmediate(c);
            }
            MeshRenderer mr = prefab.GetComponent<MeshRenderer>();
            if (mr != null)
            {
                UnityEngine.Object.DestroyImmediate(mr);
            }
            MeshFilter mf = prefab.GetComponent<MeshFilter>();
            if (mf != null)
            {
                UnityEngine.Object.DestroyImmediate(mf);
            }

            visual.name = "model";
            visual.transform.SetParent(root, false);
            visual.transform.localPosition = Vector3.zero;
            visual.transform.localRotation = Quaternion.identity;
            SetLayer(visual, prefab.layer);

            // One box, about 9.7 by 10.5 by 5 cm and raised 4 mm, replaces every removed collider.
            BoxCollider c2 = prefab.AddComponent<BoxCollider>();
            c2.center = new Vector3(0f, 0.004f, 0f);
            c2.size = new Vector3(0.0966f, 0.105f, 0.05f);
        }

        /// <summary>
        /// Recursive, so every descendant of the model takes the item's layer, not just its root.
        /// </summary>
        private static void SetLayer(GameObject go, int layer)
        {
            go.layer = layer;
            foreach (Transform t in go.transform)
            {
                SetLayer(t.gameObject, layer);
            }
        }

        /// <summary>
        /// Using the ring opens or closes the dial view. Outside the inventory screen, an
        /// interactable under the cursor that accepts the item gets it first.
        /// </summary>
        [HarmonyLib.HarmonyPatch(typeof(Humanoid), "UseItem")]
        private static class UseItem
        {
            /// <summary>
            /// Returning true lets the game's own UseItem run; returning false replaces it. Only
            /// the local player's ring, held in that player's own inventory, is taken over.
            /// </summary>
            private static bool Prefix(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
            {
                if (__instance != Player.m_localPlayer || item == null || !IsRing(item))
                {
                    return true;
                }
                if (inventory != null && inventory != __instance.GetInventory())
                {
                    return true;
                }
                if (!__instance.GetInventory().ContainsItem(item))
                {
                    return true;
                }

                // When the ring is used outside the inventory screen, a hovered interactable may
                // take it. If it accepts, the interact animation plays and the dial view is left
                // as it was.
                if (!fromInventoryGui)
                {
                    GameObject hover = __instance.GetHoverObject();
                    if (hover != null && hover.GetComponentInParent<Hoverable>() != null)
                    {
                        Interactable intr = hover.GetComponentInParent<Interactable>();
                        if (intr != null && intr.UseItem(__instance, item))
                        {
                            __instance.DoInteractAnimation(hover);
                            return false;
                        }
                    }
                }

                // A toggle, so a second use closes a view that is already open.
                RingDialView.Toggle((Player)__instance);
                return false;
            }
        }
    }
}
