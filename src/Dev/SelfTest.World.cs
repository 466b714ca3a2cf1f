/*
 * Runs a dev self-test inside a live world and writes what it finds to the shared `_report` list,
 * with files going to the `_out` folder. `Materials` scans the hammer's build pieces and keeps
 * those whose name or resource list mentions a stone-like word. For each distinct material it logs
 * the shader, colour, keywords and textures, and it saves up to 60 textures as PNGs through
 * `SaveTex`. `WorldTest` fixes the sky through `SetSky`, places two dials with `PlaceDial` and
 * moves the player beside them, then steps through timed readings, screenshots, mark alignment,
 * wiping, turning by eye, moonlight, weather and a roof. Both coroutines end by calling `Flush`;
 * `PlaceCircle`, `Overview` and `StonesShown` apply the same placing and viewing patterns to
 * circle pieces.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;
using Jotunn.Utils;
using Sundial.Gameplay;

namespace Sundial.Dev
{
    /// <summary>
    /// Dev only. In a running world it sets the sky, places dials, and
    /// photographs their states with the real mod, writing what it finds to a
    /// report.
    /// </summary>
    public partial class SelfTest : MonoBehaviour
    {
        /// <summary>
        /// Coroutine that yields once after each matching piece, so the work of dumping is spread
        /// over several frames.
        /// </summary>
        private IEnumerator Materials()
        {
            // Dump every material of the hammer's stone and marble pieces, so a
            // target to match has its exact uniforms.
            var list = ObjectDB.instance.GetItemPrefab("Hammer")
                ?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces?.m_pieces
                ?? new List<GameObject>();
            // Names of materials already logged, so a material shared by several pieces or
            // renderers is listed once, under the first piece that has it.
            var dumped = new HashSet<string>();
            // Counts PNGs written across all materials; export stops once it reaches 60.
            int exported = 0;
            foreach (var go in list)
            {
                var piece = go != null ? go.GetComponent<Piece>() : null;
                if (piece == null) continue;
                // Builds text such as "Stone×4,Wood×2"; a null resource array gives an empty
                // string, and a null `m_resItem` leaves just "×4" because concatenating null adds
                // nothing.
                string reqs = string.Join(",", piece.m_resources?
                    .Select(r => r.m_resItem?.name + "×" + r.m_amount) ?? new string[0]);
                // Piece name and requirements are lowercased together, so "BlackMarble" in either
                // one matches "marble"; the test is a substring match.
                string hay = (go.name + " " + reqs).ToLowerInvariant();
                if (!(hay.Contains("stone") || hay.Contains("marble") || hay.Contains("grausten")
                      || hay.Contains("obsidian") || hay.Contains("sandstone") || hay.Contains("ashstone")))
                    continue;
                var wnt = go.GetComponent<WearNTear>();
                _report.Add($"piece {go.name} '{Localization.instance.Localize(piece.m_name)}' cat {piece.m_category}"
                    + $" station {piece.m_craftingStation?.name} reqs {reqs} wnt {wnt?.m_materialType}");
                // Passing true includes renderers on inactive children, so hidden variants of a
                // piece are dumped too.
                foreach (var r in go.GetComponentsInChildren<Renderer>(true))
                {
                    foreach (var m in r.sharedMaterials)
                    {
                        // `HashSet.Add` returns false for a name it already holds, so this one
                        // call both records the material and skips repeats.
                        if (m == null || !dumped.Add(m.name)) continue;
                        var props = new List<string>();
                        foreach (var p in m.GetTexturePropertyNames())
                        {
                            var tex = m.GetTexture(p);
                            if (tex == null) continue;
                            var sc = m.GetTextureScale(p);
                            props.Add($"{p}={tex.name}({tex.width}x{tex.height}, scale {sc.x:0.##}x{sc.y:0.##})");
                            // Only main textures, normal maps and properties whose names contain
                            // Moss or Detail are exported; the property name is kept as is, giving
                            // files like "tex_Rock_mat_MainTex.png".
                            if (exported < 60 && (p == "_MainTex" || p == "_BumpMap"
                                || p.Contains("Moss") || p.Contains("Detail")))
                            {
                                exported++;
                                SaveTex(tex, Path.Combine(_out, "tex_" + Clean(m.name) + p + ".png"));
                            }
                        }
                        // `m.color` reads the `_Color` property, so it is only read when the
                        // shader declares that property.
                        string color = m.HasProperty("_Color") ? m.color.ToString() : "-";
                        _report.Add($"  mat '{m.name}' shader {m.shader?.name} color {color}"
                            + $" kw [{string.Join(" ", m.shaderKeywords)}] " + string.Join("; ", props));
                    }
                }
                yield return null;
            }
            // After every piece, reports whether each listed item prefab is present in the object
            // database.
            foreach (string item in new[] { "Stone", "BlackMarble", "Grausten", "Obsidian", "Flint", "Sandstone" })
                _report.Add("item " + item + ": " + (ObjectDB.instance.GetItemPrefab(item) != null
                    ? "exists" : "missing"));
            Flush();
        }

        /// <summary>
        /// Replaces each character that is not a letter or digit with an underscore and keeps the
        /// length, e.g. "Rock (Instance)" becomes "Rock__Instance_", so the name can go into a file
        /// name.
        /// </summary>
        private static string Clean(string s)
        {
            var sb = new System.Text.StringBuilder();
            foreach (char c in s)
                sb.Append(char.IsLetterOrDigit(c) ? c : '_');
            return sb.ToString();
        }

        /// <summary>
        /// Copies the texture on the GPU into a temporary render target and reads it back from
        /// there, which works even when the source texture is not CPU-readable; any exception is
        /// logged and the file is skipped.
        /// </summary>
        private static void SaveTex(Texture t, string path)
        {
            try
            {
                // Each side is capped at 1024, and the blit scales to fit, so a 2048x1024 source
                // comes out 1024x1024, stretched.
                int w = Mathf.Min(t.width, 1024);
                int h = Mathf.Min(t.height, 1024);
                var rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                Graphics.Blit(t, rt);
                // `ReadPixels` reads from the active render texture, so `rt` is made active here
                // and the previous one is restored before the method returns.
                var prev = RenderTexture.active;
                RenderTexture.active = rt;
                var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
                tex.ReadPixels(new Rect(0, 0, w, h), 0, 0);
                tex.Apply();
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);
                File.WriteAllBytes(path, tex.EncodeToPNG());
                // Destroys the readback texture once it is encoded, so repeated exports do not
                // pile up textures.
                UnityEngine.Object.Destroy(tex);
            }
            catch (Exception e) { Debug.Log("SaveTex " + path + ": " + e.Message); }
        }

        private EnvMan Env => EnvMan.instance;

        /// <summary>
        /// Converts hours to a fraction of a day for `m_debugTime`, e.g. 15 gives 0.625, then waits
        /// 0.4 s of real time so the new sky can show before the next step.
        /// </summary>
        private IEnumerator SetSky(float hours, string env = "Clear")
        {
            Env.m_debugTimeOfDay = true;
            Env.m_debugTime = hours / 24f;
            Env.m_debugEnv = env;
            yield return new WaitForSecondsRealtime(0.4f);
        }

        /// <summary>
        /// Sets the height to the ground under the given point before creating the prefab; it
        /// returns null, and reports, when the prefab is not registered.
        /// </summary>
        private SundialPiece PlaceDial(Vector3 at, float yaw, string prefabName = "piece_sundial")
        {
            var prefab = ZNetScene.instance.GetPrefab(prefabName);
            if (prefab == null) { _report.Add("dial: prefab missing"); return null; }
            at.y = ZoneSystem.instance.GetGroundHeight(at);
            var go = UnityEngine.Object.Instantiate(prefab, at, Quaternion.Euler(0, yaw, 0));
            return go.GetComponent<SundialPiece>();
        }

        private IEnumerator WorldTest()
        {
            var me = Player.m_localPlayer;
            _report.Add("dial: piece registered = " + (ZNetScene.instance.GetPrefab("piece_sundial") != null)
                + ", icon " + (Pieces.Icon != null));
            if (Pieces.Icon != null) SavePng(Pieces.Icon.texture, Path.Combine(_out, "icon_piece.png"));
            _report.Add("dial: latitude at spawn " + Sky.LatitudeAt(me.transform.position).ToString("0.0"));

            // Starts from a clear 10:00 sky and waits 3 s of real time before placing anything.
            yield return StartCoroutine(SetSky(10f));
            yield return new WaitForSecondsRealtime(3f);

            // Put two dials side by side on open ground, the second turned,
            // and step back from them.
            Vector3 basePos = OpenSpot(me.transform.position, 2.5f, 0.35f, 14f);
            _report.Add("dial: open spot " + basePos);
            var dial = PlaceDial(basePos, 0, "piece_sundial");
            var turned = PlaceDial(basePos + new Vector3(2.2f, 0, 0), 35f, "piece_sundial");
            yield return new WaitForSecondsRealtime(1.5f);
            // Checked only after the 1.5 s wait; when either dial is null the coroutine writes the
            // report and ends here.
            if (dial == null || turned == null) { _report.Add("dial: could not place"); Flush(); yield break; }

            // Stand-off point 5.5 m along +X and 3.5 m along -Z from the first dial, 5 cm above
            // the ground.
            Vector3 wide = basePos + new Vector3(5.5f, 0f, -3.5f);
            wide.y = ZoneSystem.instance.GetGroundHeight(wide) + 0.05f;
            me.transform.position = wide;
            // Moves the rigidbody as well as the transform and zeroes its velocity, so physics
            // neither snaps the player back nor carries old motion.
            me.m_body.position = wide;
            me.m_body.linearVelocity = Vector3.zero;

            _report.Add($"dial: lat {dial.Latitude:0.0} yaw {dial.TargetYaw:0.0}"
                + $" aligned {dial.Aligned}; turned yaw {turned.TargetYaw:0.0}");

            // Log every gnomon mesh in the scene and the turned dial's hierarchy.
            foreach (var mf in FindObjectsByType<MeshFilter>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                if (mf.sharedMesh != null && mf.sharedMesh.name.StartsWith("Sundial_Gnomon"))
                    _report.Add($"  gnomon mesh on {mf.transform.root.name}/{mf.name} at {mf.transform.position}"
                        + $" yaw {mf.transform.eulerAngles.y:0.0} active {mf.gameObject.activeInHierarchy}"
                        + $" scene '{mf.gameObject.scene.name}'");
            foreach (var t in turned.GetComponentsInChildren<Transform>(true))
                _report.Add($"  tree {TreePath(t, turned.transform)} yaw {t.eulerAngles.y:0.0}"
                    + $" active {t.gameObject.activeInHierarchy}"
                    + $" renderer {t.GetComponent<Renderer>()?.enabled.ToString() ?? "-"}");

            // `Take` is given each reading with its true hour, and its return value is printed in
            // minutes. The later check passes only when `errors.Count` is at least 6 and `Worst`
            // is under 3.0.
            var errors = new Errors();
            // Read the aligned dial through the day and track its error.
            foreach (float h in new[] { 6.6f, 7.5f, 8.25f, 9f, 10.5f, 12f, 13.25f, 14.5f, 15.75f, 16.5f, 17.4f })
            {
                yield return StartCoroutine(SetSky(h));
                var r = dial.Read();
                double err = errors.Take(r, h);
                _report.Add($"read {h:00.00}h: {r.State} {(r.HasShadow ? r.Hours.ToString("00.00") : "-")}"
                    + $" err {(r.HasShadow ? err.ToString("0.0") + " min" : "-")} | {SundialPiece.ReadingLine(r)}");
            }
            Check(errors.Count >= 6 && errors.Worst < 3.0, "dial: aligned, " + errors);

            yield return StartCoroutine(SetSky(10.5f));
            yield return new WaitForSecondsRealtime(2f);
            yield return StartCoroutine(MainShot("d1_morning_top", TopView(dial)));
            yield return StartCoroutine(CamShot("d1b_morning_top_testcam", TopView(dial)));
            yield return StartCoroutine(MainShot("d2_morning_side", SideView(dial, 200f, 1.6f, 1.5f)));

            yield return StartCoroutine(SetSky(12f));
            yield return StartCoroutine(MainShot("d3_noon_top", TopView(dial)));
            yield return StartCoroutine(SetSky(15f));
            yield return StartCoroutine(MainShot("d4_three_top", TopView(dial)));
            yield return StartCoroutine(MainShot("d5_three_scene", SideView(dial, 160f, 3.2f, 1.6f)));

            yield return StartCoroutine(SetSky(16.5f));
            yield return StartCoroutine(MainShot("d5b_afternoon_low", TopView(dial)));

            // Aims the player's eye at a point 1 m above the dial's base before the on-screen
            // capture and hover text.
            me.SetLookDir((dial.transform.position + Vector3.up - me.m_eye.position).normalized);
            me.UpdateEyeRotation();
            yield return new WaitForSecondsRealtime(0.5f);
            _report.Add("hover: " + Flat(dial.GetHoverText()));
            yield return StartCoroutine(Shot("d6_screen"));

            // The dial turned 35 degrees, read at three.
            yield return StartCoroutine(SetSky(15f));
            var r35 = turned.Read();
            _report.Add($"turned 35°: reads {r35.Hours:00.00}h at 15:00 ({SundialPiece.ReadingLine(r35)})");

            // Aligning with two shadow marks: one too early, the first, one
            // too soon after it, and the second.
            yield return StartCoroutine(SetSky(7f));
            // The report expects the 07:00 mark to be refused and `MarkCount` to stay unchanged.
            bool tooEarly = turned.Interact(me, false, true);
            _report.Add($"align: mark at 07:00 (tip beside the plate) accepted (must be False)"
                + $" = {tooEarly}, marks {turned.MarkCount}");

            yield return StartCoroutine(SetSky(9.5f));
            bool first = turned.Interact(me, false, true);
            yield return new WaitForSecondsRealtime(0.5f);
            _report.Add($"align: first mark {first}, marks {turned.MarkCount}, hover {Flat(turned.GetHoverText())}");

            yield return StartCoroutine(SetSky(12.5f));
            // A 12:30 mark, three hours after the 09:30 one, is expected to be refused.
            bool tooSoon = turned.Interact(me, false, true);
            _report.Add($"align: mark at 12:30 accepted (must be False) = {tooSoon}, marks {turned.MarkCount}");

            yield return StartCoroutine(SetSky(14.5f));
            yield return StartCoroutine(MainShot("a1_chalk_circle", TopView(turned)));
            _report.Add("align: hover at 14:30 " + Flat(turned.GetHoverText()));
            bool second = turned.Interact(me, false, true);
            _report.Add($"align: second mark {second}, marks {turned.MarkCount}, target yaw {turned.TargetYaw:0.00}, aligned {turned.Aligned}");
            yield return StartCoroutine(MainShot("a2_both_marks", TopView(turned)));

            // Wait for the gnomon to turn.
            float until = Time.realtimeSinceStartup + 6f;
            // Waits up to 6 s until the shown yaw is within 0.01° of the target; `DeltaAngle`
            // handles wraparound, so 359.995 against 0 counts as 0.005° apart.
            while (Time.realtimeSinceStartup < until && Mathf.Abs(Mathf.DeltaAngle(turned.ShownYaw, turned.TargetYaw)) > 0.01f)
                yield return null;
            var ra = turned.Read();
            _report.Add($"align: after turning shown yaw {turned.ShownYaw:0.00}, reads {ra.Hours:00.00}h at 14:30");
            yield return StartCoroutine(SetSky(15f));
            _report.Add($"align: at 15:00 reads {turned.Read().Hours:00.00}h");

            // The marks fade after a while.
            yield return new WaitForSecondsRealtime(8.5f);
            _report.Add($"align: marks after a while (must be 0) {turned.MarkCount}");

            // Holding use wipes the marks.
            yield return StartCoroutine(SetSky(10f));
            // Adds a mark first, so the wipe below has something to remove.
            turned.Interact(me, false, true);
            _report.Add($"wipe: marks before {turned.MarkCount}");
            turned.Interact(me, false, false);
            float holdUntil = Time.realtimeSinceStartup + 4f;
            // Repeats the held-use call every 0.2 s until the marks are gone or 4 s have passed.
            while (Time.realtimeSinceStartup < holdUntil && turned.MarkCount > 0)
            {
                turned.Interact(me, true, false);
                yield return new WaitForSecondsRealtime(0.2f);
            }
            _report.Add($"wipe: marks after holding E (must be 0) {turned.MarkCount}, still aligned {turned.Aligned}");

            // Turn by eye, then back.
            yield return StartCoroutine(SetSky(15f));
            // Six steps of 1.5° add up to the +9° named in the report; the loop below waits for
            // the shown yaw to catch up before reading.
            for (int i = 0; i < 6; i++) turned.TurnBy(me, 1.5f);
            float turnUntil = Time.realtimeSinceStartup + 6f;
            while (Time.realtimeSinceStartup < turnUntil
                   && Mathf.Abs(Mathf.DeltaAngle(turned.ShownYaw, turned.TargetYaw)) > 0.01f)
                yield return null;
            var twist = turned.Read();
            _report.Add($"turn by eye +9°: target {turned.TargetYaw:0.00} shown {turned.ShownYaw:0.00}"
                + $" aligned {turned.Aligned} byEye {turned.ByEye}, reads {twist.Hours:00.00}h at 15:00 (must be off)");
            _report.Add("turn by eye: hover " + Flat(turned.GetHoverText()));
            yield return StartCoroutine(MainShot("e1_dial_turned_by_eye", TopView(turned)));
            // The same six steps in reverse, which should bring the target yaw back to where the
            // marks put it.
            for (int i = 0; i < 6; i++) turned.TurnBy(me, -1.5f);
            turnUntil = Time.realtimeSinceStartup + 6f;
            while (Time.realtimeSinceStartup < turnUntil
                   && Mathf.Abs(Mathf.DeltaAngle(turned.ShownYaw, turned.TargetYaw)) > 0.01f)
                yield return null;
            _report.Add($"turn by eye back: target {turned.TargetYaw:0.00}, reads {turned.Read().Hours:00.00}h at 15:00");

            // Night: reading by the moon.
            yield return StartCoroutine(SetSky(1.25f));
            var rn = dial.Read();
            _report.Add($"moon 01:15: {rn.State} moon={rn.ByMoon} {rn.Hours:00.00}h line {rn.LineHours:00.00}"
                + $" | {SundialPiece.ReadingLine(rn)}");
            yield return StartCoroutine(MainShot("n1_moon_top", TopView(dial)));
            yield return StartCoroutine(SetSky(5.9f));
            _report.Add("dawn 05:54: " + SundialPiece.ReadingLine(dial.Read()));

            // Readings in different weather.
            foreach (string weather in new[] { "Rain", "Misty", "Clear" })
            {
                yield return StartCoroutine(SetSky(12f, weather));
                // Waits up to 25 s for the current environment name to match the requested one,
                // then 1 s more, before reading the light and the dial.
                float wu = Time.realtimeSinceStartup + 25f;
                while (Time.realtimeSinceStartup < wu && Env.GetCurrentEnvironment()?.m_name != weather)
                    yield return null;
                yield return new WaitForSecondsRealtime(1f);
                _report.Add($"weather {weather} (current {Env.GetCurrentEnvironment()?.m_name}, light"
                    + $" {Env.m_dirLight.intensity:0.00}): " + SundialPiece.ReadingLine(dial.Read()));
                if (weather == "Rain") yield return StartCoroutine(MainShot("w1_rain", SideView(dial, 200f, 1.6f, 1.5f)));
            }

            // A 6 × 0.3 × 6 m cube placed 4 m above the dial, which is destroyed straight after
            // one reading.
            var roof = GameObject.CreatePrimitive(PrimitiveType.Cube);
            roof.transform.position = dial.transform.position + Vector3.up * 4f;
            roof.transform.localScale = new Vector3(6, 0.3f, 6);
            // Pushes the cube's new transform to the physics engine now, so physics queries made
            // in this same frame see it.
            Physics.SyncTransforms();
            _report.Add("under a roof: " + SundialPiece.ReadingLine(dial.Read()));
            UnityEngine.Object.Destroy(roof);

            // Each latitude is logged only when `FindBiome` reports a position for that biome.
            if (FindBiome(Heightmap.Biome.Mistlands, me.transform.position, out var ml))
                _report.Add("latitude in the Mistlands " + Sky.LatitudeAt(ml).ToString("0.0"));
            if (FindBiome(Heightmap.Biome.AshLands, me.transform.position, out var ash))
                _report.Add("latitude in the Ashlands " + Sky.LatitudeAt(ash).ToString("0.0"));
            if (FindBiome(Heightmap.Biome.Mountain, me.transform.position, out var mt))
                _report.Add("latitude in the Mountains " + Sky.LatitudeAt(mt).ToString("0.0"));

            Flush();
        }

        /// <summary>
        /// Follows the same steps as `PlaceDial`, using the circle prefab and its own
        /// missing-prefab message.
        /// </summary>
        private SundialPiece PlaceCircle(Vector3 at, float yaw, string prefabName = "piece_suncircle")
        {
            var prefab = ZNetScene.instance.GetPrefab(prefabName);
            if (prefab == null) { _report.Add("circle: prefab missing"); return null; }
            at.y = ZoneSystem.instance.GetGroundHeight(at);
            var go = UnityEngine.Object.Instantiate(prefab, at, Quaternion.Euler(0, yaw, 0));
            return go.GetComponent<SundialPiece>();
        }

        // From a bearing, back and above, looking at the piece.
        private static Pose Overview(SundialPiece c, float bearing, float dist, float height, float lookUp = 0.6f)
        {
            Vector3 look = c.transform.position + Vector3.up * lookUp;
            // With bearing 0 the camera sits `dist` along +Z from the look point and `height`
            // above it, e.g. 4 and 2 give 4 m out and 2.6 m above the base with the default
            // `lookUp`; it then looks back at the point.
            Vector3 pos = look + Quaternion.Euler(0, bearing, 0) * Vector3.forward * dist + Vector3.up * height;
            return new Pose(pos, Quaternion.LookRotation(look - pos));
        }

        /// <summary>
        /// Counts direct children of "circle/layout" whose first renderer, found even on inactive
        /// objects, is enabled; it returns -1 when the layout is not found, which keeps that case
        /// apart from zero stones shown.
        /// </summary>
        private int StonesShown(SundialPiece c)
        {
            int n = 0;
            var layout = c.transform.Find("circle/layout");
            if (layout == null) return -1;
            foreach (Transform t in layout)
            {
                var r = t.GetComponentInChildren<Renderer>(true);
                if (r != null && r.enabled) n++;
            }
            return n;
        }
    }
}
