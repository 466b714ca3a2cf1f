/*
 * Runs one coroutine scene that builds a sundial and then stone circles near the local player and
 * checks how they look and behave: the drawn shadow, highlight tint, layer heights, stillness,
 * neighbour paving, rising stones and breakage. Steps run strictly in order, with waits after each
 * sky change, spawn and warp so the pieces settle before they are measured. Each result goes to
 * Check, or to Note for information only. If a dial or circle fails to spawn, the scene ends
 * early. The spot found by FindSpot is read back from the shared _spot field and reused for later
 * spawns.
 */
namespace Sundial.Dev;

using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using Sundial.Gameplay;
using static Sundial.Gameplay.Sky;
using Sundial.Visual;

public partial class SelfTest : MonoBehaviour
{
    private IEnumerator FlickerScene()
    {
        Player p = Player.m_localPlayer;
        yield return Run(SetSky(10f, "Clear"));
        yield return Wait(2f);
        yield return Run(FindSpot(24f, 45f));
        // _spot is filled by the FindSpot run just above; the copy in at anchors the dial, the
        // first circle, the neighbours and the second circle's spot.
        Vector3 at = _spot;
        SundialPiece dial = Spawn("piece_sundial", at, 0f)?.GetComponent<SundialPiece>();
        // A null here means no piece or no SundialPiece; the scene stops, because every later step
        // reads the dial.
        if (dial == null) yield break;
        Warp(p, Ground(at + new Vector3(2.5f, 0f, -3f)) + Vector3.up * 0.2f);
        yield return Wait(3f);

        // The dial's shadow is drawn by the mod; the gnomon itself casts none.
        SundialModel model = (SundialModel)dial.Model;
        Transform plate = model.Plate;
        MeshRenderer gnomon = plate.Find("gnomon").GetComponent<MeshRenderer>();
        MeshRenderer face = plate.Find("face").GetComponent<MeshRenderer>();
        MeshRenderer mist = model.ShadowRenderer;
        Check(gnomon.shadowCastingMode == ShadowCastingMode.Off, "flicker: the gnomon casts no shadow of the game's own");
        Check(mist.enabled && model.ShadowAlpha > 0.1f, $"flicker: the drawn shadow shows (alpha {model.ShadowAlpha:0.00})");

        // Under the hammer highlight the plate is tinted, the drawn shadow is not.
        WearNTear wear = dial.GetComponent<WearNTear>();
        // Highlight is renewed on each of 90 frames and the renderers are read after the frame
        // ends. The face must carry a property block on more than 60 frames and the shadow
        // renderer on none. The counter named tinted counts the shadow renderer.
        int tinted = 0, overMist = 0;
        for (int i = 0; i < 90; i++)
        {
            wear.Highlight();
            yield return new WaitForEndOfFrame();
            if (mist.HasPropertyBlock()) tinted++;
            if (face.HasPropertyBlock()) overMist++;
        }
        Check(overMist > 60 && tinted == 0, $"flicker: under the hammer highlight the plate is tinted ({overMist}/90 frames), the drawn shadow never ({tinted})");

        // Short breaks in the sun must not make the shadow flicker.
        yield return Wait(0.6f);
        GameObject shaker = GameObject.CreatePrimitive(PrimitiveType.Cube);
        // The negated light direction points toward the sun, so the 0.25 m cube sits 1.2 m sunward
        // of the nodus, across the ray.
        Vector3 inSun = -Env.m_dirLight.transform.forward;
        shaker.transform.position = model.NodusWorld + inSun * 1.2f;
        shaker.transform.localScale = Vector3.one * 0.25f;
        List<float> frames = new List<float>();
        float t0 = Time.time;
        int shaded = 0;
        while (Time.time - t0 < 6f)
        {
            // The cube covers the sun for the first 0.2 s of every second. For example, at 2.1 s
            // Repeat gives 0.1 and the cube is on, while at 2.5 s it is off: six short breaks in 6
            // s.
            bool cover = Mathf.Repeat(Time.time - t0, 1f) < 0.2f;
            // SyncTransforms pushes the toggled cube into the physics scene at once, so the next
            // Read sees it without waiting for a physics step.
            if (shaker.activeSelf != cover) { shaker.SetActive(cover); Physics.SyncTransforms(); }
            yield return null;
            // Counting blocked frames proves the cube really cut the ray; otherwise a steady alpha
            // would pass for lack of any shade.
            if (cover && dial.Read().State == ShadowState.Shaded) shaded++;
            frames.Add(model.ShadowAlpha);
        }
        Check(shaded > 0 && Reversals(frames, 0.05f) == 0, $"flicker: short breaks in the sun do not flicker the shadow ({Reversals(frames, 0.05f)} turns of its strength in 6 s, {shaded}/{frames.Count} frames with the ray blocked)");
        shaker.SetActive(false);
        Physics.SyncTransforms();
        yield return Wait(2f);

        // In lasting shade the shadow fades out.
        float lit = model.ShadowAlpha;
        // The cube now stays on for 2 s. The check needs the final alpha under 0.02 and at least
        // two frames below the lit level minus 0.02.
        shaker.SetActive(true);
        Physics.SyncTransforms();
        frames.Clear();
        t0 = Time.time;
        while (Time.time - t0 < 2f) { yield return null; frames.Add(model.ShadowAlpha); }
        int fading = frames.Count(a => a < lit - 0.02f);
        Check(model.ShadowAlpha < 0.02f && fading >= 2, $"flicker: in lasting shade it fades out ({fading} frames between {lit:0.00} and 0, ends {model.ShadowAlpha:0.00})");
        Destroy(shaker);
        yield return Wait(1.5f);

        yield return Run(SetSky(9.5f, "Clear"));
        yield return Wait(1.5f);
        // The mark is made at 9.5 h so the chalk exists before the layer heights are measured.
        bool marked = dial.Interact(p, false, true);
        yield return Wait(1f);
        // Heights are lowest vertices in plate space. scale turns them into the millimetres
        // printed: a lift of 0.002 gives 2.3 mm, which passes the 1.5 bound. Both gaps, shadow
        // over plate and chalk over shadow, must pass.
        float shadowLift = LowestVertex(mist.transform, plate);
        float chalkOnPlate = LowestVertex(plate.Find("chalk"), plate);
        float scale = 1150f;
        Check(marked && shadowLift * scale > 1.5f && (chalkOnPlate - shadowLift) * scale > 1.5f,
            $"flicker: shadow {shadowLift * scale:0.0} mm over the plate, chalk {(chalkOnPlate - shadowLift) * scale:0.0} mm over the shadow (marked {marked})");

        // The standing plate is not rewritten every frame.
        plate.hasChanged = false;
        // hasChanged was cleared just before; any transform write during these 30 frames sets it
        // again and fails the check.
        for (int i = 0; i < 30; i++)
        {
            yield return null;
        }
        Check(!plate.hasChanged, "flicker: the standing plate is not rewritten every frame");
        Pose k = TopView(dial);
        int hot = HotBlocks(k, out float hotFrac);
        // Zero to three widely changing blocks pass.
        Check(hot >= 0 && hot <= 3, $"flicker: dial from above, 1 mm apart: {hot} blocks change widely, {hotFrac * 100f:0.00} % of the pixels");
        yield return Run(MainShot("f1_dial_layers", k));

        // A circle's chalk and guide stand still while the sun moves.
        Remove(dial.gameObject);
        // The circle takes the dial's place at the same spot.
        SundialPiece circle = Spawn("piece_suncircle", at, 0f)?.GetComponent<SundialPiece>();
        if (circle == null) yield break;
        Warp(p, Ground(at + new Vector3(3f, 0f, -8f)) + Vector3.up * 0.2f);
        yield return Wait(6f);
        yield return Run(SetSky(9.75f, "Clear"));
        yield return Wait(1.5f);
        bool clean = circle.Interact(p, false, true);
        yield return Wait(1f);
        SunCircleModel cm = circle.Model as SunCircleModel;
        Transform cModel = cm != null ? cm.transform : circle.transform;
        // Subtracting 0.15 from the heights, measured from the circle origin, gives heights over
        // the paving, the same level the neighbour probe uses. A guide low point at 0.156 is 6 mm
        // up, which passes the 4 mm bound.
        float guideLift = LowestVertex(cModel.Find("guide"), circle.transform) - 0.15f;
        float chalkLift = LowestVertex(cModel.Find("chalk"), circle.transform) - 0.15f;
        Check(clean && guideLift > 0.004f && chalkLift - guideLift > 0.0015f,
            $"flicker: guide {guideLift * 1000f:0.0} mm over the paving, chalk circle {(chalkLift - guideLift) * 1000f:0.0} mm over the guide (marked {clean})");
        Transform layout = ((SunCircleModel)circle.Model).Layout;
        // Iterating a Transform yields only direct children, so this covers the layout and its
        // first level of stones.
        List<Transform> stones = new List<Transform> { layout };
        foreach (Transform t in layout) stones.Add(t);
        foreach (Transform t in stones) t.hasChanged = false;
        for (int i = 0; i < 30; i++)
        {
            yield return null;
        }
        int changed = stones.Count(t => t.hasChanged);
        Check(changed == 0, $"flicker: the circle's stones are not rewritten while still ({changed}/{stones.Count})");
        Pose ck = Overview(circle, 0f, 2.5f, 5f, 0f);
        hot = HotBlocks(ck, out hotFrac);
        Check(hot >= 0 && hot <= 4, $"flicker: circle chalk, 1 mm apart: {hot} blocks change widely, {hotFrac * 100f:0.00} %");
        yield return Run(MainShot("f2_circle_chalk", ck));

        // A second circle nearby must leave the first one's paving clear.
        yield return Run(SetSky(11f, "Clear"));
        (Vector3 at, string way)[] rims = { (new Vector3(0f, 0f, 8f), "8 m"), (new Vector3(10.5f, 0f, 0f), "10.5 m") };
        GameObject neighbour = null;
        foreach ((Vector3 where, string way) in rims)
        {
            // The player waits at twice the offset, 16 m or 21 m out, while the neighbour rises at
            // the offset itself.
            Warp(p, Ground(at + where * 2f) + Vector3.up * 0.3f);
            yield return Wait(1.5f);
            neighbour = Spawn("piece_suncircle", Ground(at + where), 0f);
            yield return Wait(7f);
            float rim = float.NegativeInfinity;
            // 48 steps of 7.5 degrees sweep the full circle at five radii out to 4.35 m. rim keeps
            // the highest ground found relative to the paving level, and it must stay more than 1
            // cm below it.
            for (int a = 0; a < 48; a++)
                foreach (float r in new[] { 1.2f, 2.4f, 3.4f, 4f, 4.35f })
                {
                    Vector3 probe = at + Quaternion.Euler(0f, a * 7.5f, 0f) * Vector3.forward * r;
                    rim = Mathf.Max(rim, ZoneSystem.instance.GetGroundHeight(probe) - (circle.transform.position.y + 0.15f));
                }
            Check(rim < -0.01f, $"flicker: a second circle {way} away leaves the first paving clear (ground at most {rim * 100f:0.0} cm above it): {Pieces.LastGroundPlan}");
            // If Spawn returned null, only the ground check runs for this offset.
            if (neighbour != null)
            {
                int near = HotBlocks(Overview(circle, 20f, 6f, 5f, 0f), out float nearFrac);
                Note($"flicker (info): first paving after the neighbour at {way}: {near} wide blocks, {nearFrac * 100f:0.00} %");
                yield return Run(MainShot("f3_neighbour_" + way.Replace(" ", "").Replace(".", "_"), Overview(circle, 160f, 16f, 8f, 0f)));
                Remove(neighbour);
            }
            yield return Wait(1f);
            neighbour = null;
        }
        Remove(circle.gameObject);

        // The rising stones must not push away the player standing where they rise.
        Vector3 ground = Ground(at + new Vector3(-24f, 0f, 0f));
        Warp(p, Ground(ground + new Vector3(0f, 0f, -8f)) + Vector3.up * 0.3f);
        yield return Wait(2f);
        // The area is cleared first so the second circle stands on open ground.
        ClearAround(ground, 8f);
        SundialPiece circle2 = Spawn("piece_suncircle", ground, 0f)?.GetComponent<SundialPiece>();
        if (circle2 == null) yield break;
        yield return Wait(6f);
        SunCircleModel ring2 = (SunCircleModel)circle2.Model;
        // The player is placed 4 m along +z from the centre, 0.2 m up, where a stone rises.
        Vector3 stand = circle2.transform.position + new Vector3(0f, 0.2f, 4f);
        Warp(p, stand);
        yield return Wait(1f);
        Vector3 anchor = p.transform.position;
        circle2.TurnBy(p, 0f);
        float moved = 0f;
        // Real time is used for the 40 s limit, so a changed time scale cannot stretch or shorten
        // it. Horizontal drift from the anchor is tracked every frame until ScaleReady.
        float until = Time.realtimeSinceStartup + 40f;
        while (Time.realtimeSinceStartup < until && !circle2.ScaleReady)
        {
            moved = Mathf.Max(moved, Utils.DistanceXZ(p.transform.position, anchor));
            yield return null;
        }
        yield return Wait(1f);
        moved = Mathf.Max(moved, Utils.DistanceXZ(p.transform.position, anchor));
        // Stone 6 must not be solid while the player stands on it and must be solid once he has
        // been moved away; both states are read below.
        bool founded = ring2.StoneSolid(6);
        Warp(p, Ground(ground + new Vector3(0f, 0f, -8f)) + Vector3.up * 0.3f);
        yield return Wait(1.5f);
        Check(circle2.ScaleReady && moved < 0.3f && !founded && ring2.StoneSolid(6),
            $"flicker: XII rising where the player stands: pushed {moved:0.00} m, solid under him {founded}, solid after he left {ring2.StoneSolid(6)}");

        // A broken circle throws no big debris.
        WearNTear circleWear = circle2.GetComponent<WearNTear>();
        Vector3 wearAt = circle2.transform.position;
        circleWear.Remove(true);
        // Two frames pass after Remove so that any fragments have spawned before debris is
        // counted.
        yield return null;
        yield return null;
        Check(BigDebris(wearAt) == 0, $"flicker: a broken circle throws no big debris ({BigDebris(wearAt)})");
    }
}
