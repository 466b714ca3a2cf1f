/*
 * Runs in-game checks as coroutines, one scene each for snapping, hammer turning with a save for a
 * later reload run, and ownership with ward refusals. Every check goes through Check, and notes go
 * through Note. The fields _spot, _selected, _placed and _status are read right after the yields
 * to FindSpot, Select and PlaceByHammer. Pieces that must outlive a scene are taken out of
 * _spawned. RotateScene writes one line per built piece to ReloadFile and then saves the player
 * profile and the world through the game.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Sundial.Gameplay;
using Sundial.Visual;
using static Player;

namespace Sundial.Dev
{
    /// <summary>
    /// Walks through the functions the mod offers so that they can be run and verified in the real game.
    /// </summary>
    public partial class SelfTest : MonoBehaviour
    {
        private int _pass;
        private int _fail;
        private int _ownErrors;
        private static string _saveDir;
        private static string _pressed;
        private static float _fakeWheel;
        private Vector3 _spot;
        private Vector3 _home;
        private bool _selected;
        private SundialPiece _placed;
        private bool _clicked;
        private PlacementStatus _status;
        private string _out;

        private const double ChalkMaxOver = 0.5;
        private const double ChalkMaxHalo = 10;
        private const double ChalkNoonDiffers = 15;
        private const double ChalkDuskDiffers = 6;

        /// <summary>
        /// Uses _saveDir when it is set, and otherwise falls back to _out.
        /// </summary>
        private string ReloadFile => Path.Combine(_saveDir ?? _out, "sundial_reload.txt");

        private const string MpRecipe = "Wood:3";
        private const string MpStation = "piece_workbench";
        private const string MpRingRecipe = "Bronze:2";
        private const float MpTolerance = 0.11f;
        private float _heldFov;
        private const double BronzeMaxOver = 5;
        private const double BronzeMaxWhite = 1;
        private const double BronzeMaxHalo = 10;

        /// <summary>
        /// A free place for a big circle: flat enough for the outer ring and far from whatever has
        /// been built.
        /// </summary>
        private Vector3 BuildSpot(Vector3 from, float half, List<Vector3> used)
        {
            // This is the fallback if no candidate passes: 30 m along +x from the start.
            var best = from + new Vector3(30f, 0, 0);
            var least = float.PositiveInfinity;
            // Searches rings from 28 m out to 312 m in 8 m steps. The test on least runs only
            // between rings, so the ring that first yields ground varying by 1.2 m or less is
            // still scanned in full, and the flattest spot on it wins.
            for (var distance = 28f; distance < 320f && least > 1.2f; distance += 8f)
            {
                for (var step = 0; step < 32; step++)
                {
                    // Thirty-two bearings 11.25° apart cover the full circle on each ring.
                    var at = from + Quaternion.Euler(0, step * 11.25f, 0f) * Vector3.forward * distance;
                    // Keeps 26 m from every earlier site and 45 m from _home.
                    if (used.Any(u => Utils.DistanceXZ(u, at) < 26f) || Utils.DistanceXZ(_home, at) < 45f) continue;
                    var low = float.PositiveInfinity;
                    var high = float.NegativeInfinity;
                    var ok = true;
                    // Samples a square reaching 2 m past half on each side, in 1.5 m steps. For
                    // half = 10 that runs from -12 to 12, which is 17 × 17 samples.
                    for (var x = -half - 2f; x <= half + 2f && ok; x += 1.5f)
                    for (var z = -half - 2f; z <= half + 2f && ok; z += 1.5f)
                    {
                        var p = at + new Vector3(x, 0, z);
                        // Reads the world generator's terrain height, so pieces or terrain edits
                        // already standing there do not count.
                        var h = WorldGenerator.instance.GetHeight(p.x, p.z);
                        low = Mathf.Min(low, h);
                        high = Mathf.Max(high, h);
                        // A sample within 0.6 m of water level, or inside a no-build location,
                        // clears ok and stops both inner loops for this candidate.
                        ok = h > ZoneSystem.instance.m_waterLevel + 0.6f && !Location.IsInsideNoBuildLocation(p);
                    }
                    if (ok && high - low < least) { best = at; least = high - low; }
                }
            }
            Note($"floor: ground there differs {least:0.0} m");
            // The returned spot sits on the generated height at its own centre.
            best.y = WorldGenerator.instance.GetHeight(best.x, best.z);
            return best;
        }

        /// <summary>
        /// Returns the points in the order Piece.GetSnapPoints fills them. SnapScene compares that
        /// order and indexes into it by number.
        /// </summary>
        private static List<Transform> SnapPointsOf(GameObject go)
        {
            var list = new List<Transform>();
            go.GetComponent<Piece>().GetSnapPoints(list);
            return list;
        }

        private IEnumerator SnapScene()
        {
            var p = Player.m_localPlayer;

            string names = null;
            foreach (var name in AllPieces)
            {
                var points = SnapPointsOf(ZNetScene.instance.GetPrefab(name));
                var order = string.Join(", ", points.Select(s => s.name));
                // The first piece's order becomes the reference that every other piece must match.
                if (names == null) names = order;
                Check(points.Count == 10 && order == names,
                    $"snap: {name} has {points.Count} points in the common order: {string.Join(" ", points.Select(s => s.localPosition.ToString("F2")))}");
                // A point name that still shows '$' or '[' after localizing has not been turned
                // into readable text.
                Check(points.All(s => !Localization.instance.Localize(s.name).Contains("$")
                                   && !Localization.instance.Localize(s.name).Contains("[")),
                    $"snap: names are texts ({Localization.instance.Localize(points[0].name)}, {Localization.instance.Localize(points[2].name)})");
            }

            yield return Run(SetSky(11f, "Clear"));
            yield return Run(FindSpot(24f, 45f));
            var home = _spot;

            var combos = new[]
            {
                new[] { "piece_sundial", "piece_sundial" },
                new[] { "piece_sundial", StoneStyle.BlackMarble.Suffixed("piece_sundial") },
                new[] { "piece_suncircle", "piece_suncircle" },
                new[] { StoneStyle.Grausten.Suffixed("piece_suncircle"), "piece_sundial" }
            };
            // Pairs each source point with the target point it should meet: 0↔1, 2↔4, 3↔5, 6↔8 and
            // 7↔9.
            var opposite = new[] { 1, 0, 4, 5, 2, 3, 8, 9, 6, 7 };
            foreach (var combo in combos)
            {
                var bigA = combo[0].Contains("circle");
                var bigB = combo[1].Contains("circle");
                var on = Spawn(combo[0], home, 0);
                yield return Wait(bigA ? 6f : 1.5f);
                yield return Run(Select(p, combo[1]));
                if (!_selected || on == null) { Remove(on); continue; }
                var targets = SnapPointsOf(on);
                var good = 0;
                var valid = 0;
                var bad = new List<string>();
                for (var source = 0; source < targets.Count; source++)
                {
                    // Any index past the table aims at itself.
                    var target = source < opposite.Length ? opposite[source] : source;
                    var aim = targets[target].position;
                    // On a circle, targets 0 and 1 are aimed at a fixed spot 0.27 m up and 0.45 m
                    // along +z from its middle instead of at the points themselves. On other
                    // pieces, target 1 is nudged by 0.12 m in x and -0.12 m in z.
                    if (bigA && target < 2) aim = on.transform.position + new Vector3(0, 0.27f, 0.45f);
                    else if (target == 1) aim += new Vector3(0.12f, 0, -0.12f);
                    // From as far out as the two can sit and still meet, so the lean is exercised.
                    var away = aim - home; away.y = 0;
                    // A target about 0.45 m or less from home horizontally has no usable outward
                    // direction, so straight back is used.
                    if (away.sqrMagnitude < 0.2f) away = Vector3.back;
                    var reach = bigB ? 6.5f : 2.6f;
                    var stand = aim + away.normalized * reach;
                    // Around a circle the stand is pushed to at least 5.6 m from its middle.
                    if (bigA && Utils.DistanceXZ(stand, home) < 5.6f) stand = home + (stand - home).normalized * 5.6f;
                    var places = new List<(Vector3 stand, Vector3 aim)>
                        { (stand, aim) };
                    // For a circle onto a circle's outer points (2 and up), twelve tries replace
                    // the single stand. Each of six offsets beside and along the outward line is
                    // tried with the aim shifted outward by 0.2 m, then by 0.
                    if (bigA && bigB && target >= 2)
                    {
                        places.Clear();
                        var along = away.normalized;
                        var side = Quaternion.Euler(0, 90, 0) * along;
                        foreach (var rise in new[] { 0.2f, 0f })
                        foreach (var outward in new[] { side * 4.5f + along, side * -4.5f + along,
                                                        side * 2.4f + along * 1.2f, side * -2.4f + along * 1.2f,
                                                        along * 2.6f, along * 4.2f })
                            places.Add((aim + outward, aim + along * rise));
                    }
                    var nearest = float.PositiveInfinity;
                    var landed = false;
                    var landedValid = false;
                    var anyGhost = false;
                    var status = PlacementStatus.NoRayHits;
                    foreach (var (at, direction) in places)
                    {
                        // Lifted 0.15 m so the warp does not sink the player into the ground.
                        Warp(p, Ground(at) + Vector3.up * 0.15f);
                        yield return Wait(0.4f);
                        p.m_placeRotation = 0;
                        p.m_manualSnapPoint = source;
                        Look(p, direction);
                        yield return null;
                        // Snap point and aim are set again after the frame so the explicit
                        // UpdatePlacementGhost call below works with them.
                        p.m_manualSnapPoint = source;
                        Look(p, direction);
                        p.UpdatePlacementGhost(false);
                        var ghost = p.m_placementGhost;
                        if (ghost == null || !ghost.activeSelf) continue;
                        var brought = SnapPointsOf(ghost)[source];
                        // The ghost's chosen point is measured against every target point, so
                        // meeting a neighbouring point also counts.
                        var gap = targets.Min(t => Vector3.Distance(t.position, brought.position));
                        // The status reported for a miss comes from the attempt that came closest.
                        if (!anyGhost || gap < nearest) { nearest = gap; status = p.m_placementStatus; }
                        anyGhost = true;
                        // A gap of 2 mm or more counts as not met.
                        if (gap >= 0.002f) continue;
                        landed = true;
                        // A meeting that is not buildable from here keeps trying other stands for
                        // a valid one.
                        if (p.m_placementStatus != PlacementStatus.Valid) continue;
                        landedValid = true;
                        break;
                    }
                    if (landed) good++;
                    if (landedValid) valid++;
                    else if (landed) Note($"snap (info): {combo[1]} onto {combo[0]}, point {source} meets, but from the tried places the ghost is {status}");
                    if (!landed) bad.Add(anyGhost
                        ? $"{source}: {nearest * 1000:0} mm ({status}, the ground lies {ZoneSystem.instance.GetGroundHeight(targets[target].position) - targets[target].position.y:0.00} m from the point)"
                        : $"{source}: no ghost ({p.m_placementStatus})");
                }
                // Passes with 8 or more of the 10 points met, whether or not they were buildable.
                Check(good >= 8, $"snap: Q/E brings {combo[1]} onto {combo[0]} at {good}/{targets.Count} points ({valid} of them buildable from there){(bad.Count > 0 ? "; not " + string.Join(", ", bad) : "")}");

                Remove(on);
                yield return Wait(0.5f);
            }
        }

        /// <summary>
        /// Counts timed debris within 12 m that has a rigidbody and a box collider whose scaled
        /// size diagonal exceeds 2 m. A unit box at scale 2 has a diagonal of about 3.46, so it
        /// counts.
        /// </summary>
        private static int BigDebris(Vector3 at)
        {
            var count = 0;
            foreach (var d in UnityEngine.Object.FindObjectsByType<TimedDestruction>(FindObjectsSortMode.None))
            {
                if (d == null || Vector3.Distance(d.transform.position, at) > 12f) continue;
                if (d.GetComponent<Rigidbody>() == null) continue;
                var collider = d.GetComponent<BoxCollider>();
                if (collider != null &&
                    Vector3.Scale(collider.size, d.transform.lossyScale).magnitude > 2f) count++;
            }
            return count;
        }

        /// <summary>
        /// Reads "name count" pairs from a comma list. For example, Count("Wood 3, Stone 2",
        /// "Stone") returns 2. The first matching entry wins, and a missing or malformed entry
        /// gives 0.
        /// </summary>
        private static int Count(string list, string item)
        {
            foreach (var part in list.Split(','))
            {
                var word = part.Trim().Split(' ');
                if (word.Length == 2 && word[0] == item && int.TryParse(word[1], out var count)) return count;
            }
            return 0;
        }

        private IEnumerator RotateScene()
        {
            var p = Player.m_localPlayer;
            yield return Run(SetSky(10.5f, "Clear"));
            yield return Run(FindSpot(24f, 45f));
            var home = _spot;
            var built = new List<SundialPiece>();
            for (var i = 0; i < AllPieces.Length; i++)
            {
                var name = AllPieces[i];
                var big = name.Contains("circle");
                var prefab = ZNetScene.instance.GetPrefab(name).GetComponent<Piece>();
                // Circles are laid out 18 m apart on a row 22 m north of home, and dials 6 m apart
                // on the home row, both spaced by their index in AllPieces.
                var at = home + (big ? new Vector3((i - 4) * 18f, 0, 22f) : new Vector3((i - 1) * 6f, 0, 0));
                // The player stands 7 m south so the site is loaded before it is cleared.
                Warp(p, Ground(at + Vector3.back * 7f) + Vector3.up * 0.3f);
                yield return Wait(2.5f);
                at = Ground(at);
                // Clears 12 m around a circle and 4 m around a dial.
                ClearAround(at, big ? 12f : 4f);
                yield return Wait(0.5f);
                yield return Run(Select(p, name));
                if (!_selected) continue;
                GiveCost(p, prefab);
                // One tick farther for every piece, so that different degrees of turn are built.
                var steps = i * 2 + 1;
                // Builds with the hammer from 6.5 m (circle) or 3 m (dial) south of the spot.
                yield return Run(PlaceByHammer(p, name, Ground(at + Vector3.back * (big ? 6.5f : 3f)) + Vector3.up * 0.15f, at, steps));
                if (_placed == null) { Check(false, $"rotate: {name} could not be built ({_status})"); continue; }
                // Taken out of _spawned so the piece stays in the world for the save.
                _spawned.Remove(_placed.gameObject);
                var turned = _placed.transform.eulerAngles.y;
                // Each wheel step is 22.5°. For example, i = 2 gives 5 steps, or 112.5°.
                // DeltaAngle handles the wrap: 17 steps give 382.5°, which compares equal to a
                // reading of 22.5°.
                Check(Mathf.Abs(Mathf.DeltaAngle(turned, steps * 22.5f)) < 0.1f,
                    $"rotate: {name} stands turned {turned:0.0}° (wheel {steps} steps)");
                built.Add(_placed);
            }
            yield return Wait(3f);

            // Turning the first piece and damaging the second to 60% health leaves saved states
            // that differ from a fresh build.
            if (built.Count > 0) built[0].TurnBy(p, 12f);
            if (built.Count > 1)
            {
                var blocked = built[1].GetComponent<WearNTear>();
                blocked.ApplyDamage(blocked.m_health * 0.4f, null);
            }
            yield return Wait(4f);

            var lines = new List<string>();
            foreach (var piece in built)
            {
                if (piece == null) continue;
                var at = piece.transform.position;
                // Each line holds prefab;x;y;z;yaw;target yaw;aligned flag;health fraction. F
                // keeps dots as the decimal mark whatever the locale.
                lines.Add(string.Join(";", Utils.GetPrefabName(piece.gameObject), F(at.x), F(at.y), F(at.z),
                    F(piece.transform.eulerAngles.y), F(piece.TargetYaw), piece.Aligned ? "1" : "0",
                    F(piece.GetComponent<WearNTear>().GetHealthPercentage())));
            }

            File.WriteAllLines(ReloadFile, lines);
            Warp(p, Ground(home + new Vector3(0, 0, -6f)) + Vector3.up * 0.3f);
            yield return Wait(2f);

            // Player and world are saved through the game's own routine.
            Game.instance.SavePlayerProfile(false, false);
            ZNet.instance.Save(true, true, false);
            yield return Wait(5f);
            // Fails if any piece could not be built or was destroyed before saving.
            Check(lines.Count == AllPieces.Length, $"rotate: {lines.Count} pieces saved for the RELOAD run (start it with -KeepSaves)");
        }

        /// <summary>
        /// Writes at most three decimals with invariant culture. P reads these values back.
        /// </summary>
        private static string F(float v) => v.ToString("0.###", CultureInfo.InvariantCulture);
        private static float P(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        private static string StoneMats(SundialPiece d)
        {
            // Includes inactive renderers and lists each Sundial_Stone material name once.
            return string.Join(",", d.GetComponentsInChildren<MeshRenderer>(true)
                .Where(r => r.sharedMaterial != null && r.sharedMaterial.name.StartsWith("Sundial_Stone"))
                .Select(r => r.sharedMaterial.name).Distinct());
        }
        private Vector3 FlatPatch(Vector3 near, float half, Vector3[] taken)
        {
            // This is the fallback if every candidate is rejected.
            var at = near + new Vector3(-12, 0, -12);
            var least = float.PositiveInfinity;
            // Tries centres on a 1.5 m grid within ±30 m of near, which gives 41 × 41 candidates.
            for (var dx = -30f; dx <= 30f; dx += 1.5f)
            for (var dz = -30f; dz <= 30f; dz += 1.5f)
            {
                var c = near + new Vector3(dx, 0, dz);
                // Skips centres closer than half plus 6 m to any taken point.
                if (taken.Any(t => Utils.DistanceXZ(t, c) < half + 6f)) continue;
                var low = float.PositiveInfinity;
                var high = float.NegativeInfinity;
                for (var x = -half; x <= half; x += 0.7f)
                for (var z = -half; z <= half; z += 0.7f)
                {
                    // Samples the ground as it now stands on a 0.7 m grid across the square.
                    var h = ZoneSystem.instance.GetGroundHeight(c + new Vector3(x, 0, z));
                    low = Mathf.Min(low, h);
                    high = Mathf.Max(high, h);
                }
                // Rejects a patch whose lowest sample is within 0.5 m of water level.
                if (low < ZoneSystem.instance.m_waterLevel + 0.5f) continue;
                if (high - low >= least) continue;
                least = high - low;
                at = c;
            }
            at = Ground(at);
            Note($"flat patch for a floor at {at}: ground there differs {least:0.00} m");
            return at;
        }

        /// <summary>A stranger's ward, planted there and enabled.</summary>
        private GameObject ForeignWard(Vector3 at)
        {
            var go = Spawn("guard_stone", at, 0);
            if (go == null) return null;
            // The creator id is set both on the Piece and in the networked ZDO, so the ward
            // belongs to someone other than the local player.
            go.GetComponent<Piece>().m_creator = 987654321L;
            go.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_creator, 987654321L);
            go.GetComponent<PrivateArea>().SetEnabled(true);
            return go;
        }

        private IEnumerator WardScene()
        {
            var p = Player.m_localPlayer;
            yield return Run(SetSky(9.5f, "Clear"));
            yield return Run(FindSpot(24f, 45f));
            var home = _spot;

            // A stonecutter is placed 15 m south of the dial.
            Spawn("piece_stonecutter", Ground(home + new Vector3(0, 0, -15f)), 0);
            var dial = Spawn("piece_sundial", home, 0)?.GetComponent<SundialPiece>();
            if (dial == null) yield break;
            yield return Wait(1.5f);

            var work = new[] { nameof(PrivateArea.CheckAccess), nameof(PrivateArea.HaveLocalAccess), nameof(PrivateArea.IsEnabled) };
            // Collects the Harmony owners of any patches on these three ward methods. Methods that
            // are not found are skipped, and each owner is listed once.
            var checks = work.Select(m => AccessTools.Method(typeof(PrivateArea), m)).Where(m => m != null)
                .SelectMany(m => Harmony.GetPatchInfo(m)?.Owners ?? Enumerable.Empty<string>()).Distinct().ToList();
            Note("ward: mods patching the game's ward checks: " + (checks.Count > 0 ? string.Join(", ", checks) : "none"));

            // A dial owned by another peer is claimed when turned and when marked.
            dial.View.GetZDO().SetOwner(123456789L);
            var yaw = dial.TargetYaw;
            var turned = dial.TurnBy(p, 6f);
            // Passes only if the turn succeeds, the local peer now owns the dial, and the target
            // yaw moved by 6° to within 0.01°.
            Check(turned && dial.View.IsOwner() && Mathf.Abs(Mathf.DeltaAngle(dial.TargetYaw, yaw + 6f)) < 0.01f,
                  $"owner: a dial owned by another peer is claimed and turned ({turned}, owner mine {dial.View.IsOwner()})");
            yield return Wait(4f);
            // Ownership is handed away again so marking is tested from the same start.
            dial.View.GetZDO().SetOwner(123456789L);
            var drew = dial.Interact(p, false, true);
            Check(drew && dial.View.IsOwner() && dial.MarkCount == 1, $"owner: and marked ({drew}, marks {dial.MarkCount})");

            // Under a stranger's ward: turning, marking, wiping and taking are all refused.
            var ward = ForeignWard(Ground(home + new Vector3(6, 0, 0)));
            yield return Wait(1f);
            // A zero radius tests the dial's middle point alone against ward coverage.
            Check(ward != null && !PrivateArea.CheckAccess(home, 0f, false, false), "ward: someone else's ward covers the dial");
            yaw = dial.TargetYaw;
            Check(!dial.TurnBy(p, 6f) && dial.TargetYaw == yaw, "ward: no turning");
            dial.Interact(p, false, false);
            var until = Time.realtimeSinceStartup + 3f;
            // Calls Interact with hold set every 0.2 s for 3 s, about 15 calls, as if the key were
            // held down.
            while (Time.realtimeSinceStartup < until) { dial.Interact(p, true, false); yield return Wait(0.2f); }
            Check(dial.MarkCount == 1, "ward: no wiping the chalk");
            Check(!dial.Interact(p, false, true) && dial.MarkCount == 1, "ward: no marking");
            var hammer = Hammer(p);
            p.EquipItem(hammer);
            Warp(p, Ground(home + Vector3.back * 2.4f) + Vector3.up * 0.15f);
            yield return Wait(1f);
            // A point on the dial's body about 1.07 m up and 0.2 m south of its middle, for the
            // look to hit.
            var target = home + new Vector3(0, 1.0727501f, -0.2f);
            // Cleared so Said only sees messages from this removal attempt.
            Messages.Clear();
            Look(p, target);
            yield return null;
            Look(p, target);
            // The dial must still exist and the private-zone message must have been shown.
            Check(!p.RemovePiece() && dial != null && Said("$msg_privatezone"),
                $"ward: no taking down ('{string.Join("|", Messages)}')");
            // The radius is read before the ward is removed, to place the next wards.
            var radius = ward.GetComponent<PrivateArea>().m_radius;
            Remove(ward);
            yield return Wait(0.5f);

            // Each far ward's centre is set radius plus extra from the circle's middle, so its
            // edge is 5 m away in the first case and 6.5 m in the second. Each case has the plan
            // text it expects.
            foreach (var (extra, want) in new[] { (5f, "level -1"), (6.5f, "level 0, smooth False") })
            {
                var at = Ground(home + new Vector3(18, 0, 6));
                Warp(p, Ground(at + Vector3.back * 8f) + Vector3.up * 0.3f);
                var far = ForeignWard(Ground(at + new Vector3(radius + extra, 0, 0)));
                yield return Wait(1.5f);
                var circle = Spawn("piece_suncircle", at, 0);
                yield return Wait(6f);
                // Pieces.LastGroundPlan must start with the expected level and mention the ward.
                Check(Pieces.LastGroundPlan.StartsWith(want) && Pieces.LastGroundPlan.Contains("Ward"),
                    $"ward: a ward whose edge is {extra:0.0} m from the circle's middle: {Pieces.LastGroundPlan} (expected {want})");
                Remove(circle);
                Remove(far);
                yield return Wait(1f);
            }
        }
    }
}
