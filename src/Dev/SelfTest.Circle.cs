/*
 * Runs scripted checks as Unity coroutines that change the game hour through SetSky, place or
 * spawn pieces, and wait in real time so the pieces update between steps. Each step appends lines
 * to the shared _report list, and Check records pass or fail. Screenshots are written into the
 * _out folder in one of three ways: MainShot moves the main camera, Shot grabs the screen as it
 * is, and CamShot renders from a temporary camera. CircleTest must run in the order given, because
 * every alignment step depends on the marks made before it. Helper methods find open, level,
 * sunlit ground, measure the terrain, encode PNGs and steer the player.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Sundial.Core;
using Sundial.Gameplay;
using UnityEngine;

namespace Sundial.Dev
{
    public partial class SelfTest : MonoBehaviour
    {
        /// <summary>
        /// Places the circle and reads its state, then marks the shadow at chosen hours and
        /// compares the readings with the true time. If placement fails, it removes the small dial
        /// and writes the report before it returns.
        /// </summary>
        private IEnumerator CircleTest()
        {
            var p = Player.m_localPlayer;

            _report.Add("circle: piece registered = " + (ZNetScene.instance.GetPrefab("piece_suncircle") != null)
                + ", icon " + (Pieces.CircleIcon != null));
            // Icons are written through SavePng, which blits them first, so their textures do not
            // need to be readable.
            if (Pieces.CircleIcon != null) SavePng(Pieces.CircleIcon.texture, Path.Combine(_out, "icon_circle.png"));
            if (Pieces.Icon != null) SavePng(Pieces.Icon.texture, Path.Combine(_out, "icon_piece.png"));

            yield return StartCoroutine(SetSky(10f, "Clear"));
            yield return new WaitForSecondsRealtime(3f);

            // The reach of 5.2 m puts the eight level probes outside the 4.6 m ring that
            // MaxGroundDeviation samples. The 40 m minimum distance keeps the spot away from the
            // player.
            var at = OpenSpot(p.transform.position, 5.2f, 1.2f, 40f);
            _report.Add("circle: open spot " + at);
            float before = MaxGroundDeviation(at, 4.6f);

            var c = PlaceCircle(at, 30f);
            // Placed 6.6 m along x and 1.5 m back along z from the circle root, then destroyed at
            // the end.
            var small = PlaceDial(at + new Vector3(6.6f, 0f, -1.5f), 0f);
            yield return new WaitForSecondsRealtime(4f);
            // The small dial and the four-second wait still happen when the circle failed to
            // place.
            if (c == null) { _report.Add("circle: could not place"); if (small != null) ZNetScene.instance.Destroy(small.gameObject); Flush(); yield break; }

            // Moves the player outside the 4.6 m sampling ring, 5 cm above the ground. Both the
            // transform and the rigidbody are set and the velocity is zeroed, so physics neither
            // snaps the player back nor carries old momentum.
            var foot = at + new Vector3(3f, 0f, -6.8f);
            foot.y = ZoneSystem.instance.GetGroundHeight(foot) + 0.05f;
            p.transform.position = foot;
            p.m_body.position = foot;
            p.m_body.linearVelocity = Vector3.zero;
            yield return new WaitForSecondsRealtime(3f);
            float after = MaxGroundDeviation(at, 4.6f);
            _report.Add($"circle: ground under it deviates {before:0.00} m before, {after:0.00} m after levelling (root y {c.transform.position.y:0.00}, ground {ZoneSystem.instance.GetGroundHeight(at):0.00})");
            _report.Add($"circle: lat {c.Latitude:0.0} yaw {c.TargetYaw:0.0} aligned {c.Aligned} ready (must be False) {c.ScaleReady} stones shown {StonesShown(c)}, pile {c.transform.Find("circle/pile")?.gameObject.activeSelf}, guide {(c.Model as Visual.SunCircleModel)?.GuideShown}");
            // Casts from 3 m above a point inside the circle, 6 m down, on the piece layer with
            // triggers included. The hit height is reported relative to the root, with 0.15 m
            // printed beside it for comparison.
            if (Physics.Raycast(at + new Vector3(2f, 3f, 1f), Vector3.down, out var hit, 6f,
                LayerMask.GetMask("piece"), QueryTriggerInteraction.Collide))
                _report.Add($"circle: floor collider at {hit.point.y - at.y:0.000} above the root (paving top {0.15f}), hover {(hit.collider.GetComponentInParent<Hoverable>() != null)}");
            else _report.Add("circle: NO floor collider hit");

            // Taken now and used only in the health report near the end.
            var wnt = c.GetComponent<WearNTear>();
            _report.Add("circle: hover unaligned " + Flat(c.GetHoverText()));

            yield return StartCoroutine(MainShot("c1_laid_out", Overview(c, 200f, 11f, 6.5f, 0.6f)));

            // The report labels expect a mark at 08:00 to be refused, a mark at 09:45 to be
            // accepted, and a second mark at 12:30 to be refused.
            yield return StartCoroutine(SetSky(8f, "Clear"));
            bool refusedEarly = c.Interact(p, false, true);
            _report.Add($"circle align: mark at 08:00 accepted (must be False) = {refusedEarly}, marks {c.MarkCount}");

            yield return StartCoroutine(SetSky(9.75f, "Clear"));
            bool first = c.Interact(p, false, true);
            yield return new WaitForSecondsRealtime(0.5f);
            _report.Add($"circle align: first mark {first}, marks {c.MarkCount}; hover {Flat(c.GetHoverText())}");

            yield return StartCoroutine(MainShot("c2_first_mark", Overview(c, 180f, 6.5f, 8.5f, 0f)));
            yield return StartCoroutine(SetSky(12.5f, "Clear"));
            bool needsTwo = c.Interact(p, false, true);
            _report.Add($"circle align: mark at 12:30 accepted (must be False) = {needsTwo}");

            // Steps the game time by 0.01 h, which is 36 game seconds, from 13.90 to about 14.20,
            // roughly 31 steps at 0.45 s each. It stops at the first step where the circle has
            // chimed. m_debugTime is a fraction of a day: for example, 14.0 / 24 = 0.5833.
            float h = 13.9f;
            while (h <= 14.2f)
            {
                Env.m_debugTime = h / 24f;
                yield return new WaitForSecondsRealtime(0.45f);
                if (c.Chimed)
                {
                    _report.Add($"circle align: chime at {h:00.00}h; hover {Flat(c.GetHoverText())}");
                    break;
                }
                h += 0.01f;
            }
            if (!c.Chimed) _report.Add("circle align: NO CHIME");

            yield return StartCoroutine(SetSky(14.25f, "Clear"));
            _report.Add("circle align: hover at 14:15 " + Flat(c.GetHoverText()));
            yield return StartCoroutine(MainShot("c3_tip_on_circle", Overview(c, 180f, 6.5f, 8.5f, 0f)));
            // The second mark is made at 14:15, just after the chime sweep, and should produce the
            // target yaw and the alignment error.
            bool second = c.Interact(p, false, true);
            _report.Add($"circle align: second mark {second}, target yaw {c.TargetYaw:0.00}, aligned {c.Aligned}, error {c.AlignError:0.00}° ({SundialPiece.Precision(c.AlignError)})");

            yield return new WaitForSecondsRealtime(1.6f);
            yield return StartCoroutine(MainShot("c4_rising", Overview(c, 200f, 11f, 5.5f, 0.6f)));
            // Polls every frame for up to 20 s of real time until ScaleReady is set, then
            // continues either way and reports the state.
            float until = Time.realtimeSinceStartup + 20f;
            while (Time.realtimeSinceStartup < until && !c.ScaleReady) yield return null;
            _report.Add($"circle: ready {c.ScaleReady} after rising, stones shown {StonesShown(c)}, pile {c.transform.Find("circle/pile")?.gameObject.activeSelf}, shown yaw {c.ShownYaw:0.00}");
            yield return new WaitForSecondsRealtime(9f);
            // After nine more seconds, the marks are expected to have cleared.
            _report.Add($"circle: marks after a while (must be 0) {c.MarkCount}");

            // Eleven readings from 06:36 (6.6 h) to 17:24 (17.4 h). The check needs a Count of at
            // least six and a Worst below 6.0, in the same minutes printed for each reading.
            var errors = new Errors();
            float[] hours = { 6.6f, 7.5f, 8.25f, 9f, 10.5f, 12f, 13.25f, 14.5f, 15.75f, 16.5f, 17.4f };
            foreach (var hour in hours)
            {
                h = hour;
                yield return StartCoroutine(SetSky(h, "Clear"));
                var r = c.Read();
                double err = errors.Take(r, h);
                _report.Add($"circle read {h:00.00}h: {r.State} {(r.HasShadow ? r.Hours.ToString("00.00") : "-")} err {(r.HasShadow ? err.ToString("0.0") + " min" : "-")} | {SundialPiece.ReadingLine(r, false)}");
            }
            Check(errors.Count >= 6 && errors.Worst < 6.0, $"circle: aligned by the chalk, {errors}");

            yield return StartCoroutine(SetSky(10f, "Clear"));
            yield return StartCoroutine(MainShot("c5_ten", Overview(c, 150f, 12f, 6f, 0.6f)));
            yield return StartCoroutine(SetSky(15f, "Clear"));
            yield return StartCoroutine(MainShot("c6_three", Overview(c, 205f, 12f, 6f, 0.6f)));
            yield return StartCoroutine(MainShot("c7_eye_level", Overview(c, 190f, 7.5f, 1.2f, 1.2f)));
            yield return StartCoroutine(MainShot("c8_high", Overview(c, 180f, 3f, 15f, 0f)));

            // Offsets are rotated by ShownYaw, so this framing follows the dial's turned
            // orientation. The camera sits near the rim, 1.6 m up, and looks 4 m along the dial's
            // forward axis at 1.2 m height.
            var nearRim = c.transform.position + Vector3.up * 1.6f + Quaternion.Euler(0f, c.ShownYaw, 0f) * new Vector3(0.6f, 0f, -1.2f);
            var lineAlong = c.transform.position + Quaternion.Euler(0f, c.ShownYaw, 0f) * new Vector3(0f, 1.2f, 4f);
            yield return StartCoroutine(MainShot("c9_numerals", new Pose(nearRim, Quaternion.LookRotation(lineAlong - nearRim))));
            // Aims the player's own eye at the dial, so the hover text and the HUD screenshot
            // reflect looking at the piece.
            p.SetLookDir((c.transform.position + Vector3.up * 1.5f - p.m_eye.position).normalized);
            p.UpdateEyeRotation();
            yield return new WaitForSecondsRealtime(0.5f);
            _report.Add("circle: hover aligned " + Flat(c.GetHoverText()));
            yield return StartCoroutine(Shot("c10_screen"));

            // 1 + 15/60 = 1.25 h, which is 01:15, a night reading.
            yield return StartCoroutine(SetSky(1f + 15f / 60f, "Clear"));
            _report.Add("circle moon 01:15: " + SundialPiece.ReadingLine(c.Read(), false));
            yield return StartCoroutine(MainShot("c11_moon", Overview(c, 200f, 11f, 6.5f, 0.6f)));
            yield return StartCoroutine(SetSky(15f, "Clear"));

            var cm = c.Model as Visual.SunCircleModel;
            // Two turns of 6° give +12° to the target. Right afterwards the labels expect the
            // circle not to be settled, and after it rises they expect the guide hidden and a
            // reading at 15:00 that is off.
            c.TurnBy(p, 6f);
            c.TurnBy(p, 6f);
            yield return new WaitForSecondsRealtime(1.2f);
            _report.Add($"circle turn by eye +12°: target {c.TargetYaw:0.00} settled (must be False) {c.Settled} ready {c.ScaleReady} guide {cm?.GuideShown}");

            yield return StartCoroutine(MainShot("c12_turning", Overview(c, 180f, 3f, 15f, 0f)));
            // Waits up to 25 s of real time for the circle to become ready again after the turn.
            float riseUntil = Time.realtimeSinceStartup + 25f;
            while (Time.realtimeSinceStartup < riseUntil && !c.ScaleReady) yield return null;
            var unstood = c.Read();
            _report.Add($"circle by eye: ready {c.ScaleReady}, shown yaw {c.ShownYaw:0.00}, guide (must be False) {cm?.GuideShown}, reads {unstood.Hours:00.00}h at 15:00 (must be off), stones {StonesShown(c)}");
            _report.Add("circle by eye: hover " + Flat(c.GetHoverText()));

            yield return StartCoroutine(MainShot("c13_by_eye", Overview(c, 205f, 12f, 6f, 0.6f)));

            // The health falls back to -1 when the ZDO lacks it. A null anywhere in the chain
            // prints as empty text.
            _report.Add($"circle: health {wnt?.m_nview?.GetZDO()?.GetFloat(ZDOVars.s_health, -1f):0} support {wnt?.m_support:0.0} valid {(c != null && c.IsValid)}");

            if (small != null)
            {
                float smallSide = small.Model.SurfaceToWorld(Vec3.Zero).y - small.transform.position.y;
                _report.Add($"small dial beside it: plate at {smallSide:0.00} m");
            }
            if (small != null) ZNetScene.instance.Destroy(small.gameObject);

            // Destroyed through ZNetScene so the networked object is removed with it.
            if (c != null) ZNetScene.instance.Destroy(c.gameObject);
            Flush();
        }

        /// <summary>Largest height difference from the centre patch to its neighbourhood within r, in metres.</summary>
        private static float MaxGroundDeviation(Vector3 at, float r)
        {
            // Samples a 1 m grid and skips points outside the radius. With r = 4.6, x and z run
            // -4.6, -3.6 … 4.4, ten values each, so the grid is not symmetric about the centre. It
            // returns 0 when every sample matches the centre height.
            float centre = ZoneSystem.instance.GetGroundHeight(at);
            float worst = 0f;
            for (float x = -r; x <= r; x += 1f)
                for (float z = -r; z <= r; z += 1f)
                {
                    if (x * x + z * z > r * r) continue;
                    worst = Mathf.Max(worst, Mathf.Abs(ZoneSystem.instance.GetGroundHeight(at + new Vector3(x, 0f, z)) - centre));
                }
            return worst;
        }

        /// <summary>
        /// Ground that is dry, roughly level on eight bearings, uncrowded when asked,
        /// and open to the sun from 08:00 to 16:00.
        /// </summary>
        private Vector3 OpenSpot(Vector3 from, float reach = 2.5f, float tolerance = 0.35f, float minDistance = 14f,
            float clearRadius = 0f)
        {
            // The shade mask includes terrain, so hills can block the sun. The crowd mask leaves
            // terrain out, so the ground itself never counts as crowding.
            int shade = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
            int crowd = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "vehicle");
            int dry = 0, steep = 0, crowded = 0, shaded = 0;
            // Searches rings every 6 m outward from minDistance, up to 200 m, or 600 m when
            // clearRadius is set, with 24 bearings 15° apart on each ring. With the default of 14
            // m that is rings 14 to 194, or 744 candidates.
            for (float radius = minDistance; radius < (clearRadius > 0f ? 600f : 200f); radius += 6f)
            {
                for (int i = 0; i < 24; i++)
                {
                    float a = i * Mathf.PI * 2f / 24f;
                    var c = new Vector3(from.x + Mathf.Cos(a) * radius, 0f, from.z + Mathf.Sin(a) * radius);
                    float h = ZoneSystem.instance.GetGroundHeight(c);
                    // Ground less than 1 m above water level is rejected and counted as wet.
                    if (h < ZoneSystem.instance.m_waterLevel + 1f) { dry++; continue; }
                    bool flat = true;
                    // Eight probes at 45° steps, reach metres out. The loop stops at the first
                    // probe that differs from the centre height by tolerance or more.
                    for (int d = 0; d < 8 && flat; d++)
                    {
                        var p = Quaternion.Euler(0f, d * 45f, 0f) * Vector3.forward * reach;
                        flat &= Mathf.Abs(ZoneSystem.instance.GetGroundHeight(c + p) - h) < tolerance;
                    }
                    if (!flat) { steep++; continue; }
                    if (clearRadius > 0f && Crowded(new Vector3(c.x, h, c.z), clearRadius, crowd)) { crowded++; continue; }
                    // Rays start 1.2 m above the ground so the spot's own terrain does not block
                    // them.
                    c.y = h + 1.2f;
                    bool open = true;
                    // Tests the sun every half hour from 08:00 to 16:00, which is 17 directions,
                    // with a fixed second argument of 45. Two rays are cast, from the spot and
                    // from 2.2 m along x, and any hit within 120 m marks the spot shaded.
                    for (float hh = 8f; hh <= 16f && open; hh += 0.5f)
                    {
                        var d = SunModel.SunDirection(hh / 24f, 45d);
                        var dir = new Vector3((float)d.X, (float)d.Y, (float)d.Z);
                        open = !Physics.Raycast(c, dir, 120f, shade, QueryTriggerInteraction.Collide)
                            && !Physics.Raycast(c + new Vector3(2.2f, 0f, 0f), dir, 120f, shade, QueryTriggerInteraction.Collide);
                    }
                    // Returns the ground-level point, without the 1.2 m raise used for the rays.
                    if (open) return new Vector3(c.x, h, c.z);
                    shaded++;
                }
            }
            // The counts explain why each candidate failed before the fallback offset of 6 m and 3
            // m from the start is used.
            _report.Add($"dial: no open spot found (water {dry}, steep {steep}, crowded {crowded}, shaded {shaded}), using the spawn");
            return from + new Vector3(6f, 0f, 3f);
        }

        /// <summary>
        /// A composed framing from the main camera, taken without the HUD unless the
        /// name ends in "_hud".
        /// </summary>
        private IEnumerator MainShot(string name, Pose pose)
        {
            // Disables GameCamera so it cannot overwrite the pose during the frames waited before
            // capture. The field of view and the HUD are restored after two more frames.
            var gameCamera = Utils.GetMainCamera();
            var instance = GameCamera.instance;
            if (gameCamera == null) { _report.Add("mainshot: no camera"); yield break; }
            if (instance != null) instance.enabled = false;
            bool hudHidden = Hud.instance != null && !name.EndsWith("_hud");
            if (hudHidden) Hud.instance.m_userHidden = true;
            gameCamera.transform.SetPositionAndRotation(pose.position, pose.rotation);
            float priorFov = gameCamera.fieldOfView;
            gameCamera.fieldOfView = 50f;
            yield return null; yield return null;
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(_out, name + ".png"));
            yield return null; yield return null;
            gameCamera.fieldOfView = priorFov;
            if (instance != null) instance.enabled = true;
            if (hudHidden) Hud.instance.m_userHidden = false;
            _report.Add("mainshot: " + name);
        }

        /// <summary>
        /// Searches rings from 500 m to 9750 m in 250 m steps, 48 bearings 7.5° apart, and returns
        /// the first point whose biome matches. On failure, at stays at zero.
        /// </summary>
        private static bool FindBiome(Heightmap.Biome biome, Vector3 from, out Vector3 at)
        {
            at = Vector3.zero;
            var world = WorldGenerator.instance;
            for (float radius = 500f; radius < 10000f; radius += 250f)
                for (int i = 0; i < 48; i++)
                {
                    float a = i * Mathf.PI * 2f / 48f;
                    var c = new Vector3(from.x + Mathf.Cos(a) * radius, 0f, from.z + Mathf.Sin(a) * radius);
                    if (world.GetBiome(c) != biome) continue;
                    at = c;
                    return true;
                }
            return false;
        }

        private static Pose TopView(SundialPiece d)
        {
            // Puts the camera above and slightly behind the plate centre, looking down at a point
            // 2 cm ahead, with world forward as the up direction.
            var plateCentre = d.transform.position + Vector3.up * 0.985f * 1.15f;
            var pos = plateCentre + new Vector3(0f, 0.95f, -0.25f) * 1.15f;
            return new Pose(pos, Quaternion.LookRotation(plateCentre + new Vector3(0f, 0f, 0.02f) - pos, Vector3.forward));
        }

        /// <summary>
        /// A framing from outside the piece: bearing is where the camera stands
        /// measured from the root.
        /// </summary>
        private static Pose SideView(SundialPiece d, float bearing, float dist = 1.6f, float height = 1.5f)
        {
            var centre = d.transform.position + Vector3.up * 0.98275006f;
            // Rotates forward by bearing around the vertical axis to place the camera dist metres
            // from the centre, then aims it back at the centre.
            var pos = centre + Quaternion.Euler(0f, bearing, 0f) * Vector3.forward * dist + Vector3.up * (height - 0.85f);
            return new Pose(pos, Quaternion.LookRotation(centre - pos));
        }

        private IEnumerator Shot(string name)
        {
            // Captures the current view as it is, HUD included, and moves nothing.
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(_out, name + ".png"));
            yield return null; yield return null;
            _report.Add("shot: " + name);
        }

        /// <summary>
        /// Renders from an explicit pose onto a throwaway camera of our own, leaving
        /// the main camera where it is.
        /// </summary>
        private IEnumerator CamShot(string name, Pose pose)
        {
            // The copied camera stays disabled, so it renders only on the explicit Render call.
            // The finally block frees the render texture and the camera even when encoding or
            // writing throws.
            yield return new WaitForEndOfFrame();
            var src = Utils.GetMainCamera();
            if (src == null) { _report.Add("camshot: no main camera"); yield break; }
            var go = new GameObject("Sundial_TestCam");
            var cam = go.AddComponent<Camera>();
            cam.CopyFrom(src);
            cam.enabled = false;
            cam.fieldOfView = 50f;
            cam.nearClipPlane = 0.05f;
            go.transform.SetPositionAndRotation(pose.position, pose.rotation);
            var rt = RenderTexture.GetTemporary(1280, 960, 24);
            cam.targetTexture = rt;
            try
            {
                cam.Render();
                var prev = RenderTexture.active;
                RenderTexture.active = rt;
                var tex = new Texture2D(1280, 960, TextureFormat.RGB24, false);
                tex.ReadPixels(new Rect(0, 0, 1280, 960), 0, 0);
                tex.Apply();
                RenderTexture.active = prev;
                // When EncodePng finds no encoder it returns an empty array, and a zero-byte file
                // is written.
                File.WriteAllBytes(Path.Combine(_out, name + ".png"), EncodePng(tex));
                UnityEngine.Object.Destroy(tex);
                _report.Add("camshot: " + name);
            }
            catch (Exception ex)
            {
                _report.Add("camshot failed " + name + ": " + ex.Message);
            }
            finally
            {
                cam.targetTexture = null;
                RenderTexture.ReleaseTemporary(rt);
                UnityEngine.Object.Destroy(go);
            }
        }

        /// <summary>Writes a texture out by blitting it to a render target first, so the
        /// texture itself need not be readable.</summary>
        private static void SavePng(Texture tex, string path)
        {
            // Blitting first also handles compressed or non-readable sources. RGBA32 keeps the
            // alpha channel.
            var rt = RenderTexture.GetTemporary(tex.width, tex.height, 0);
            Graphics.Blit(tex, rt);
            var prev = RenderTexture.active;
            RenderTexture.active = rt;
            var readable = new Texture2D(tex.width, tex.height, TextureFormat.RGBA32, false);
            readable.ReadPixels(new Rect(0, 0, tex.width, tex.height), 0, 0);
            readable.Apply();
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
            File.WriteAllBytes(path, EncodePng(readable));
            UnityEngine.Object.Destroy(readable);
        }

        private static byte[] EncodePng(Texture2D tex)
        {
            // Looks up ImageConversion by name through reflection and returns an empty array when
            // the type or method is not found.
            var t = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule");
            var m = t?.GetMethod("EncodeToPNG", new[] { typeof(Texture2D) });
            return m != null ? (byte[])m.Invoke(null, new object[] { tex }) : new byte[0];
        }

        private static string TreePath(Transform t, Transform root)
        {
            // Prefixes parent names up to and including root, or up to the scene top. For example,
            // pile under circle under root gives "root/circle/pile".
            var name = t.name;
            while (t != root && t.parent != null) { t = t.parent; name = t.name + "/" + name; }
            return name;
        }

        private static string Flat(string s)
        {
            // Turns newlines into '|' so multi-line hover text stays on one report line, and null
            // prints as "null".
            return s?.Replace('\n', '|') ?? "null";
        }

        /// <summary>Holds the view on a point for the given seconds, at least one frame.</summary>
        private IEnumerator Aim(Player p, Vector3 target, float seconds)
        {
            // The do-while loop guarantees at least one frame, even for zero seconds.
            float until = Time.realtimeSinceStartup + seconds;
            do
            {
                Look(p, target);
                yield return null;
            }
            while (Time.realtimeSinceStartup < until);
        }

        /// <summary>
        /// Wheels for the given frames while looking at a point, then hands back the
        /// largest scroll the game read over them.
        /// </summary>
        private IEnumerator WheelOver(Player p, Vector3 target, int frames, Action<float> seen)
        {
            // Sets _fakeWheel each frame, then after the frame keeps the largest absolute scroll
            // ZInput reports. It clears the value and waits one frame before calling back, and the
            // result comes back through the callback because an iterator cannot return a value.
            float camera = 0f;
            for (int i = 0; i < frames; i++)
            {
                Look(p, target);
                _fakeWheel = 0.2f;
                yield return null;
                camera = Mathf.Max(camera, Mathf.Abs(ZInput.GetMouseScrollWheel()));
            }
            _fakeWheel = 0f;
            yield return null;
            seen(camera);
        }

        /// <summary>
        /// Puts a circle down, checks that its colliders follow the drawn kerb, then
        /// walks and jogs at it from 24 sides, with the newer colliders off and on.
        /// </summary>
        private IEnumerator WalkScene()
        {
            var p = Player.m_localPlayer;
            // FindSpot leaves its result in _spot, which is read right after.
            yield return Run(SetSky(11f, "Clear"));
            yield return Run(FindSpot(20f, 45f));
            var spot = _spot;
            var circle = Spawn("piece_suncircle", spot, 0f)?.GetComponent<SundialPiece>();
            if (circle == null) yield break;
            yield return Wait(6f);
            var root = circle.transform.position;

            // Samples 48 bearings 7.5° apart and 16 radii from 4.42 m to 4.72 m, at most 768 rays.
            // Each radius takes its drawn height by linear interpolation on the kerb segment whose
            // descending x-range contains it, and the last matching segment wins. Because k starts
            // at 2, the segment between points 0 and 1 is never used. A positive depth means the
            // collider lies below the drawn surface.
            float deepest = 0f;
            int probed = 0;
            var curve = Visual.SunCircleModel.KerbProfile;
            for (int i = 0; i < 48; i++)
                for (float r = 4.42f; r <= 4.725f; r += 0.02f)
                {
                    float y = float.NaN;
                    for (int k = 2; k < curve.Length; k++)
                        if (r <= curve[k - 1].x && r >= curve[k].x && curve[k - 1].x > curve[k].x)
                            y = Mathf.Lerp(curve[k].y, curve[k - 1].y, Mathf.InverseLerp(curve[k].x, curve[k - 1].x, r));
                    if (float.IsNaN(y)) continue;
                    var o = root + Quaternion.Euler(0f, i * 7.5f, 0f) * Vector3.forward * r + Vector3.up;
                    if (!Physics.Raycast(o, Vector3.down, out var hit, 2f, LayerMask.GetMask("piece"),
                        QueryTriggerInteraction.Collide)) continue;
                    probed++;
                    deepest = Mathf.Max(deepest, root.y + y - hit.point.y);
                }
            Check(probed > 100 && deepest < 0.05f,
                $"walk: feet sink at most {deepest * 100:0.0} cm into the drawn kerb ({probed} rays)");

            // Includes inactive children. These are the colliders toggled off and on below.
            var added = circle.GetComponentsInChildren<Collider>(true)
                .Where(x => x.name == "kerb_collider" || x.name == "gnomon_hull_collider" || x.name.StartsWith("lying")).ToList();
            Note("walk: colliders new in 1.0.2: " + string.Join(" ", added.Select(x => x.name)));

            foreach (bool walking in new[] { true, false })
            {
                var results = new Dictionary<bool, List<string>> { { false, new List<string>() }, { true, new List<string>() } };
                var reached = new Dictionary<bool, int> { { false, 0 }, { true, 0 } };
                // When kerbedOnly is true, the listed colliders are disabled. SyncTransforms is
                // called before the next warp.
                foreach (bool kerbedOnly in new[] { true, false })
                {
                    foreach (var c in added) c.enabled = !kerbedOnly;
                    Physics.SyncTransforms();
                    for (int i = 0; i < 24; i++)
                    {
                        // Starts 24 approaches 15° apart, offset by 3°, each 6.2 m out and 10 cm
                        // above the ground. Forward is held while the player re-aims every frame
                        // at a point 1.4 m above the root.
                        float az = i * 360f / 24f + 3f;
                        var dir = Quaternion.Euler(0f, az, 0f) * Vector3.forward;
                        Warp(p, Ground(root + dir * 6.2f) + Vector3.up * 0.1f);
                        yield return Wait(0.6f);
                        p.SetWalk(walking);
                        var look = root + Vector3.up * 1.4f;
                        Look(p, look);
                        Held.Add("Forward");
                        float until = Time.realtimeSinceStartup + (walking ? 4f : 2.5f);
                        float closest = 99f, rise = 0f;
                        // Ends after 4 s when walking or 2.5 s when jogging, or once within 3.9 m.
                        // It records the height at the closest horizontal distance reached.
                        while (Time.realtimeSinceStartup < until && closest > 3.9f)
                        {
                            Look(p, look);
                            yield return null;
                            float dxz = Utils.DistanceXZ(p.transform.position, root);
                            if (dxz < closest)
                            {
                                closest = dxz;
                                rise = p.transform.position.y - root.y;
                            }
                        }
                        Held.Clear();
                        // An approach counts only if the player came within 4.34 m and stood more
                        // than 9 cm above the root. Otherwise the bearing, distance, rise and
                        // terrain height at 5.05 m are logged.
                        if (closest <= 4.34f && rise > 0.09f) reached[kerbedOnly]++;
                        else results[kerbedOnly].Add($"{az:0} deg: {closest:0.00} m, {rise:0.00} m up, terrain {ZoneSystem.instance.GetGroundHeight(root + dir * 5.05f) - root.y:0.00}");
                    }
                    Note($"walk ({(walking ? "walking" : "jogging")}, {(kerbedOnly ? "as 1.0.1" : "1.0.2")}): onto the circle from {reached[kerbedOnly]}/{24} sides" + (results[kerbedOnly].Count > 0 ? "; " + string.Join("; ", results[kerbedOnly]) : ""));
                }
                // With all colliders on, at least 23 of the 24 sides must succeed, and no fewer
                // than with the listed colliders off.
                Check(reached[false] >= reached[true] && reached[false] >= 23,
                    $"walk: onto the circle {(walking ? "walking" : "jogging")}, without a jump, from {reached[false]}/{24} sides (1.0.1's solids: {reached[true]}/{24})");
            }
            // Restores the player to jogging after the walking and jogging passes.
            p.SetWalk(false);
        }
    }
}
