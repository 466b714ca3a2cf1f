/*
 * Places test pieces, holds the camera at fixed poses and hours, and turns screenshots into
 * numbers on how the bronze finish and its chalk lines read, logging each result and checking the
 * current finish against fixed limits. BronzeScene drives the run: it builds the scene, caches a
 * pixel mask per view, swaps material values on the shared bronze, and reduces every capture to
 * per-variant figures. HoldCamera and ReleaseCamera must be paired, since they share the saved
 * field of view in _heldFov. ShadowOutline and Compare turn a projected mesh and two captures into
 * a pixel mask and lightness statistics. Settle waits until building supports stop changing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Sundial.Core;
using Sundial.Gameplay;
using Sundial.Visual;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace Sundial.Dev
{
    public partial class SelfTest : MonoBehaviour
    {
        /// <summary>
        /// Writes one log line for a material: shader name and support, render queue, keywords,
        /// then every colour, float and range property plus each texture that is set; other
        /// property types are skipped, and a null material or shader logs "material: none".
        /// </summary>
        private static void DumpMaterial(Material m, Action<string> note)
        {
            if (m == null || m.shader == null) { note("material: none"); return; }

            var s = m.shader;
            var shown = new List<string>();
            for (int i = 0; i < s.GetPropertyCount(); i++)
            {
                string name = s.GetPropertyName(i);
                switch (s.GetPropertyType(i))
                {
                    case ShaderPropertyType.Color:
                        shown.Add($"{name}={m.GetColor(name)}");
                        break;
                    case ShaderPropertyType.Float:
                    case ShaderPropertyType.Range:
                        // Invariant culture with "0.###" keeps the log the same on every locale,
                        // so 0.5 prints as "0.5" and 0.12345 as "0.123".
                        shown.Add($"{name}={m.GetFloat(name).ToString("0.###", CultureInfo.InvariantCulture)}");
                        break;
                    case ShaderPropertyType.Texture:
                        Texture t = m.GetTexture(name);
                        if (t != null) shown.Add($"{name}={t.name}");
                        break;
                }
            }
            note($"material {m.name}: shader '{s.name}' supported {s.isSupported}, queue {m.renderQueue}, keywords [{string.Join(" ", m.shaderKeywords)}] {string.Join("; ", shown)}");
        }

        /// <summary>
        /// Builds a w×h mask that is true inside the screen outline formed by the shadow mesh's
        /// vertices taken in order as a polygon, pulled in by shrink pixels from each edge. With no
        /// mesh or fewer than three vertices the mask is all false.
        /// </summary>
        private static bool[] ShadowOutline(Camera cam, MeshFilter shadow, int w, int h, int shrink)
        {
            var mask = new bool[w * h];
            if (shadow == null || shadow.sharedMesh == null) return mask;

            // Scales from the camera's pixel size to the mask size, e.g. a 1920-pixel-wide camera
            // and w = 480 give sx = 0.25.
            float sx = (float)w / cam.pixelWidth;
            float sy = (float)h / cam.pixelHeight;
            var p2 = new List<Vector2>();
            foreach (Vector3 v in shadow.sharedMesh.vertices)
            {
                Vector3 p = cam.WorldToScreenPoint(shadow.transform.TransformPoint(v));
                p2.Add(new Vector2(p.x * sx, p.y * sy));
            }
            if (p2.Count < 3) return mask;

            // Only the polygon's bounding box, clamped to the mask, is scanned; pixels outside it
            // stay false.
            int x0 = Mathf.Max(0, (int)p2.Min(p => p.x));
            int x1 = Mathf.Min(w - 1, (int)p2.Max(p => p.x) + 1);
            int y0 = Mathf.Max(0, (int)p2.Min(p => p.y));
            int y1 = Mathf.Min(h - 1, (int)p2.Max(p => p.y) + 1);

            // Shoelace sum: its sign gives the winding, so the edge test below measures inward
            // distance whether the vertices run clockwise or anticlockwise.
            float area = 0f;
            for (int k = 0; k < p2.Count; k++)
            {
                Vector2 a = p2[k], b = p2[(k + 1) % p2.Count];
                area += a.x * b.y - a.y * b.x;
            }
            float sign = Mathf.Sign(area);

            for (int gy = y0; gy <= y1; gy++)
            {
                for (int gx = x0; gx <= x1; gx++)
                {
                    bool inside = true;
                    for (int k = 0; k < p2.Count && inside; k++)
                    {
                        Vector2 a = p2[k], e = p2[(k + 1) % p2.Count] - a;
                        float len = e.magnitude;
                        // Edges shorter than 0.01 pixels would divide by almost zero and carry no
                        // direction, so they are ignored.
                        if (len < 0.01f) continue;
                        // Signed distance of the pixel from the edge line, positive inward. For
                        // edge (0,0)→(10,0) with positive winding and pixel (5,3): (10·3 − 0)/10 =
                        // 3, so the pixel counts as inside for shrink up to 3. A pixel is kept
                        // only if it clears every edge.
                        inside = sign * (e.x * (gy - a.y) - e.y * (gx - a.x)) / len >= shrink;
                    }
                    mask[gy * w + gx] = inside;
                }
            }
            return mask;
        }

        /// <summary>
        /// Compares lightness of the masked pixels in a capture without the parts (off) and one
        /// with them (with). It returns the pixel count, both means, their correlation, and for
        /// pixels darker or brighter than their neighbourhood in off, the bright-minus-dark
        /// contrast in both captures. Mismatched or missing arrays give an empty result.
        /// </summary>
        private static ShadowPixels Compare(Color32[] off, Color32[] with, bool[] mask, int w, int h)
        {
            var r = new ShadowPixels();
            if (off == null || with == null || off.Length != with.Length || mask.Length != off.Length) return r;

            // Summed-area tables, one row and column larger than the image, hold the masked
            // lightness and masked pixel count of every rectangle from the origin, so any window's
            // total costs four lookups.
            var sum = new double[(w + 1) * (h + 1)];
            var cnt = new int[(w + 1) * (h + 1)];
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    int i = y * w + x, k = (y + 1) * (w + 1) + (x + 1), top = k - (w + 1);
                    // Each cell adds the left and upper cells and removes their shared corner,
                    // which would otherwise be counted twice.
                    sum[k] = sum[k - 1] + sum[top] - sum[top - 1] + (mask[i] ? Light(off[i]) : 0);
                    cnt[k] = cnt[k - 1] + cnt[top] - cnt[top - 1] + (mask[i] ? 1 : 0);
                }
            }
            double so = 0, sw = 0, soo = 0, sww = 0, sow = 0;
            double ls = 0, lw = 0, hs = 0, hw = 0;
            int p = 0, lines = 0, halo = 0;
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    int i = y * w + x;
                    if (!mask[i]) continue;
                    double o = Light(off[i]), t = Light(with[i]);
                    p++; so += o; sw += t; soo += o * o; sww += t * t; sow += o * t;

                    // A 25×25 window centred on the pixel, cut at the image edges; at x = 5 it
                    // spans columns 0 to 17.
                    int x0 = Mathf.Max(0, x - 12), x1 = Mathf.Min(w, x + 12 + 1);
                    int y0 = Mathf.Max(0, y - 12), y1 = Mathf.Min(h, y + 12 + 1);
                    // Count and sum of masked pixels in the window, taken as corner differences;
                    // only masked pixels go into the local mean.
                    int count = cnt[y1 * (w + 1) + x1] - cnt[y0 * (w + 1) + x1] - cnt[y1 * (w + 1) + x0] + cnt[y0 * (w + 1) + x0];
                    double local = (sum[y1 * (w + 1) + x1] - sum[y0 * (w + 1) + x1] - sum[y1 * (w + 1) + x0] + sum[y0 * (w + 1) + x0]) / Math.Max(1, count);

                    // A pixel below 88 % of its local mean counts as a line; one above 98 % counts
                    // as the surrounding light; those in between go into neither group.
                    if (o < local * 0.88) { lines++; ls += o; lw += t; }
                    else if (o > local * 0.98) { halo++; hs += o; hw += t; }
                }
            }
            r.Pixels = p;
            r.Lines = lines;
            if (p == 0) return r;
            r.Off = so / p;
            r.With = sw / p;
            // Variances and covariance from the running sums as mean of squares minus square of
            // mean; near-zero variance makes the correlation 0 rather than a division by almost
            // nothing.
            double vo = soo / p - r.Off * r.Off, vw = sww / p - r.With * r.With, cv = sow / p - r.Off * r.With;
            r.Corr = vo > 1e-6 && vw > 1e-6 ? cv / Math.Sqrt(vo * vw) : 0.0;
            // Contrast is reported only when both groups have pixels; otherwise LineOff and
            // LineWith keep their defaults.
            if (lines > 0 && halo > 0) { r.LineOff = hs / halo - ls / lines; r.LineWith = hw / halo - lw / lines; }
            return r;
        }

        /// <summary>
        /// Stops the game camera from moving the view, hides the HUD and sets pose and field of
        /// view. The original field of view is saved only when nothing is held yet, so a second
        /// hold does not overwrite it with the test value.
        /// </summary>
        private void HoldCamera(Pose pose, float fov)
        {
            Camera cam = Utils.GetMainCamera();
            GameCamera.instance.enabled = false;
            Hud.instance.m_userHidden = true;
            if (_heldFov <= 0f) _heldFov = cam.fieldOfView;
            cam.fieldOfView = fov;
            cam.transform.SetPositionAndRotation(pose.position, pose.rotation);
        }

        /// <summary>
        /// Restores the saved field of view, clears the saved value to 0 so the next hold saves
        /// afresh, and hands the camera and HUD back.
        /// </summary>
        private void ReleaseCamera()
        {
            Camera cam = Utils.GetMainCamera();
            if (_heldFov > 0f) cam.fieldOfView = _heldFov;
            _heldFov = 0f;
            GameCamera.instance.enabled = true;
            Hud.instance.m_userHidden = false;
        }

        /// <summary>
        /// Highlights the piece once per frame while the condition holds and stops as soon as the
        /// piece is gone.
        /// </summary>
        private IEnumerator KeepLit(WearNTear wnt, Func<bool> while_)
        {
            while (while_() && wnt != null)
            {
                wnt.Highlight();
                yield return null;
            }
        }

        /// <summary>
        /// Each view is shot at three hours of the day; the parts are hidden, painted magenta once
        /// to find their pixels, then shot with every bronze variant, and each shot is measured
        /// within the mask.
        /// </summary>
        private IEnumerator BronzeScene()
        {
            // A mounted sundial and a circle, the circle spawned 0.8 m above the ground.
            Player p = Player.m_localPlayer;
            yield return Run(SetSky(12f, "Clear"));
            yield return Run(FindSpot(26f, 45f));
            Vector3 at = _spot;

            // Both settings are changed for spawning and put back later, LevelGround after one
            // second and AutoAlign only after the eight-second wait.
            bool level = Cfg.LevelGround.Value, auto = Cfg.AutoAlign.Value;
            Cfg.LevelGround.Value = false;
            Cfg.AutoAlign.Value = true;
            SundialPiece dial = Spawn("piece_sundial", Ground(at + new Vector3(0f, 0f, -5f)), 0f)
                ?.GetComponent<SundialPiece>();
            Vector3 spawn = Ground(at + new Vector3(0f, 0f, 7f));
            spawn.y += 0.8f;
            SundialPiece circle = Spawn("piece_suncircle", spawn, 0f)?.GetComponent<SundialPiece>();
            if (dial == null || circle == null) { Cfg.LevelGround.Value = level; Cfg.AutoAlign.Value = auto; yield break; }

            // WearNTear is switched off on both pieces before the wait.
            foreach (SundialPiece n in new[] { dial, circle })
                n.GetComponent<WearNTear>().enabled = false;
            yield return Wait(1f);

            Cfg.LevelGround.Value = level;
            Warp(p, Ground(at + new Vector3(0f, 0f, -18f)) + Vector3.up * 0.3f);

            // The grass sways and shifts between two frames, which would read as
            // surface change where none happened.
            ClutterSystem grass = ClutterSystem.instance;
            if (grass != null) { grass.enabled = false; grass.ClearAll(); }
            yield return Wait(8f);
            Cfg.AutoAlign.Value = auto;

            var model = (SundialModel)dial.Model;
            Renderer gnomon = model.Plate.Find("gnomon").GetComponent<Renderer>();
            Renderer rim = model.Plate.Find("rim").GetComponent<Renderer>();
            Renderer bead = circle.GetComponentsInChildren<Renderer>(true)
                .FirstOrDefault(r => r.name == "nodus");

            Material bronze = Mats.Bronze;
            // The bronze of the game's BronzeNails item is the reference: its material is logged
            // beside ours, and tried variants scale its colour.
            Material reference = ObjectDB.instance.GetItemPrefab("BronzeNails").GetComponentsInChildren<Renderer>(true)
                .SelectMany(r => r.sharedMaterials).FirstOrDefault(m => m != null && m.name.StartsWith("bronzenails"));
            DumpMaterial(reference, Note); // the hammer nail bronze, the reference
            DumpMaterial(bronze, Note);    // our own bronze, for the log

            // A magenta copy of the chalk material, painted onto the parts for one shot, marks
            // which pixels they cover; it is destroyed at the end.
            var mask = new Material(Mats.Chalk) { name = "test_magenta", color = new Color(0.65f, 0f, 0.65f) };
            Vector3 centre = dial.transform.position + Vector3.up * 0.985f * 1.15f;

            Vector3 side = centre + new Vector3(0.45f, 0.45f, -0.75f);
            var views = new List<(string view, Pose pose, Renderer[] parts)>
            {
                ("top", TopView(dial), new[] { gnomon }),
                ("side", new Pose(side, Quaternion.LookRotation(centre + Vector3.up * 0.08f - side)), new[] { gnomon }),
                ("rim", new Pose(side, Quaternion.LookRotation(centre + Vector3.up * 0.08f - side)), new[] { rim }),
            };
            if (bead != null)
            {
                Vector3 c = bead.bounds.center;
                Vector3 pos = c + new Vector3(0.5f, 0.9f, -1.3f);
                views.Add(("bead", new Pose(pos, Quaternion.LookRotation(c - pos)), new[] { bead }));
            }

            // The colour now and a palette to try on it.
            Color own = bronze.color;
            int shMetal = Shader.PropertyToID("_Metallic"), shGloss = Shader.PropertyToID("_Glossiness");
            float ownMetallic = bronze.HasProperty(shMetal) ? bronze.GetFloat(shMetal) : 0f;
            float ownGloss = bronze.HasProperty(shGloss) ? bronze.GetFloat(shGloss) : 0f;
            var variants = new List<(string name, Color col, float metal, float gloss)>
            {
                ("now", own, ownMetallic, ownGloss)
            };
            // Each '/'-separated step needs five comma-separated invariant-culture numbers: red,
            // green and blue multipliers on the reference colour, then metallic and glossiness.
            // "0.9,0.8,0.7,0.5,0.3" gives the variant name "09-08-07-05-03".
            string tried = Environment.GetEnvironmentVariable("SUNDIAL_SELFTEST_BRONZE_TRY");
            if (!string.IsNullOrEmpty(tried))
            {
                foreach (string step in tried.Split('/'))
                {
                    float[] f = step.Split(',').Select(x => float.Parse(x, CultureInfo.InvariantCulture)).ToArray();
                    variants.Add((step.Replace(".", "").Replace(',', '-'), reference.color * new Color(f[0], f[1], f[2], 1f), f[3], f[4]));
                }
            }

            var results = new List<(float hour, string view, string name, double over, double white, double chalk, double halo, int pixels)>();
            var masks = new Dictionary<string, bool[]>();
            foreach (float hour in new[] { 12f, 9.5f, 16.5f })
            {
                yield return Run(SetSky(hour, "Clear"));
                yield return Wait(4f);
                foreach ((string view, Pose pose, Renderer[] parts) in views)
                {
                    HoldCamera(pose, 45f);
                    yield return Wait(2f);
                    // The stem joins view and hour times ten, e.g. 9.5 h on the side view gives
                    // "br_side_95".
                    string stem = $"br_{view}_{(int)(hour * 10f)}";

                    Color32[] off = null, mark = null;
                    int w = 0, h = 0;
                    // The capture without the parts is the background that the mask and the
                    // measurements compare against.
                    foreach (Renderer r in parts) r.enabled = false;
                    yield return Run(Grab($"{stem}_off", (px, x, y) => { off = px; w = x; h = y; }));
                    foreach (Renderer r in parts) r.enabled = true;

                    // Each view keeps one pose, so its mask is taken at the first hour only and
                    // reused for the later hours.
                    if (!masks.TryGetValue(view, out bool[] m))
                    {
                        Material[] own2 = parts.Select(r => r.sharedMaterial).ToArray();
                        foreach (Renderer r in parts) r.sharedMaterial = mask;
                        yield return Run(Grab($"{stem}_mark", (px, x, y) => mark = px));
                        for (int i = 0; i < parts.Length; i++) parts[i].sharedMaterial = own2[i];
                        masks[view] = m = Mask(mark, off);
                    }

                    foreach ((string name, Color col, float metal, float gloss) in variants)
                    {
                        // Mats.Bronze is changed in place, so every renderer sharing it shows the
                        // variant; it is put back after each view.
                        bronze.color = col;
                        if (bronze.HasProperty(shMetal)) bronze.SetFloat(shMetal, metal);
                        if (bronze.HasProperty(shGloss)) bronze.SetFloat(shGloss, gloss);
                        Color32[] now = null;
                        yield return Run(Grab($"{stem}_{name}", (px, x, y) => now = px));
                        ChalkShot t = Measure(w, h, now, off, m);

                        int area = 0, blank = 0;
                        for (int i = 0; i < m.Length; i++)
                        {
                            if (!m[i]) continue;
                            area++;
                            // A pixel counts as nearly white when its brightest channel is at
                            // least 250 and its lightness at least 225.
                            if (Math.Max(now[i].r, Math.Max(now[i].g, now[i].b)) >= 250 && Light(now[i]) >= 225) blank++;
                        }
                        double blankPct = area > 0 ? 100.0 * blank / area : 0;
                        results.Add((hour, view, name, t.Over, blankPct, t.Chalk, t.Halo, t.Pixels));
                        Note($"bronze {view} {hour:00.0}h {name}: {t.Pixels} px, one channel at 250 or more {t.Over:0.0} %, "
                            + $"nearly white {blankPct:0.0} %, light {t.Chalk:0} of 255 on {t.Under:0}, light round it {t.Halo:0.0}");
                    }
                    bronze.color = own;
                    if (bronze.HasProperty(shMetal)) bronze.SetFloat(shMetal, ownMetallic);
                    if (bronze.HasProperty(shGloss)) bronze.SetFloat(shGloss, ownGloss);
                    ReleaseCamera();
                }
            }

            Object.Destroy(mask);
            if (grass != null) grass.enabled = true;
            // Figures are grouped per variant over all hours and views; only "now" is checked,
            // needing more than 150 pixels in every shot along with the limits, while tried
            // variants are only logged.
            foreach (string name in results.Select(r => r.name).Distinct())
            {
                var set = results.Where(r => r.name == name).ToList();
                string ok = $"bronze '{name}': one channel at 250 or more at most {set.Max(r => r.over):0.0} % (mean {set.Average(r => r.over):0.0}), "
                    + $"nearly white at most {set.Max(r => r.white):0.0} %, light round it at most {set.Max(r => r.halo):0.0}, light {set.Min(r => r.chalk):0} to {set.Max(r => r.chalk):0}";
                if (name != "now") Note(ok);
                else Check(set.All(r => r.pixels > 150) && set.All(r => r.over <= 5.0 && r.white <= 1.0 && r.halo <= 10.0),
                    ok + " (matt: at most 5 % and 1 % nearly white, 10 light round it)");
            }
        }

        private static ZDO Zdo(SundialPiece d) => d.View.GetZDO();

        /// <summary>
        /// Reads the "sundial_gen" integer from the piece's network data, 0 when it was never set.
        /// </summary>
        private static int Generation(SundialPiece d) => Zdo(d).GetInt("sundial_gen".GetStableHashCode(), 0);

        /// <summary>
        /// Waits at least least seconds of game time and until the summed support of every building
        /// piece within 80 m of spot changes by less than 0.5 over four 5-second samples in a row.
        /// Real time caps the wait at 360 seconds, so it ends even if game time is slowed or
        /// stopped.
        /// </summary>
        private IEnumerator Settle(Player p, Vector3 spot, Vector3 stand, float least)
        {
            float start = Time.time, until = Time.realtimeSinceStartup + 360f;
            float last = -1f; int same = 0;
            while (Time.realtimeSinceStartup < until && ((Time.time - start) < least || same < 4))
            {
                yield return Wait(5f);
                // The player is brought back whenever they drift more than 3 m from stand, keeping
                // them near the pieces.
                if (Vector3.Distance(p.transform.position, stand) > 3f) Warp(p, stand);
                float s = UnityEngine.Object.FindObjectsByType<WearNTear>(FindObjectsSortMode.None)
                    .Where(w => w != null && Utils.DistanceXZ(w.transform.position, spot) < 80f).Sum(w => w.m_support);
                // The first sample is compared against −1 for last, and any change of 0.5 or more
                // resets the run of equal samples to zero.
                same = Math.Abs(s - last) < 0.5f ? same + 1 : 0;
                last = s;
                Flush();
            }
            Note($"oldload: waited {Time.time - start:0} s with the player near, supports {(same >= 4 ? "settled" : "still changing")}");
        }
    }
}
