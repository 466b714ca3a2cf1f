/*
 * Scripted test scenes run as Unity coroutines that move the local player and record results
 * through Check and Note. The input scene spawns a dial, then warps and aims the player. It drives
 * actions by putting their names into Held and calling Press, and reads the outcome from the dial,
 * the ring view and the Messages list. The shader and optics scenes only inspect prefab renderers
 * and meshes. EnterServer joins a dedicated server and stores the settled spawn point in _home,
 * which MpScene uses to search for a place to build, so MpScene depends on a finished join.
 * MpScene reads the hammer helpers' outcome from _selected, _clicked, _placed and _status.
 */
using Sundial.Core;
using Sundial.Gameplay;
using Sundial.Visual;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Sundial.Dev
{
    public partial class SelfTest : MonoBehaviour
    {
        // The walking-input scene: standing at a dial and walking past it.
        private IEnumerator InputScene()
        {
            var player = Player.m_localPlayer;
            yield return Run(SetSky(10f, "Clear"));
            yield return Wait(2f);
            yield return Run(FindSpot(20f, 45f));
            // An iterator cannot return a value, so FindSpot's result is taken from the shared
            // _spot field as soon as it finishes.
            var spot = _spot;
            var c = Spawn("piece_sundial", spot, 0f);
            var dial = c == null ? null : c.GetComponent<SundialPiece>();
            // If the spawn fails or the object has no SundialPiece, the scene ends here without
            // recording any check.
            if (dial == null) { yield break; }
            yield return Wait(1.5f);

            // The standing point is 2.1 m toward negative z from the spot, on the ground and
            // raised 0.1 m.
            var stand = Ground(spot + new Vector3(0f, 0f, -2.1f)) + (Vector3.up * 0.1f);
            var target = dial.transform.position + new Vector3(0f, 1.11275f, 0f); // Chest height, not ankles.
            Warp(player, stand);
            yield return Wait(1f);
            yield return Run(Aim(player, target, 0.8f));
            // Passes only if the hovered object's parent chain holds this very dial; on failure
            // the message names what was hovered, or "nothing".
            Check(player.GetHoverObject() != null && player.GetHoverObject().GetComponentInParent<SundialPiece>() == dial, "input: the dial is what the player looks at (" + (player.GetHoverObject() == null ? "nothing" : player.GetHoverObject().name) + ")");

            // Messages is cleared so that only text produced by this press is searched; any
            // message containing the trimmed sundial_shadow string passes.
            Messages.Clear();
            Look(player, target);
            yield return Run(Press("Use"));
            var said = string.Join("|", Messages);
            Check(Messages.Any(m => m.Contains(Lang.T("sundial_shadow", "").Trim())),
                "input: E reads the dial ('" + said + "')");

            // Shift + E on a dial that has no mark claims it; on a marked one it is the same as E.
            yield return Run(SetSky(9.5f, "Clear"));
            yield return Run(Aim(player, target, 0.5f));
            // AltPlace stays in Held only around this press, and Held is cleared right after so
            // the modifier does not carry into later steps.
            Held.Add("AltPlace"); Look(player, target);
            yield return Run(Press("Use"));
            Held.Clear(); yield return Wait(0.5f);
            Check(dial.MarkCount == 1, "input: Shift + E marks the tip (marks " + dial.MarkCount + ")");

            // Holding E on the dial takes the chalk back off.
            Look(player, target);
            yield return Run(Press("Use"));

            // Use stays in Held while the loop re-aims every frame for up to 8 s of real time,
            // leaving as soon as MarkCount reaches 0; realtimeSinceStartup keeps the limit
            // independent of the game's time scale.
            Held.Add("Use");
            var till = Time.realtimeSinceStartup + 8f;
            while (Time.realtimeSinceStartup < till && dial.MarkCount > 0) { Look(player, target); yield return null; }
            Held.Clear();
            Check(dial.MarkCount == 0, "input: holding E wipes the chalk (marks " + dial.MarkCount + ")");

            // The standing shortcut: with Shift held and looking at the dial, the wheel turns it and the camera does not.
            Warp(player, stand); yield return Wait(1f);
            yield return Run(Aim(player, target, 0.6f));
            Held.Add("AltPlace");
            // The yaw before the wheel is kept so the turn can be measured, and camera starts at
            // -1 so a callback that never runs fails the camera == 0 test.
            var yaw = dial.TargetYaw;
            var camera = -1f;
            yield return Run(WheelOver(player, target, 4, v => camera = v));
            Held.Clear();
            // DeltaAngle handles wrap-around: a target yaw going from 350 to 10 counts as 20
            // degrees and passes the 1 degree minimum. The dial must also report ByEye.
            Check(Mathf.Abs(Mathf.DeltaAngle(dial.TargetYaw, yaw)) >= 1f && camera == 0f && dial.ByEye,
                "input: standing, Shift + wheel turns it (" + Mathf.DeltaAngle(yaw, dial.TargetYaw).ToString("0.0") + " deg), the camera gets " + camera.ToString("0.00"));
            yield return Wait(3f);

            // The moving shortcut: while walking, Shift + wheel is left to the camera.
            Warp(player, stand); yield return Wait(1f);
            yield return Run(Aim(player, target, 0.6f));
            Held.Add("AltPlace");
            // Backward is held, and the short 0.15 s re-aim gives the player time to start
            // walking, so the wheel happens while moving.
            Held.Add("Backward");
            yield return Run(Aim(player, target, 0.15f));
            yaw = dial.TargetYaw; camera = -1f;
            // Only the horizontal part of the velocity counts, so a fall is not taken for walking:
            // velocity (3, -1, 4) gives 5 m/s.
            var speed = new Vector2(player.GetVelocity().x, player.GetVelocity().z).magnitude;
            var hovering = SundialPiece.Hovered == dial; // Read at the turn.
            yield return Run(WheelOver(player, target, 4, v => camera = v));
            Held.Clear();
            // Passes only if the dial was hovered, its target yaw is exactly unchanged and the
            // camera got a positive wheel value. Speed, move input and hover state go into the
            // message to explain a failure.
            Check(hovering && dial.TargetYaw == yaw && camera > 0f, "input: walking (" + speed.ToString("0.0") + " m/s, move " + player.m_moveDir.magnitude.ToString("0.0") + ", looking at it " + hovering + "), Shift + wheel does not turn it (" + Mathf.DeltaAngle(yaw, dial.TargetYaw).ToString("0.0") + " deg), the camera gets " + camera.ToString("0.00"));

            // The ring's hotbar key holds it up and puts it away again.
            Remove(dial.gameObject); yield return Wait(0.5f);
            var inv = player.GetInventory();
            // A null result ends the scene with a failed check.
            var ring = inv.AddItem("Sundial_RingDial", 1, 1, 0, 0L, "", false, false);
            if (ring == null) { Check(false, "input: no ring in the inventory"); yield break; }
            int slot = -1;
            // The hotbar is row 0. A ring placed elsewhere is moved to the rightmost free column,
            // searching from 7 down to 0, and slot stays -1 when all eight are taken.
            if (ring.m_gridPos.y == 0) { slot = ring.m_gridPos.x; }
            else
            {
                for (int column = 7; column >= 0 && slot < 0; column--)
                {
                    if (inv.GetItemAt(column, 0) == null) { ring.m_gridPos = new Vector2i(column, 0); slot = column; }
                }
            }
            if (slot < 0) { Check(false, "input: no free hotbar slot"); yield break; }
            Warp(player, stand);
            yield return Wait(1f);
            // Aimed at the sky, away from anything that answers to the key.
            var sky = player.m_eye.position + new Vector3(0f, 5f, 3f);
            yield return Run(Aim(player, sky, 0.5f));
            // Hotbar keys count from 1, so column 0 is Hotbar1 and column 7 is Hotbar8.
            var key = "Hotbar" + (slot + 1);
            yield return Run(Press(key)); yield return Wait(0.5f);
            // Whether the ring opened is captured after the first press; the second press must
            // then close it.
            var open = RingDialView.Instance != null && RingDialView.Instance.IsOpen;
            Look(player, sky);
            yield return Run(Press(key)); yield return Wait(0.5f);
            Check(open && !RingDialView.Instance.IsOpen, "input: " + key + " holds the ring up (" + open + ") and puts it away again");
            // At an item stand the key answers to the stand.
            var stand3 = Spawn("itemstandh", Ground(spot + new Vector3(0f, 0f, 0f)) + Vector3.up * 0.05f, 0f);
            if (stand3 != null) {
                yield return Wait(1f);
                var at = stand3.transform.position + Vector3.up * 0.05f;
                Warp(player, Ground(spot + new Vector3(0f, 0f, -1.8f)) + Vector3.up * 0.1f);
                yield return Wait(1f);
                yield return Run(Aim(player, at, 0.8f));
                // Whether the stand is hovered is captured after aiming and before the key is
                // pressed.
                var onStand = player.GetHoverObject() != null && player.GetHoverObject().GetComponentInParent<ItemStand>() != null;
                Messages.Clear();
                Look(player, at);
                yield return Run(Press(key)); yield return Wait(0.5f);
                var k = RingDialView.Instance != null && RingDialView.Instance.IsOpen;
                // An open ring view here means the key went to the ring instead of the stand,
                // which fails the check.
                Check(onStand && !k, "input: at an item stand the stand answers (hovering it " + onStand + ", ring view " + k + ", '" + string.Join("|", Messages) + "')");
                // The ring is closed so the scene does not end with it held up.
                if (k) { RingDialView.Instance.Close(); }
                Remove(stand3);
            }
        }

        // Every material, in each of its worn stages, needs a shader the graphics device supports.
        private IEnumerator ShaderScene()
        {
            // The device type and name are noted so that a shader failure can be read against the
            // graphics API in use.
            Note("graphics: " + SystemInfo.graphicsDeviceType + " (" + SystemInfo.graphicsDeviceName + ")");
            int renderers = 0;
            int unsupported = 0;
            int wobbling = 0;
            var problems = new List<string>();
            // The list holds every building piece plus the ring's item prefab.
            var prefabs = AllPieces.Select(n => ZNetScene.instance.GetPrefab(n)).Concat(new[] { ObjectDB.instance.GetItemPrefab("Sundial_RingDial") });
            foreach (var prefab in prefabs)
            {
                foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true))
                {
                    renderers++;
                    var materials = renderer.sharedMaterials;
                    // A particle renderer's further material belongs to the trails; unused while they are off.
                    if (renderer is ParticleSystemRenderer && materials.Length > 1 && !renderer.GetComponent<ParticleSystem>().trails.enabled)
                    {
                        materials = new[] { materials[0] };
                    }
                    foreach (var material in materials)
                    {
                        // A missing material or shader counts as a problem, except on renderers
                        // named "shadow". Either way the stage loop is skipped.
                        if (material == null || material.shader == null)
                        {
                            if (renderer.name != "shadow") { problems.Add(prefab.name + "/" + renderer.name + ": no material"); }
                            continue;
                        }
                        // Each material is checked in worn stages 0 to 2, so one material whose
                        // shader fails in every stage adds 3 to unsupported.
                        for (int stage = 0; stage <= 2; stage++)
                        {
                            var worn = Mats.Worn(material, stage);
                            if (!worn.shader.isSupported)
                            {
                                unsupported++;
                                problems.Add(prefab.name + "/" + renderer.name + ": " + worn.name + " " + worn.shader.name);
                            }
                        }
                        // Counted per material slot, so a material shared by two renderers counts
                        // twice.
                        if (material.IsKeywordEnabled("_VALUENOISEVERTEX_ON")) { wobbling++; }
                    }
                }
            }
            // Only information for the log; these particle notes do not affect any check.
            foreach (var item in new[] { "Sundial_RingDial", "BronzeNails" })
            {
                foreach (var particles in ObjectDB.instance.GetItemPrefab(item).GetComponentsInChildren<ParticleSystemRenderer>(true))
                {
                    Note("shaders (info): " + item + " particles, trails " + (particles.GetComponent<ParticleSystem>().trails.enabled ? "on" : "off")
                        + ", materials " + string.Join(", ", particles.sharedMaterials.Select(m => m == null ? "null" : m.shader.name)));
                }
            }
            // The message lists only the first 6 problems. A missing material adds a problem
            // without raising unsupported, so the check can fail while the message shows 0.
            Check(renderers > 0 && unsupported == 0 && problems.Count == 0, string.Format("shaders: {0} renderers, {1} without a supported shader {2}", renderers, unsupported, string.Join("; ", problems.Take(6))));
            Check(wobbling == 0, "shaders: no wobbling corners (" + wobbling + " materials with _VALUENOISEVERTEX_ON)");
            // Nothing here waits; yield break only makes the method an iterator that can run like
            // the other scenes.
            yield break;
        }

        // Texel density and stretch of every triangle, by material, in the prefab's own frame.
        private Dictionary<string, Surface> MeasureOptics(GameObject prefab)
        {
            // Surfaces are keyed by material name, so same-named materials on different meshes
            // merge their triangles into one Surface.
            var surfaces = new Dictionary<string, Surface>();
            var toPrefab = prefab.transform.worldToLocalMatrix;
            foreach (var filter in prefab.GetComponentsInChildren<MeshFilter>(true))
            {
                var renderer = filter.GetComponent<MeshRenderer>();
                var mesh = filter.sharedMesh;
                if (renderer == null || mesh == null || filter.name == "shadow") { continue; }
                // Vertex and UV arrays cannot be read from a mesh that is not readable, so such a
                // mesh is only noted.
                if (!mesh.isReadable)
                {
                    Note("optics: " + prefab.name + "/" + filter.name + ": mesh not readable");
                    continue;
                }
                // Prefab world-to-local times filter local-to-world brings each vertex into the
                // prefab's frame, whatever position the prefab itself has.
                var toLocal = toPrefab * filter.transform.localToWorldMatrix;
                var vertices = mesh.vertices;
                var uv = mesh.uv;
                var materials = renderer.sharedMaterials;
                // A submesh past the last material uses the last one, and a renderer without
                // materials is skipped entirely.
                for (int sub = 0; sub < mesh.subMeshCount && materials.Length != 0; sub++)
                {
                    var material = materials[Mathf.Min(sub, materials.Length - 1)];
                    if (material == null) { continue; }
                    Surface surface;
                    if (!surfaces.TryGetValue(material.name, out surface)) { surfaces[material.name] = surface = new Surface(); }
                    var texture = material.HasProperty("_MainTex") ? material.mainTexture : null;
                    // Without a texture, one UV unit is taken as 1000 px. With a texture it is the
                    // texture size times the absolute tiling: a 512 px texture with scale 2 gives
                    // 1024 px.
                    float width = 1000f;
                    float height = 1000f;
                    if (texture != null)
                    {
                        var scale = material.mainTextureScale;
                        width = texture.width * Mathf.Abs(scale.x);
                        height = texture.height * Mathf.Abs(scale.y);
                        surface.Texture = string.Format("{0} {1}x{2}", texture.name, texture.width, texture.height);
                    }
                    var triangles = mesh.GetTriangles(sub);
                    // The t + 2 bound skips a trailing incomplete triangle.
                    for (int t = 0; t + 2 < triangles.Length; t += 3)
                    {
                        var p0 = toLocal.MultiplyPoint3x4(vertices[triangles[t]]);
                        var p1 = toLocal.MultiplyPoint3x4(vertices[triangles[t + 1]]);
                        var p2 = toLocal.MultiplyPoint3x4(vertices[triangles[t + 2]]);
                        // A vertex without a UV reads as (0, 0); if all three do, the triangle has
                        // no texture area.
                        var uv0 = uv.Length > triangles[t] ? uv[triangles[t]] : Vector2.zero;
                        var uv1 = uv.Length > triangles[t + 1] ? uv[triangles[t + 1]] : Vector2.zero;
                        var uv2 = uv.Length > triangles[t + 2] ? uv[triangles[t + 2]] : Vector2.zero;
                        MeshMetrics.Triangle triangle;
                        // UVs are scaled to pixels, so the density Measure reports is in pixels
                        // per metre of surface. Only triangles that Measure accepts are kept.
                        if (MeshMetrics.Measure(new Vec3(p0.x, p0.y, p0.z), new Vec3(p1.x, p1.y, p1.z), new Vec3(p2.x, p2.y, p2.z),
                            uv0.x * width, uv0.y * height, uv1.x * width, uv1.y * height, uv2.x * width, uv2.y * height, out triangle))
                        {
                            if (triangle.Density <= 0d) { surface.NoUv++; }
                            surface.Tris.Add(triangle);
                        }
                    }
                }
            }
            return surfaces;
        }

        // The stone pieces' texel density is held against the vanilla stone wall's.
        private IEnumerator OpticsScene()
        {
            // Stays 0 when stone_wall_2x1 is missing, which switches off every ratio check below.
            // The pillar and floor are only noted for comparison.
            double vanilla = 0d;
            foreach (var piece in new[] { "stone_pillar", "stone_wall_2x1", "stone_floor_2x2" })
            {
                var prefab = ZNetScene.instance.GetPrefab(piece);
                if (prefab == null) { continue; }
                foreach (var surface in MeasureOptics(prefab))
                {
                    var median = MeshMetrics.Percentile(surface.Value.Tris, 0.5);
                    Note(string.Format("optics vanilla {0} {1} ({2}): {3} tris, density median {4:0} p5 {5:0} px/m, stretch <= 2 on {6:0} %, no uv {7}",
                        piece, surface.Key, surface.Value.Texture, surface.Value.Tris.Count, median, MeshMetrics.Percentile(surface.Value.Tris, 0.05), MeshMetrics.ShareWithin(surface.Value.Tris, 2d) * 100d, surface.Value.NoUv));
                    // The reference is the highest median density among the wall's surfaces.
                    if (piece == "stone_wall_2x1" && median > vanilla) { vanilla = median; }
                }
                // Yielding once per prefab spreads the mesh work over frames.
                yield return null;
            }
            foreach (var piece in AllPieces)
            {
                int noUv = 0;
                foreach (var surface in MeasureOptics(ZNetScene.instance.GetPrefab(piece)))
                {
                    var median = MeshMetrics.Percentile(surface.Value.Tris, 0.5);
                    var within = MeshMetrics.ShareWithin(surface.Value.Tris, 2d);
                    var textured = surface.Value.Texture != "-";
                    // Only textured surfaces count toward the piece's untextured-triangle total;
                    // "-" marks a surface with no texture.
                    if (textured) { noUv += surface.Value.NoUv; }
                    Note(string.Format("optics {0} {1} ({2}): {3} tris, density median {4:0} p5 {5:0} px/m, stretch <= 2 on {6:0} %, no uv {7}",
                        piece, surface.Key, surface.Value.Texture, surface.Value.Tris.Count, median, MeshMetrics.Percentile(surface.Value.Tris, 0.05), within * 100d, surface.Value.NoUv));
                    if (textured && vanilla > 0d && (surface.Key.StartsWith("Sundial_Stone") || surface.Key.StartsWith("Sundial_Paving")))
                    {
                        // For example, a median of 300 px/m against a vanilla 240 gives 1.25,
                        // inside 0.75 to 1.5. At least 95 % of the triangles must also have a
                        // stretch of at most 2.
                        var ratio = median / vanilla;
                        Check(ratio >= 0.75 && ratio <= 1.5 && within >= 0.95, string.Format("optics {0} {1}: density {2:0.00} x the vanilla stone wall ({3:0} px/m), stretch <= 2 on {4:0} %", piece, surface.Key, ratio, vanilla, within * 100d));
                    }
                }
                // One check per piece, covering all of its textured surfaces.
                Check(noUv == 0, string.Format("optics {0}: no triangle without texture area on a textured surface ({1})", piece, noUv));
                yield return null;
            }
        }

        // Blocks of 16 px that change when the camera moves sideways by a millimetre, and the changed share of all pixels.
        private int HotBlocks(Pose pose, out float changed)
        {
            changed = 0f;
            var before = Render(pose, 960, 720);
            // The second view is shifted 1 mm along the camera's own right axis, since the offset
            // is rotated by the pose.
            var after = Render(new Pose(pose.position + pose.rotation * new Vector3(0.001f, 0f, 0f), pose.rotation), 960, 720);
            // -1 means no image could be rendered, for example with no main camera.
            if (before == null || after == null) { return -1; }
            int hot = 0;
            int total = 0;
            // 960 / 16 = 60 columns and 720 / 16 = 45 rows of blocks, 2700 blocks of 256 pixels
            // each.
            for (int y = 0; y < 720; y += 16)
            {
                for (int x = 0; x < 960; x += 16)
                {
                    int block = 0;
                    for (int row = y; row < y + 16; row++)
                    {
                        for (int column = x; column < x + 16; column++)
                        {
                            var a = before[row * 960 + column];
                            var b = after[row * 960 + column];
                            // A pixel counts as changed when any colour channel differs by more
                            // than 24 of 255.
                            if (Mathf.Abs(a.r - b.r) > 24 || Mathf.Abs(a.g - b.g) > 24 || Mathf.Abs(a.b - b.b) > 24) { block++; }
                        }
                    }
                    total += block;
                    // A block is hot when more than 64 of its 256 pixels, a quarter, changed.
                    if (block > 64) { hot++; }
                }
            }
            // 691200 is 960 × 720, so changed is the fraction of all pixels: 6912 changed pixels
            // give 0.01.
            changed = total / 691200f;
            return hot;
        }

        /// <summary>
        /// A temporary camera copies the main camera's settings but uses a fixed 50 degree field of
        /// view and a 0.05 m near plane, and stays disabled so it draws only on the explicit Render
        /// call.
        /// </summary>
        private static Color32[] Render(Pose pose, int w, int h)
        {
            var main = Utils.GetMainCamera();
            if (main == null) { return null; }
            var holder = new GameObject("Sundial_TestCam");
            var camera = holder.AddComponent<Camera>();
            camera.CopyFrom(main);
            camera.enabled = false;
            camera.fieldOfView = 50f;
            camera.nearClipPlane = 0.05f;
            holder.transform.SetPositionAndRotation(pose.position, pose.rotation);
            // The temporary target has a 24-bit depth buffer, so depth testing works in the copy.
            var target = RenderTexture.GetTemporary(w, h, 24, RenderTextureFormat.ARGB32);
            var previous = RenderTexture.active;
            try
            {
                camera.targetTexture = target;
                camera.Render();
                // ReadPixels reads from the active render texture, so the target is made active
                // just for the read.
                RenderTexture.active = target;
                var read = new Texture2D(w, h, TextureFormat.RGB24, false);
                read.ReadPixels(new Rect(0f, 0f, w, h), 0, 0);
                read.Apply();
                var pixels = read.GetPixels32();
                UnityEngine.Object.Destroy(read);
                return pixels;
            }
            finally
            {
                // The previous active texture is restored and the temporary objects are released
                // in finally, so the state is put back even if reading throws.
                RenderTexture.active = previous;
                camera.targetTexture = null;
                RenderTexture.ReleaseTemporary(target);
                UnityEngine.Object.Destroy(holder);
            }
        }

        // The lowest vertex of the active meshes under part, measured in frame's space.
        private static float LowestVertex(Transform part, Transform frame)
        {
            // Positive infinity comes back when there is no active mesh; inactive children are
            // excluded.
            var lowest = float.PositiveInfinity;
            foreach (var filter in part.GetComponentsInChildren<MeshFilter>(false))
            {
                if (filter.sharedMesh == null) { continue; }
                foreach (var vertex in filter.sharedMesh.vertices)
                {
                    // Each vertex goes to world space through its own filter's transform, then
                    // into frame's local space.
                    lowest = Mathf.Min(lowest, frame.InverseTransformPoint(filter.transform.TransformPoint(vertex)).y);
                }
            }
            return lowest;
        }

        // How often a series turns back by at least step; smaller moves only carry the extreme along.
        private static int Reversals(List<float> values, float step)
        {
            // With step 0.8, the series 0, 1, 1.3, 0.9, 0.2 gives 1. Going up, 1.3 replaces 1 as
            // the extreme; 0.9 is too close to 1.3 and changes nothing; 0.2 is 1.1 below 1.3 and
            // counts as a reversal.
            int reversals = 0;
            int direction = 0;
            var last = values.Count > 0 ? values[0] : 0f;
            foreach (var value in values)
            {
                if (Mathf.Abs(value - last) < step)
                {
                    if (direction > 0 && value > last || direction < 0 && value < last) { last = value; }
                }
                else
                {
                    var now = value > last ? 1 : -1;
                    // The first move of at least step only sets the direction and never counts as
                    // a reversal.
                    if (direction != 0 && now != direction) { reversals++; }
                    direction = now;
                    last = value;
                }
            }
            return reversals;
        }

        // Joins the dedicated server at address with a throwaway profile and waits until the player stands still.
        private IEnumerator EnterServer(string address)
        {
            var startup = FejdStartup.instance;
            if (startup == null)
            {
                Check(false, "join: no FejdStartup");
                yield break;
            }
            // The guest profile is saved locally, marked as having spawned before, and then made
            // the game's profile before the join starts.
            var profile = new PlayerProfile("sundialmp", FileHelpers.FileSource.Local);
            profile.SetName("Guest");
            profile.m_firstSpawn = false;
            profile.Save();
            Game.SetProfile("sundialmp", FileHelpers.FileSource.Local);
            startup.SetServerToJoin(new ServerJoinData(new ServerJoinDataDedicated(address)));
            startup.JoinServer();
            Note("join: connecting to " + address);
            // Up to 240 s of real time for the player and scene to exist and any teleport to end.
            var timeout = Time.realtimeSinceStartup + 240f;
            while ((Player.m_localPlayer == null || ZNetScene.instance == null || Player.m_localPlayer.IsTeleporting()) && Time.realtimeSinceStartup < timeout)
            {
                yield return null;
            }
            // Only a missing player fails; a timeout while the player is still teleporting carries
            // on to the settle loop.
            if (Player.m_localPlayer == null)
            {
                Check(false, "join: the player never spawned");
                yield break;
            }
            // The same living, non-teleporting Player object must hold for more than 8 s in a row.
            // Any gap resets the count, and after 90 s the loop gives up without failing.
            var settle = Time.realtimeSinceStartup + 90f;
            Player stable = null;
            var since = 0f;
            while (Time.realtimeSinceStartup < settle)
            {
                var player = Player.m_localPlayer;
                if (player != null && !player.IsDead() && !player.IsTeleporting())
                {
                    player.SetGodMode(true);
                    if (player != stable)
                    {
                        stable = player;
                        since = Time.realtimeSinceStartup;
                    }
                    else if (Time.realtimeSinceStartup - since > 8f)
                    {
                        break;
                    }
                }
                else
                {
                    stable = null;
                }
                yield return null;
            }
            // MpScene searches for its building place around this point.
            if (Player.m_localPlayer != null) { _home = Player.m_localPlayer.transform.position; }
            // A client should log false for IsServer here.
            Note(string.Format("join: spawned at {0}, server {1}", Player.m_localPlayer?.transform.position, ZNet.instance.IsServer()));
        }

        // On a client of the dedicated server: the server's settings arrive, and a dial built there stands with its chalk.
        private IEnumerator MpScene()
        {
            Check(!ZNet.instance.IsServer(), "mp: this game is a client of a dedicated server");
            var until = Time.realtimeSinceStartup + 30f;
            // Waits up to 30 s, polling every 0.5 s, only for the recipe setting; the other
            // settings are checked once afterwards.
            while (Time.realtimeSinceStartup < until && Cfg.Recipe.Value != MpRecipe) { yield return Wait(0.5f); }
            Check(Cfg.Recipe.Value == MpRecipe && Cfg.Station.Value == MpStation && !Cfg.EnableSunCircle.Value && Mathf.Approximately(Cfg.MarkTolerance.Value, MpTolerance),
                string.Format("mp: the server's settings reached the client: {0}, {1}, circle {2}, tolerance {3}", Cfg.Recipe.Value, Cfg.Station.Value, Cfg.EnableSunCircle.Value, Cfg.MarkTolerance.Value));
            var dial = ZNetScene.instance.GetPrefab("piece_sundial").GetComponent<Piece>();
            var circle = ZNetScene.instance.GetPrefab("piece_suncircle").GetComponent<Piece>();
            // Resources are written as name:amount and joined with commas, so both the order and
            // the amounts must match MpRecipe exactly.
            var cost = string.Join(",", dial.m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount));
            Check(cost == MpRecipe && dial.m_craftingStation != null && dial.m_craftingStation.name == MpStation, "mp: the client's sundial costs " + cost + " at " + dial.m_craftingStation?.name);
            Check(!circle.m_enabled, "mp: the switched-off circle cannot be built on the client");
            var recipe = ObjectDB.instance.GetRecipe(ObjectDB.instance.GetItemPrefab("Sundial_RingDial").GetComponent<ItemDrop>().m_itemData);
            // "-" stands for a ring with no recipe and fails the comparison.
            var ringCost = recipe != null ? string.Join(",", recipe.m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount)) : "-";
            Check(ringCost == MpRingRecipe, "mp: the ring's recipe is the server's (" + ringCost + ")");

            var player = Player.m_localPlayer;
            yield return Run(SetSky(9.5f, "Clear"));
            // A dry, level, buildable place in rings around where the player arrived.
            var spot = _home;
            var found = false;
            // Rings run from 40 m to 245 m in 5 m steps, 42 rings of 24 bearings 15 degrees apart,
            // at most 1008 candidates. The first hit ends both loops.
            for (float distance = 40f; distance < 250f && !found; distance += 5f)
            {
                for (int bearing = 0; bearing < 24 && !found; bearing++)
                {
                    var ground = Ground(_home + Quaternion.Euler(0f, bearing * 15f, 0f) * Vector3.forward * distance);
                    // A candidate must lie more than 1 m above the water, outside any no-build
                    // location, and have all 8 points 4 m around it within 0.9 m of its height.
                    found = ground.y > ZoneSystem.instance.m_waterLevel + 1f && !Location.IsInsideNoBuildLocation(ground);
                    for (int side = 0; side < 8 && found; side++)
                    {
                        found = Mathf.Abs(ZoneSystem.instance.GetGroundHeight(ground + Quaternion.Euler(0f, side * 45f, 0f) * Vector3.forward * 4f) - ground.y) < 0.9f;
                    }
                    if (found) { spot = ground; }
                }
            }
            // If nothing is found, spot stays _home and the check fails, but the scene goes on.
            Check(found, string.Format("mp: a place to build, {0:0} m from where the player arrived", Utils.DistanceXZ(spot, _home)));
            Warp(player, Ground(spot + new Vector3(0f, 0f, -8f)) + Vector3.up * 0.3f);
            yield return Wait(4f);
            // The spot's ground height is read again after the player has been near it for 4 s.
            spot = Ground(spot);
            Note(string.Format("mp: spot {0}, cleared {1}", spot, ClearAround(spot, 10f)));
            yield return Wait(1f);
            // The crafting station is spawned 12 m from the dial's spot.
            Spawn(MpStation, Ground(spot + new Vector3(0f, 0f, -12f)), 0f);
            yield return Run(Select(player, "piece_sundial"));
            // Without the piece selected on the hammer there is nothing to place.
            if (!_selected) { yield break; }
            GiveCost(player, dial);
            yield return Run(PlaceByHammer(player, "piece_sundial", Ground(spot + Vector3.back * 3f) + Vector3.up * 0.15f, spot, 2));
            // Requires that a click happened and that the placed dial is owned by this client.
            Check(_clicked && _placed != null && _placed.View.IsOwner(), string.Format("mp: built on the server's world, owned by the builder ({0})", _status));
            if (_placed == null) { yield break; }
            yield return Wait(3f);
            var turned = _placed.TurnBy(player, -45f);
            yield return Wait(4f);
            var marked = _placed.Interact(player, false, true);
            Check(turned && marked && _placed.MarkCount == 1 && _placed.ByEye, string.Format("mp: turned and marked ({0}, {1})", turned, marked));
            // After 35 s the dial must still exist, report generation 1, keep a centre-of-mass
            // offset above 0.3 and keep its single mark.
            yield return Wait(35f);
            var wear = _placed != null ? _placed.GetComponent<WearNTear>() : null;
            Check(wear != null && Generation(_placed) == 1 && wear.m_comOffset.y > 0.3f && _placed.MarkCount == 1,
                string.Format("mp: built on the server it is a new piece and stands with its chalk after 35 s (there {0}, generation {1}, ", wear != null, wear != null ? Generation(_placed) : -1)
                + string.Format("centre of mass {0:0.00}, support {1:0})", wear != null ? wear.m_comOffset.y : -1f, wear != null ? wear.m_support : -1f));
            // The dial is removed so it does not stay in the server's world.
            if (_placed != null) { Remove(_placed.gameObject); }
        }
    }
}
