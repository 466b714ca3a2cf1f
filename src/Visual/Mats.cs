/*
 * Holds the shared materials for the pieces as static fields. Init copies a bronze material from a
 * vanilla prefab when one is found and otherwise builds a plain one; it also makes every stone
 * style's materials, a see-through shadow, the base plate and chalk, creating most of them only
 * while their slot is empty. PlateFor copies the base plate per tenth of a degree and gives it
 * DialFace's textures, and Worn makes darker, cracked copies cached by instance ID and level.
 * Created materials are hidden and not saved, and Std falls back through several shaders.
 */
using System.Collections.Generic;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace Sundial.Visual
{
    // The materials behind our pieces: bronze copied from a vanilla prefab
    // where one is found, the engraved plate per latitude, chalk, a
    // see-through shadow, the stone styles, and worn copies of materials.
    internal static class Mats
    {
        public static Material Bronze, Plate, Chalk, Shadow;
        public static StoneStyle Style = StoneStyle.Granite;
        /// <summary>
        /// These follow whatever Style currently holds, so changing Style switches what they
        /// return.
        /// </summary>
        public static Material Stone => Style.Stone;
        public static Material Paving => Style.Paving;
        public static Material Carve => Style.Carve;

        static bool _vanilla;
        /// <summary>
        /// The vanilla bronze's own colour, which ShadeBronze multiplies.
        /// </summary>
        static Color _nails;
        static readonly Dictionary<int, Material> PlateByLat = new Dictionary<int, Material>();

        static readonly int Metallic = Shader.PropertyToID("_Metallic");
        static readonly int Glossiness = Shader.PropertyToID("_Glossiness");
        static readonly int MainTex = Shader.PropertyToID("_MainTex");
        static readonly int BumpMap = Shader.PropertyToID("_BumpMap");
        static readonly int BumpScale = Shader.PropertyToID("_BumpScale");

        public static void Init()
        {
            // Once the vanilla bronze has been found there is nothing left to
            // do; until then every call tries again.
            if (_vanilla) return;

            // FindMat gives null when the prefab lookup throws or finds no such material, so this
            // stays null until one of these prefabs can be found.
            var vanillaBronze = FindMat("BronzeNails", "bronzenails") ??
                                FindMat("Bronze", "bronze");

            foreach (var s in StoneStyle.All) MakeStone(s);
            if (Shadow == null)
                Shadow = SeeThrough("Shadow", new Color(0.02f, 0.015f, 0.01f, 0.60f));

            if (vanillaBronze != null)
            {
                // The vanilla material is shared with other pieces, so tint
                // a copy of it and leave the original alone.
                if (Bronze == null || !Bronze.name.EndsWith("_v"))
                {
                    Bronze = new Material(vanillaBronze) { name = "Sundial_Bronze_v", hideFlags = HideFlags.HideAndDontSave };
                    _nails = vanillaBronze.HasProperty("_Color") ? vanillaBronze.color : Color.white;
                    ShadeBronze(false);
                    Bronze.DisableKeyword("_VALUENOISEVERTEX_ON");
                    SetF(Bronze, Shader.PropertyToID("_ValueNoiseVertex"), 0f);
                }
            }
            else
            {
                if (Bronze == null) Bronze = Std("Bronze", new Color(0.64f, 0.46f, 0.24f), 0.85f, 0.55f);
            }

            if (Plate == null) Plate = Std("Plate", new Color(0.64f, 0.46f, 0.24f), 0.55f, 0.30f);
            if (Chalk == null) Chalk = Std("Chalk", StoneStyle.PaleChalk, 0f, 0.02f);
            // Set last, so that once it is true the next Init returns at once.
            _vanilla = vanillaBronze != null;
        }

        // Tints the copy of the vanilla bronze, brighter for icons.
        internal static void ShadeBronze(bool icon)
        {
            // Only the vanilla copy is tinted; the fallback bronze keeps its own colour.
            if (Bronze == null || !Bronze.name.EndsWith("_v")) return;
            // Example: a white vanilla colour gives (0.45, 0.36, 0.27) in the world and (0.75,
            // 0.72, 0.68) for icons.
            Bronze.color = _nails * (icon
                ? new Color(0.75f, 0.72f, 0.68f, 1f)
                : new Color(0.45f, 0.36f, 0.27f, 1f));
            SetF(Bronze, Metallic, icon ? 0.75f : 0.55f);
            SetF(Bronze, Glossiness, icon ? 0.32f : 0.18f);
        }

        static void MakeStone(StoneStyle s)
        {
            // A style with an empty Id names its materials without a suffix, such as
            // "Sundial_Stone".
            var suffix = s.Id.Length == 0 ? "" : "_" + s.Id;
            // The two normal maps are loaded once and shared by every style.
            if (_stoneNormal == null)
                _stoneNormal = LoadTex("stone_normal.png", true, TextureWrapMode.Repeat);
            if (_pavingNormal == null)
                _pavingNormal = LoadTex("paving_normal.png", true, TextureWrapMode.Repeat);
            if (s.Stone == null)
            {
                s.Stone = Std("Stone" + suffix, s.StoneTint, 0f, s.Gloss);
                // A style-specific picture is tried first, then the common one.
                var tex = LoadTex(s.Suffixed("stone_albedo.png"), false, TextureWrapMode.Repeat)
                          ?? LoadTex("stone_albedo.png", false, TextureWrapMode.Repeat);
                if (tex != null && s.Stone != null) s.Stone.SetTexture(MainTex, tex);
                SetNormal(s.Stone, _stoneNormal, 0.9f * s.Bump);
            }
            if (s.Paving == null)
            {
                s.Paving = Std("Paving" + suffix, s.PavingTint, 0f, s.PavingGloss);
                var tex = LoadTex(s.Suffixed("paving_albedo.png"), false, TextureWrapMode.Repeat)
                          ?? LoadTex("paving_albedo.png", false, TextureWrapMode.Repeat);
                if (tex != null && s.Paving != null) s.Paving.SetTexture(MainTex, tex);
                SetNormal(s.Paving, _pavingNormal, 1.1f * s.Bump);
            }
            if (s.Carve == null) s.Carve = Std("Carve" + suffix, s.CarveColor, s.CarveMetal, s.CarveGloss);
            if (s.Chalk == null) s.Chalk = Std("Chalk" + suffix, s.ChalkColor, 0f, 0.02f);
        }

        /// <summary>
        /// Null when the file is missing, in which case SetNormal leaves the material without a
        /// bump map.
        /// </summary>
        static Texture2D _stoneNormal, _pavingNormal;

        static void SetNormal(Material m, Texture2D n, float scale)
        {
            if (m == null || n == null || !m.HasProperty(BumpMap)) return;
            m.SetTexture(BumpMap, n);
            SetF(m, BumpScale, scale);
            m.EnableKeyword("_NORMALMAP");
        }

        // ----- worn pieces -------------------------------------------------

        static readonly Dictionary<long, Material> WornByMat = new Dictionary<long, Material>();
        static readonly Dictionary<long, Texture2D> CrackedTex = new Dictionary<long, Texture2D>();

        // A copy of @m that looks @level steps older. One per material and
        // level.
        public static Material Worn(Material m, int level)
        {
            // A null material or a level of zero or less is returned unchanged.
            if (m == null || level <= 0) return m;
            // Instance ID shifted two bits with the level in the low bits: ID 100 at level 2 gives
            // key 402.
            long key = ((long)m.GetInstanceID() << 2) | (uint)level;
            if (WornByMat.TryGetValue(key, out var cached) && cached != null) return cached;

            var out_ = new Material(m)
            {
                name = m.name + "_wear" + level,
                hideFlags = HideFlags.HideAndDontSave
            };
            try
            {
                var tex = out_.HasProperty(Shader.PropertyToID("_MainTex"))
                    ? out_.GetTexture(Shader.PropertyToID("_MainTex")) as Texture2D : null;
                // Only textures with a CPU copy can be cracked, because GetPixels32 needs one.
                if (tex != null && tex.isReadable)
                    out_.SetTexture(Shader.PropertyToID("_MainTex"), Cracked(tex, level));
                // The tint is darkened as well, which is all that shows where
                // there is no readable picture to crack.
                if (out_.HasProperty(Shader.PropertyToID("_Color")))
                {
                    // Level 1 keeps 80% of the tint and 75% of the gloss; any higher level keeps
                    // 60% and 50%.
                    float v = level == 1 ? 0.80f : 0.60f;
                    Color c = out_.color;
                    out_.color = new Color(c.r * v, c.g * v, c.b * v, c.a);
                }
                if (out_.HasProperty(Glossiness))
                    out_.SetFloat(Glossiness, out_.GetFloat(Glossiness) * (level == 1 ? 0.75f : 0.5f));
            }
            catch (System.Exception e)
            {
                SundialPlugin.Log.LogWarning("Could not make the worn look of " + m.name + ": " + e.Message);
            }
            // Even after an exception the copy is cached and returned, with whatever changes were
            // made before it.
            WornByMat[key] = out_;
            return out_;
        }

        static Texture2D Cracked(Texture2D t, int level)
        {
            long key = ((long)t.GetInstanceID() << 2) | (uint)level;
            if (CrackedTex.TryGetValue(key, out var got) && got != null) return got;

            int w = t.width, h = t.height;
            var px = t.GetPixels32();
            // The seed depends only on level and width, so equal sizes and levels crack alike;
            // mask values are read as 0..255 strengths, where 0 leaves the pixel alone.
            var mask = Sundial.Core.CrackPattern.Mask(w, h, level, 977 * level + w);
            for (int i = 0; i < px.Length; i++)
            {
                if (mask[i] == 0) continue;
                // Full strength keeps 28% of the colour; a mask value of 128 keeps about 64%.
                float d = 1f - 0.72f * (mask[i] / 255f);
                px[i] = new Color32((byte)(px[i].r * d), (byte)(px[i].g * d), (byte)(px[i].b * d), px[i].a);
            }

            // The copy keeps the source's wrap and filtering; Apply(true, true) builds mipmaps and
            // drops the CPU copy.
            var n = new Texture2D(w, h, TextureFormat.RGBA32, true, false)
                { name = t.name + "_wear" + level, wrapMode = t.wrapMode, anisoLevel = t.anisoLevel };
            n.hideFlags = HideFlags.HideAndDontSave;
            n.SetPixels32(px);
            n.Apply(true, true);
            CrackedTex[key] = n;
            return n;
        }

        public static Texture2D LoadTex(string file, bool linear, TextureWrapMode wrap)
        {
            try
            {
                string path = SundialPlugin.AssetPath(file);
                if (!System.IO.File.Exists(path)) return null;
                // The 2×2 size is a placeholder that LoadImage replaces.
                var t = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear)
                    { name = "Sundial_" + file, wrapMode = wrap, anisoLevel = 4 };
                // A picture that fails to decode gives null, and exceptions are logged and also
                // give null.
                if (!AssetUtils.LoadImage(t, System.IO.File.ReadAllBytes(path))) return null;
                t.wrapMode = wrap;   // LoadImage can reset it
                return t;
            }
            catch (System.Exception e)
            {
                SundialPlugin.Log.LogWarning("Could not load " + file + ": " + e.Message);
                return null;
            }
        }

        static Material SeeThrough(string name, Color c)
        {
            var shader = Shader.Find("Sprites/Default");
            // Without this shader there is no shadow material, and Init tries again on a later
            // call.
            if (shader == null) return null;
            return new Material(shader)
            {
                name = "Sundial_" + name, hideFlags = HideFlags.HideAndDontSave, color = c
            };
        }

        // The plate engraved for a latitude, cached per tenth of a degree.
        public static Material PlateFor(double latitudeDeg)
        {
            // Init runs first so Plate exists and the vanilla bronze is looked for again.
            Init();
            // Same tenth-of-a-degree rounding as DialFace, so both caches use the same key; 47.26
            // becomes 473.
            int prec = (int)System.Math.Round(latitudeDeg * 10);
            if (PlateByLat.TryGetValue(prec, out var cached) && cached != null) return cached;

            var maps = DialFace.Get(latitudeDeg);
            // The plain Plate is not cached here, so a later call tries again, though DialFace
            // gives up for good once its art has failed to load.
            if (maps == null || Plate == null) return Plate;

            var m = new Material(Plate)
            {
                name = "Sundial_Plate_" + latitudeDeg.ToString("0.0"),
                hideFlags = HideFlags.HideAndDontSave
            };
            // The colour multiplies the engraved albedo in place of Plate's bronze tint.
            m.color = new Color(0.66f, 0.63f, 0.60f);
            m.SetTexture(MainTex, maps[0]);
            // Fallback shaders from Std may have no bump map, so the normal map is applied only
            // where there is one.
            if (m.HasProperty(BumpMap))
            {
                m.SetTexture(BumpMap, maps[1]);
                SetF(m, BumpScale, 1f);
                m.EnableKeyword("_NORMALMAP");
            }
            PlateByLat[prec] = m;
            return m;
        }

        static Material FindMat(string prefabName, string matName)
        {
            GameObject go = null;
            try { go = PrefabManager.Instance.GetPrefab(prefabName); } catch { }
            if (go == null) return null;

            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null) continue;
                foreach (var m in r.sharedMaterials)
                {
                    if (m == null) continue;
                    // Accepts the exact name or that name followed by a space, as in "bronze
                    // (Instance)".
                    if (m.name == matName || m.name.StartsWith(matName + " ", System.StringComparison.Ordinal))
                        return m;
                }
            }
            return null;
        }

        static Material Std(string name, Color c, float metallic, float gloss)
        {
            // The first shader found is used; with none of them found, null is returned.
            var shader = Shader.Find("Standard")
                         ?? Shader.Find("Legacy Shaders/Diffuse")
                         ?? Shader.Find("Sprites/Default")
                         ?? Shader.Find("Hidden/Internal-Colored");
            if (shader == null) return null;

            var m = new Material(shader)
            {
                name = "Sundial_" + name,
                hideFlags = HideFlags.HideAndDontSave,
                color = c
            };
            SetF(m, Metallic, metallic);
            SetF(m, Glossiness, gloss);
            return m;
        }

        static void SetF(Material m, int id, float v)
        {
            // Missing properties and a null material are ignored, so the results of Std can be
            // passed here unchecked.
            if (m != null && m.HasProperty(id)) m.SetFloat(id, v);
        }
    }
}
