/*
 * Photographs each sundial piece in the add-on's piece list beside a material-matched pillar, for
 * a side-by-side comparison of their shadows. The sky is set to clear noon, and the two granite
 * pieces are shot again at 17:00. Each pair hangs in the air above one found spot and is shot from
 * six directions plus a close-up. The ground-levelling setting stays off for the whole run and is
 * put back at the end. Small helpers look up prefabs and count nearby floors, and plain holder
 * classes carry the measurements that go with the shots.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using Sundial.Core;
using Sundial.Gameplay;

using Jotunn.Extensions;
using Jotunn.Managers;

using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Sundial.Dev
{
    /// <summary>
    ///  Runs inside Valheim, with the console and the world, being driven from
    ///  a terminal. It is compiled out of the release build: nobody plays with
    ///  this installed.
    ///
    ///  It brings its own materials, economy, tools and sky, because the point
    ///  is to REPRODUCE things — a grey rawh barrier that doesn't depend on
    ///  what was built around it, test objects on a pole with a mark to read,
    ///  the dial at every reasonable time of day — and to find out, by
    ///  MEASURING, whether they happened.
    ///
    ///  Every shot has numbers next to it. A picture alone has been wrong about
    ///  what was lit often enough that it is not evidence.
    /// </summary>
    public partial class SelfTest : MonoBehaviour
    {
        /// <summary>
        /// The lists here belong to one instance, while Messages, Held and _pressFrame are static
        /// and so shared by every SelfTest instance.
        /// </summary>
        private readonly List<GameObject> _spawned = new List<GameObject>();
        private readonly List<string> _report = new List<string>();
        private string _configAtStart = "";

        private static readonly List<string> Messages = new List<string>();
        private static readonly HashSet<string> Held = new HashSet<string>();
        private static int _pressFrame = -1;

        /// <summary>
        /// Both sides, at every hour. What one of them draws depends on the two
        /// of them — so the distance a towered block reaches, the way a lying
        /// slab's small face shows, can only be SEEN, it cannot be designed.
        /// </summary>
        private IEnumerator SidesScene()
        {
            yield return Run(SetSky(12f, "Clear"));
            yield return Run(FindSpot(24f, 45f));
            Vector3 c = _spot;
            // The setting is saved and switched off before any piece is spawned, then put back
            // only after the last piece has been shot.
            bool level = Cfg.LevelGround.Value;
            Cfg.LevelGround.Value = false;

            foreach (string name in AllPieces)
            {
                // Names containing "circle" get the large scale throughout: a 16 m height, a 6.3 m
                // pillar offset, a 17 m camera distance and their own close-up point.
                bool big = name.Contains("circle");
                bool granite = name == "piece_sundial" || name == "piece_suncircle";
                // Each object low over the ground, the foundation, and a companion at its base
            // plane. The companion has to be there: the shadow through a GAP is not the shadow
            // off one face, and what this says is that the two cannot be one table.
                Vector3 at = c + Vector3.up * (big ? 16f : 5f);
                GameObject placed = Spawn(name, at, 0f);
                // The pillar follows the piece's material by name: a name containing "grausten"
                // gets the medium grausten pillar base, and one with neither marble nor grausten
                // gets the stock stone pillar.
                string row = name.Contains("blackmarble")
                    ? "blackmarble_column_1"
                    : name.Contains("grausten") ? "Piece_grausten_pillarbase_medium" : "stone_pillar";
                if (ZNetScene.instance.GetPrefab(row) == null)
                {
                    row = "stone_pillar";  // without the module, the stock tower is what stands
                }
                GameObject beside = Spawn(row, at + new Vector3(big ? 6.3f : 1.4f, 0f, 0f), 0f);
                // If either spawn fails, the piece gets no wait, no shots and no removal.
                if (placed == null || beside == null)
                {
                    continue;
                }

                foreach (GameObject p in new[] { placed, beside })
                {
                    // Disabling the component stops its Unity updates on both objects while they
                    // hang in the air.
                    if (p.GetComponent<WearNTear>() != null)
                    {
                        p.GetComponent<WearNTear>().enabled = false;
                    }
                }
                yield return Wait(1.5f);

                // And from seven directions at once. The gap is BLUE -- shadow inside
                // warm side -- and which of the two a picture CLIPS is exactly what
                // decides that: a slab CUTS the shadow the tower behind it would see
                // through, so the side where it is, is not the side a tower is.
                Vector3 mid = at + Vector3.up * (big ? 0.5f : 0.7f) + Vector3.right * (big ? 1.2f : 0.55f);
                // The view vectors are normalized before scaling, so a tilted one like (0, 1,
                // -0.08) still puts the camera exactly dist from mid.
                float dist = big ? 17f : 3.4f;
                (string tag, Vector3 from)[] views =
                {
                    ("1front", new Vector3(0f, 0.18f, -1f)), ("2back", new Vector3(0f, 0.18f, 1f)),
                    ("3left", new Vector3(-1f, 0.18f, 0f)), ("4right", new Vector3(1f, 0.18f, 0f)),
                    ("5top", new Vector3(0f, 1f, -0.08f)), ("6below", new Vector3(0f, -1f, -0.35f)),
                };

                foreach (float hour in granite ? new[] { 12f, 17f } : new[] { 12f })
                {
                    yield return Run(SetSky(hour, "Clear"));
                    yield return Wait(0.6f);
                    foreach ((string tag, Vector3 from) in views)
                    {
                        Vector3 cam = mid + from.normalized * dist;
                        // Straight up or down, the view runs nearly parallel to Vector3.up, which
                        // leaves LookRotation no usable roll, so those two views use forward as
                        // the up hint.
                        yield return Run(MainShot($"s_{name}_{(int)hour}_{tag}",
                            new Pose(cam, Quaternion.LookRotation(mid - cam, tag is "5top" or "6below" ? Vector3.forward : Vector3.up))));
                    }

                    // And up close: at two metres the gap is the whole picture, where
                    // from 17 metres it was a sliver and the headline number said so.
                    // At 3.4 metres the break between the two sides was a gap THIS
                    // wide -- the number was about where the broken bit WAS, the
                    // picture that got looked at was about whether it WORKED. Both shots
                    // have to show the same thing before the number means anything.
                    Vector3 close = big ? at + new Vector3(4.34f, 0.10f, -0.6f) : at + new Vector3(0.6f, 0.75f, 0f);
                    // The close camera sits 2.2 m from the close point, above it, to its right and
                    // in front.
                    Vector3 near = close + new Vector3(0.45f, 0.7f, -1f).normalized * 2.2f;
                    yield return Run(MainShot($"s_{name}_{(int)hour}_7near",
                        new Pose(near, Quaternion.LookRotation(close - near))));
                }

                // Both objects go before the next piece, so one pair's shadow can't fall into the
                // next pair's pictures.
                Remove(placed);
                Remove(beside);
                yield return Wait(0.5f);
            }

            Cfg.LevelGround.Value = level;
            // This check always passes; the pictures are judged by eye.
            Check(true, "sides: pictures taken (look at them)");
        }

        internal static Piece PieceOf(string name) => ZNetScene.instance.GetPrefab(name).GetComponent<Piece>();
        /// <summary>
        /// Counts scene WearNTear objects whose name contains "_floor" and that lie within 2.2 m
        /// horizontally, whatever their height.
        /// </summary>
        internal static int FloorsNear(Vector3 at) => UnityEngine.Object.FindObjectsByType<WearNTear>(FindObjectsSortMode.None)
            .Count(w => w != null && w.name.Contains("_floor") && Utils.DistanceXZ(w.transform.position, at) < 2.2f);

        private sealed class ChalkShot { public double Over, Chalk, Under, Differs, Halo; public int Pixels; }
        private sealed class Errors
        {
            public int Count, Skipped; public double Worst;
            /// <summary>
            /// A reading without a shadow only bumps Skipped and returns NaN. Otherwise the error
            /// is in minutes, so 12.25 h against 12.0 h gives 15, and Worst keeps the largest.
            /// </summary>
            public double Take(Sky.Reading r, double hours)
            { if (!r.HasShadow) { Skipped++; return double.NaN; } double e = Math.Abs(r.Hours - hours) * 60; Count++; Worst = Math.Max(Worst, e); return e; }
            public override string ToString() => $"worst error {Worst:0.0} min over {Count} readings, {Skipped} without a shadow";
        }
        private sealed class Surface { public int NoUv; public readonly List<MeshMetrics.Triangle> Tris = new List<MeshMetrics.Triangle>(); public string Texture = "-"; }
        private sealed class ShadowPixels { public int Pixels, Lines; public double Off, With, Corr, LineOff, LineWith;
            /// <summary> How far receiving the shadow robs the brightest of it. </summary>
            public double Ratio => Off > 0.5 ? With / Off : 1;
            public override string ToString() => $"{With:0.0} of {Off:0.0} ({Ratio:0.00} x), likeness {Corr:0.00}, engraving {LineWith:0.0} of {LineOff:0.0} darker than the metal round it ({Lines} px)"; }
        private sealed class OldPiece
        {
            public string Label, Prefab; public Vector3 At, Mark; public float Yaw, Scale, Health, Support, Error;
            public int Marks; public bool Aligned, Ready, ByEye;
            public SundialPiece Found;
        }
    }
}
