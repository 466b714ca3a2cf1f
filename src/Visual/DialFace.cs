/*
 * Builds the engraved plate textures for one latitude. Get rounds the latitude to tenths and
 * returns cached maps; otherwise Load reads the plate art and numeral atlas once into shared
 * arrays, and Build clones the height map, cuts hour lines, quarter ticks and numerals at angles
 * from DialMath.HourLineAngle, then derives a tinted albedo and a normal map from the cuts.
 * Engrave and Stamp both write through Cut, which keeps a per-pixel depth so overlapping marks do
 * not deepen each other. Failures are logged and give null, and a failed load is never retried.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Jotunn.Utils;
using Sundial.Core;
using UnityEngine;

namespace Sundial.Visual
{
    // Engraves the dial plate: hour lines, shorter ticks for the quarters
    // and Roman numerals for the hours. One set of maps is built per
    // latitude, to a tenth of a degree.
    internal static class DialFace
    {
        /// <summary>
        /// In metres; the textures span the plate's diameter, so n pixels give n / 0.6 pixels per
        /// metre.
        /// </summary>
        public const float PlateRadius = 0.30f;
        /// <summary>
        /// The point all hour lines radiate from, 0.1125 m below the plate centre.
        /// </summary>
        public const float FootZ = -PlateRadius * 0.375f;

        // Where the marks sit, as fractions of the plate's radius.
        const float BandIn = 0.79f, BandOut = 0.925f, Inner = 0.77f;

        /// <summary>
        /// Indexed by hour modulo 12, so index 0 (noon) holds XII.
        /// </summary>
        static readonly string[] Numerals =
            { "XII", "I", "II", "III", "IIII", "V", "VI", "VII", "VIII", "IX", "X", "XI" };

        static bool _loaded, _loadFailed;
        static int _n;
        static Color32[] _albedo;
        static float[] _height;
        static Color32[] _atlas;
        static int _atlasW, _atlasH;
        static readonly Dictionary<string, RectInt> Glyphs = new Dictionary<string, RectInt>();
        static readonly Dictionary<int, Texture2D[]> Cache = new Dictionary<int, Texture2D[]>();

        public static Texture2D[] Get(double latitudeDeg)
        {
            // Example: latitude 51.47 becomes key 515, shared by every latitude from 51.45 to just
            // under 51.55.
            int prec = (int)Math.Round(latitudeDeg * 10);
            // A destroyed texture compares equal to null, so the maps are built again in that
            // case.
            if (Cache.TryGetValue(prec, out var cached) && cached[0] != null) return cached;
            if (!Load()) return null;
            try
            {
                var maps = Build(latitudeDeg);
                Cache[prec] = maps;
                return maps;
            }
            catch (Exception e)
            {
                SundialPlugin.Log.LogWarning("Engraving the dial failed: " + e);
                return null;
            }
        }

        /// <summary>
        /// The double modulo keeps negatives in range: -1 gives 11 ("XI"), 13 gives 1 ("I").
        /// </summary>
        public static string NumeralFor(int hour12) => Numerals[((hour12 % 12) + 12) % 12];

        static bool Load()
        {
            // Only the first call does the work; after one failure every later call returns false
            // straight away.
            if (_loaded) return true;
            if (_loadFailed) return false;
            try
            {
                var albedo = Read("plate_albedo.png", false);
                var height = Read("plate_height.png", true);
                var atlas = Read("numerals.png", true);
                // Only the widths are compared; Build treats both maps as n by n, with n the
                // albedo width.
                if (albedo == null || height == null || atlas == null ||
                    albedo.width != height.width) throw new IOException("plate art missing or mismatched");

                _n = albedo.width;
                _albedo = albedo.GetPixels32();
                var h8 = height.GetPixels32();
                _height = new float[h8.Length];
                // Only the red channel is used, scaled to 0..1.
                for (int i = 0; i < h8.Length; i++) _height[i] = h8[i].r / 255f;
                _atlas = atlas.GetPixels32();
                _atlasW = atlas.width;
                _atlasH = atlas.height;

                // Each usable line is "name x y w h" separated by single spaces; other lines are
                // skipped, and an unparsable number throws and marks the whole load failed.
                foreach (string line in File.ReadAllLines(SundialPlugin.AssetPath("numerals.txt")))
                {
                    string[] p = line.Split(' ');
                    if (p.Length != 5) continue;
                    // Example: in a 256-row atlas, a glyph at y 10 with height 40 starts at
                    // texture row 206.
                    int x = int.Parse(p[1]), y = int.Parse(p[2]), w = int.Parse(p[3]), h = int.Parse(p[4]);
                    // In the file the rows count down from the top; in the
                    // texture, up from the bottom.
                    Glyphs[p[0]] = new RectInt(x, _atlasH - y - h, w, h);
                }
                // The pixels now live in the arrays, so the source textures are no longer needed.
                UnityEngine.Object.Destroy(albedo);
                UnityEngine.Object.Destroy(height);
                UnityEngine.Object.Destroy(atlas);
                _loaded = true;
                return true;
            }
            catch (Exception e)
            {
                _loadFailed = true;
                SundialPlugin.Log.LogWarning("Sundial plate art could not be loaded: " + e.Message);
                return false;
            }
        }

        static Texture2D Read(string file, bool linear)
        {
            string p = SundialPlugin.AssetPath(file);
            if (!File.Exists(p)) return null;
            // The 2×2 size is a placeholder that LoadImage replaces; the height map and atlas are
            // read as linear data so their values are not colour-converted.
            var t = new Texture2D(2, 2, TextureFormat.RGBA32, false, linear);
            return AssetUtils.LoadImage(t, File.ReadAllBytes(p)) ? t : null;
        }

        // ----- building ------------------------------------------------

        static Texture2D[] Build(double lat)
        {
            int n = _n;
            // Example: a 1024-pixel plate gives about 1706.7 pixels per metre.
            float pxPerM = n / (PlateRadius * 2f);
            var cut = (float[])_height.Clone();      // the plate's height, with the marks cut into it
            // Engrave and Stamp receive these two arrays as their height and cut parameters.
            var mark = new float[cut.Length];        // how deep each mark is cut there

            var dial = new Vector2(0f, FootZ);
            // With the constants above, hour lines end at 0.237 m, numerals centre at about 0.257
            // m and ticks are measured from 0.231 m.
            float R = PlateRadius * BandIn;
            float numR = PlateRadius * (BandIn + BandOut) * 0.5f;
            float innerR = PlateRadius * Inner;

            // Hours are cut deeper than the quarters, so an hour still reads
            // at a distance.
            for (int q = 24; q <= 72; q++)
            {
                // q counts quarter hours, so 24..72 covers 6:00 to 18:00: 13 hour lines, 12
                // half-hour ticks and 24 quarter ticks.
                double hour = q / 4.0;
                float ang = (float)(DialMath.HourLineAngle(hour, lat) * Mathf.Deg2Rad);
                // The angle turns from +y towards +x, so 0 points straight along +y from the foot.
                var dir = new Vector2(Mathf.Sin(ang), Mathf.Cos(ang));
                bool isHour = q % 4 == 0, isHalf = q % 2 == 0;

                if (isHour)
                {
                    var outer = RayToCircle(dial, dir, R);
                    // Hour lines leave a 22 mm gap at the foot and run out to R, 2.1 mm wide and
                    // cut 0.42 deep at the centre.
                    Engrave(cut, mark, dial + dir * 0.022f, outer,
                        0.0021f * pxPerM, 0.42f, pxPerM);
                    // Example: hour 15 gives 3, "III"; hour 12 gives 0, "XII".
                    int h12 = ((int)Math.Round(hour)) % 12;
                    var center = RayToCircle(dial, dir, numR);
                    Stamp(cut, mark, Numerals[h12], center, 0.02511f, pxPerM);
                }
                else
                {
                    var outer = RayToCircle(dial, dir, R);
                    // Half-hour ticks start at 0.211 m and quarter ticks at 0.223 m, so half hours
                    // are longer as well as wider (1.6 against 1.1 mm).
                    var inner = RayToCircle(dial, dir, isHalf ? innerR - 0.02f : innerR - 0.008f);
                    Engrave(cut, mark, inner, outer, (isHalf ? 0.0016f : 0.0011f) * pxPerM, 0.34f, pxPerM);
                }
            }

            // The plate itself, read back as colors and normals.
            var albedo = new Color32[_albedo.Length];
            var patina = new Color(0.16f, 0.11f, 0.07f);
            var ochre = new Color(0.25f, 0.47f, 0.40f);
            for (int i = 0; i < albedo.Length; i++)
            {
                float t = mark[i];
                if (t <= 0f) { albedo[i] = _albedo[i]; continue; }
                var c = (Color)_albedo[i];
                // Depth saturates at about 0.417: an hour-line centre (0.42) moves 25% toward
                // ochre and then 62% toward patina, while a numeral's deepest 0.40 reaches 96% of
                // that.
                float amt = Mathf.Clamp01(t * 2.4f);
                var col = Color.Lerp(c, ochre, amt * 0.25f);
                col = Color.Lerp(col, patina, amt * 0.62f);
                albedo[i] = col;
            }

            var normals = new Color32[cut.Length];
            for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                int i = y * n + x;
                int xm = Math.Max(0, x - 1), xp = Math.Min(n - 1, x + 1);
                int ym = Math.Max(0, y - 1), yp = Math.Min(n - 1, y + 1);
                // Central differences of the cut height, clamped at the borders and scaled by 3.2,
                // are packed from -1..1 into 0..255 per channel.
                float dx = (cut[y * n + xp] - cut[y * n + xm]) * 3.2f;
                float dy = (cut[yp * n + x] - cut[ym * n + x]) * 3.2f;
                var norm = new Vector3(-dx, -dy, 1f).normalized;
                normals[i] = new Color32(
                    (byte)((norm.x * 0.5f + 0.5f) * 255),
                    (byte)((norm.y * 0.5f + 0.5f) * 255),
                    (byte)((norm.z * 0.5f + 0.5f) * 255), 255);
            }

            // The albedo is sRGB and the normal map linear; Apply(true, true) builds the mipmaps
            // and drops the CPU copy, so these textures cannot be read back.
            var albedoTex = new Texture2D(n, n, TextureFormat.RGBA32, true, false)
                { name = "Sundial_PlateAlbedo_" + lat.ToString("0.0") };
            albedoTex.wrapMode = TextureWrapMode.Clamp;
            albedoTex.anisoLevel = 4;
            albedoTex.SetPixels32(albedo);
            albedoTex.Apply(true, true);

            var normalTex = new Texture2D(n, n, TextureFormat.RGBA32, true, true)
                { name = "Sundial_PlateNormal_" + lat.ToString("0.0") };
            normalTex.wrapMode = TextureWrapMode.Clamp;
            normalTex.anisoLevel = 4;
            normalTex.SetPixels32(normals);
            normalTex.Apply(true, true);
            // Mats.PlateFor reads index 0 as the main texture and index 1 as the bump map.
            return new[] { albedoTex, normalTex };
        }

        // Where a ray from a point inside a circle crosses its edge.
        static Vector2 RayToCircle(Vector2 from, Vector2 dir, float r)
        {
            // Solves |from + t·dir| = r for the larger root, with dir of unit length. Example:
            // from (0, -0.1125) straight up with r 0.237 gives t 0.3495, the point (0, 0.237).
            float a = Vector2.Dot(from, dir);
            float c = from.sqrMagnitude - r * r;
            float t = -a + Mathf.Sqrt(Mathf.Max(0f, a * a - c));
            return from + dir * t;
        }

        /// <summary>
        /// Plate metres to texel coordinates with the plate centre at the texture centre; the -0.5
        /// puts integer coordinates on texel centres.
        /// </summary>
        static Vector2 ToPx(Vector2 plate, float pxPerM) =>
            new Vector2((plate.x + PlateRadius) * pxPerM - 0.5f, (plate.y + PlateRadius) * pxPerM - 0.5f);

        // A cut along a straight line: deep in the middle, feathered at the
        // edges.
        static void Engrave(float[] height, float[] cut, Vector2 a, Vector2 b,
            float widthPx, float depth, float pxPerM)
        {
            Vector2 pa = ToPx(a, pxPerM), pb = ToPx(b, pxPerM);
            // The box around the segment is padded by half the width plus one pixel so the
            // feathered edge is not clipped.
            float pad = widthPx * 0.5f + 1f;
            int x0 = Mathf.FloorToInt(Mathf.Min(pa.x, pb.x) - pad), x1 = Mathf.CeilToInt(Mathf.Max(pa.x, pb.x) + pad);
            int y0 = Mathf.FloorToInt(Mathf.Min(pa.y, pb.y) - pad), y1 = Mathf.CeilToInt(Mathf.Max(pa.y, pb.y) + pad);
            var seg = pb - pa;
            // The floor keeps a zero-length segment from dividing by zero; it then engraves a
            // round dot.
            float len2 = Mathf.Max(1e-6f, seg.sqrMagnitude);
            for (int y = Math.Max(0, y0); y <= Math.Min(_n - 1, y1); y++)
            for (int x = Math.Max(0, x0); x <= Math.Min(_n - 1, x1); x++)
            {
                var p = new Vector2(x, y);
                // Clamping u to the segment rounds off its ends; depth falls linearly from full at
                // the centre line to zero at half the width, so a pixel halfway out gets half the
                // depth.
                float u = Mathf.Clamp01(Vector2.Dot(p - pa, seg) / len2);
                float d = Vector2.Distance(p, pa + seg * u) / (widthPx * 0.5f);
                if (d >= 1f) continue;
                float k = (1f - d) * depth;
                Cut(height, cut, y * _n + x, k);
            }
        }

        // A numeral from the atlas, sampled bilinearly and standing upright
        // towards the rim.
        static void Stamp(float[] height, float[] cut, string glyph, Vector2 at,
            float heightM, float pxPerM)
        {
            if (!Glyphs.TryGetValue(glyph, out RectInt r)) return;
            // Texels-to-pixels factor that makes the glyph heightM metres tall on the plate.
            float scale = heightM * pxPerM / r.height;
            // The radial direction is taken from the plate centre, not from the line foot; at the
            // centre it falls back to +y.
            var norm = at.sqrMagnitude > 1e-8f ? at.normalized : Vector2.up;
            var side = new Vector2(norm.y, -norm.x);
            Vector2 pc = ToPx(at, pxPerM);
            float w = r.width * 0.5f * scale, h = r.height * 0.5f * scale;
            // Half the glyph's diagonal plus 2 pixels covers the glyph at any rotation.
            float reach = Mathf.Sqrt(w * w + h * h) + 2f;
            for (int y = Mathf.Max(0, Mathf.FloorToInt(pc.y - reach)); y <= Mathf.Min(_n - 1, Mathf.CeilToInt(pc.y + reach)); y++)
            for (int x = Mathf.Max(0, Mathf.FloorToInt(pc.x - reach)); x <= Mathf.Min(_n - 1, Mathf.CeilToInt(pc.x + reach)); x++)
            {
                var dpos = new Vector2(x, y) - pc;
                float u = Vector2.Dot(dpos, side) / scale + r.width * 0.5f;
                float v = Vector2.Dot(dpos, norm) / scale + r.height * 0.5f;
                // The last row and column are excluded so SampleAtlas's +1 neighbours stay inside
                // the glyph's rect.
                if (u < 0 || v < 0 || u >= r.width - 1 || v >= r.height - 1) continue;
                float a = SampleAtlas(r.x + u, r.y + v);
                if (a <= 0.01f) continue;
                // Numerals are cut at up to 0.40, scaled by the sampled atlas value.
                Cut(height, cut, y * _n + x, a * 0.40f);
            }
        }

        /// <summary>
        /// Bilinear blend of the red channel of four atlas texels, returned as 0..1; callers keep
        /// x+1 and y+1 within the atlas.
        /// </summary>
        static float SampleAtlas(float x, float y)
        {
            int x0 = (int)x, y0 = (int)y;
            float fx = x - x0, fy = y - y0;
            float a = _atlas[y0 * _atlasW + x0].r;
            float b = _atlas[y0 * _atlasW + x0 + 1].r;
            float c = _atlas[(y0 + 1) * _atlasW + x0].r;
            float d = _atlas[(y0 + 1) * _atlasW + x0 + 1].r;
            return Mathf.Lerp(Mathf.Lerp(a, b, fx), Mathf.Lerp(c, d, fx), fy) / 255f;
        }

        static void Cut(float[] height, float[] cut, int i, float depth)
        {
            // A mark crossing another mark only goes as deep as the deeper one.
            if (depth <= cut[i]) return;
            // Only the extra depth is removed: a pixel cut 0.2 and then 0.42 ends 0.42 below the
            // plate, not 0.62.
            height[i] -= depth - cut[i];
            cut[i] = depth;
        }
    }
}
