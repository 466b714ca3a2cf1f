/*
 * Runs three coroutine scenes of an in-game self-test: hammer placement of sun circles and a
 * sundial on open ground and on floors, text checks in two languages, and a comparison of saved
 * pieces after a reload. Each scene yields to helper coroutines through Run and Wait and records
 * every outcome with Check, passing a condition and a message. Helpers hand results back through
 * shared fields: _spot after FindSpot, _selected after Select, and _clicked, _placed and _status
 * after PlaceByHammer, so each field is read right after the Run that fills it. ReloadScene reads
 * a list left in ReloadFile by an earlier run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Jotunn.Managers;
using Sundial.Core;
using Sundial.Gameplay;

namespace Sundial.Dev
{
    public partial class SelfTest : MonoBehaviour
    {
        /// <summary>
        /// Places pieces as a player would, through the hammer's placement ghost, and checks the
        /// ghost, the built piece's height and the ground under it, first on open ground and then
        /// on two floor types.
        /// </summary>
        private IEnumerator HammerScene()
        {
            var player = Player.m_localPlayer;
            yield return Run(SetSky(10f, "Clear"));
            yield return Run(FindSpot(24f, 45f));
            // The stand is copied out of _spot because later helper runs may overwrite that field.
            var stand = _spot;
            Spawn("piece_stonecutter", Ground(stand + new Vector3(0f, 0f, -15f)));
            var circlePrefab = "piece_suncircle";
            var circlePiece = ZNetScene.instance.GetPrefab(circlePrefab).GetComponent<Piece>();
            yield return Run(Select(player, circlePrefab));
            // Without a selected hammer piece nothing below can be placed, so the scene ends here.
            if (!_selected) yield break;
            // The builder stands 6.5 m south of the stand, 0.1 m above ground; the validity check
            // below reports this distance against the maximum reach.
            Warp(player, Ground(stand + Vector3.back * 6.5f) + new Vector3(0f, 0.1f, 0f));
            yield return Wait(0.8f);
            // The aim is set before and after one frame's yield so it still holds when the ghost
            // is updated directly below.
            Look(player, stand);
            yield return null;
            Look(player, stand);
            player.UpdatePlacementGhost(flashGuardStone: false);
            var ghost = player.m_placementGhost;
            var ghostPiece = ghost != null ? ghost.GetComponent<SundialPiece>() : null;
            // The ghost must exist, be active and have Valid status; otherwise the message gives
            // the status and the reach allowance.
            Check(ghost != null && ghost.activeSelf && player.m_placementStatus == Player.PlacementStatus.Valid,
                $"hammer: the circle's ghost on open ground is {player.m_placementStatus} from 6.5 m (max reach {player.m_maxPlaceDistance} + {circlePiece.m_extraPlacementDistance})");
            if (ghost == null) yield break;
            Check(Mathf.Abs(ghost.transform.position.y - stand.y) < 0.15f,
                $"hammer: the ghost stands on the ground ({ghost.transform.position.y - stand.y:0.000} m)");
            // A ghost is expected in SundialPiece.All yet not valid, since it has no network
            // object.
            Check(ghostPiece != null && SundialPiece.All.Contains(ghostPiece) && !ghostPiece.IsValid,
                "hammer: the ghost carries a SundialPiece without a network object");
            // Searches from 2 m east of the stand, where the ghost sits; any neighbour closer than
            // 30 would mean the ghost was counted as a built circle.
            var neighbours = Pieces.Neighbours(null, stand + Vector3.right * 2f).Count(n => n.Distance < 30);
            Check(neighbours == 0,
                $"hammer: the ghost does not count as a neighbouring circle ({neighbours} found)");
            yield return Run(Shot("h1_ghost"));

            GiveCost(player, circlePiece);
            // Material counts are taken before and after placing so the message shows what the
            // build consumed.
            var couldAfford = Cost(player, circlePiece);
            // Ground roughness within 4.6 m is taken before building, for comparison with the
            // value after levelling.
            var deviation = MaxGroundDeviation(stand, 4.6f);
            yield return Run(PlaceByHammer(player, circlePrefab, Ground(stand + Vector3.back * 6.5f)
                                                                + new Vector3(0f, 0.1f, 0f), stand));
            Check(_clicked && _placed != null, $"hammer: circle built on the ground ({_status}); materials {couldAfford} -> {Cost(player, circlePiece)}");
            if (_placed != null)
            {
                var circle = _placed;
                // The builder steps 9 m south and six seconds pass before the ground is measured
                // again.
                Warp(player, Ground(stand + new Vector3(0f, 0f, -9f)) + new Vector3(0f, 0.2f, 0f));
                yield return Wait(6f);
                var deviationAfter = MaxGroundDeviation(circle.transform.position, 4.6f);
                Check(Mathf.Abs(circle.transform.position.y - stand.y) < 0.15f,
                    $"hammer: its origin on the ground ({circle.transform.position.y - stand.y:0.000} m)");
                // On open ground the recorded plan has to begin with level 0 and smoothing on.
                Check(Pieces.LastGroundPlan.StartsWith("level 0, smooth True"),
                    $"hammer: open ground gets the full levelling: {Pieces.LastGroundPlan}");
                // Levelling passes when no ground point within 4.6 m of the circle's origin
                // deviates by 0.2 m or more.
                Check(deviationAfter < 0.2f,
                    $"hammer: ground under it level ({deviation:0.00} m before, {deviationAfter:0.00} m after); {GroundUnder(circle)}");
                // The hammer is put away before the screenshot is taken.
                player.UnequipItem(Hammer(player), triggerEquipEffects: true);
                yield return Wait(0.5f);
                yield return Run(MainShot("h2_built_ground", Overview(circle, 200f, 11f, 6.5f)));
                Remove(circle.gameObject);

                // Hammered in again with the builder standing on the spot: the ghost has to be refused.
                yield return Run(Select(player, circlePrefab));
                // The builder stands 2 m east and aims 0.4 m east of the stand, so the circle's
                // ghost would cover their position.
                Warp(player, Ground(stand + Vector3.right * 2f) + new Vector3(0f, 0.05f, 0f));
                yield return Wait(1f);
                Look(player, Ground(stand + Vector3.right * 0.4f));
                yield return null;
                Look(player, Ground(stand + Vector3.right * 0.4f));
                player.UpdatePlacementGhost(flashGuardStone: false);
                // Feet height is the player's y minus the ghost's origin y, or NaN when no ghost
                // was made, and only feeds the message.
                var feet = player.m_placementGhost != null
                    ? ((Component)player).transform.position.y - player.m_placementGhost.transform.position.y : float.NaN;
                Check(player.m_placementStatus == Player.PlacementStatus.BlockedbyPlayer,
                    $"hammer: refused while the builder stands inside ({player.m_placementStatus}, feet {feet:0.00} m over the ghost's origin)");
            }

            // And a sundial, built on the ground ten metres east of the stand.
            var second = "piece_sundial";
            var secondPiece = ZNetScene.instance.GetPrefab(second).GetComponent<Piece>();
            yield return Run(Select(player, second));
            if (_selected)
            {
                // The sundial spot is the ground 10 m east of the stand; it is placed from 3 m
                // south of that spot.
                var placeAt = Ground(stand + new Vector3(10f, 0f, 0f));
                GiveCost(player, secondPiece);
                yield return Run(PlaceByHammer(player, second, Ground(placeAt + Vector3.back * 3f) + new Vector3(0f, 0.1f, 0f), placeAt));
                Check(_clicked && _placed != null && Mathf.Abs(_placed.transform.position.y - placeAt.y) < 0.15f,
                    $"hammer: sundial built on the ground ({_status}, {(_placed != null ? (_placed.transform.position.y - placeAt.y).ToString("0.000") : "-")} m)");
            }

            // Then the circle on floors laid on plots of their own: it has to sit on the floor, and the
            // ground under the floor has to stay as it was.
            var onto = new List<Vector3>{ stand, Ground(stand + new Vector3(10f, 0f, 0f)) };
            var floorNames = new[]{ "stone_floor_2x2", "wood_floor" };
            for (var variant = 0; variant < floorNames.Length; variant++)
            {
                var floorName = floorNames[variant];
                var floorBuildSpot = BuildSpot(stand, 7f, onto);
                onto.Add(floorBuildSpot);
                Note($"floor spot for {floorName}: {floorBuildSpot}");
                // The builder first goes 2 m above and 12 m south of the raw spot; after four
                // seconds the spot's height is taken again and the builder is set on the ground.
                Warp(player, new Vector3(floorBuildSpot.x, floorBuildSpot.y + 2f, floorBuildSpot.z - 12f));
                yield return Wait(4f);
                floorBuildSpot = Ground(floorBuildSpot);
                Warp(player, Ground(floorBuildSpot + new Vector3(0f, 0f, -12f)) + new Vector3(0f, 0.3f, 0f));
                yield return Wait(1f);
                ClearAround(floorBuildSpot, 16f);
                ClearCreatures(floorBuildSpot, 40f);
                var top = 0f;
                // Floor reports the floor's top height through the callback, which the circle's
                // height is later measured against.
                yield return Run(Floor(floorName, floorBuildSpot, 7, t => top = t));

                var inXZ = new List<Vector3>();
                // Steps of 2 m from -6 to 6 on both axes give a 7 by 7 grid of 49 points, each
                // shifted by 0.3 m.
                for (var dx = -6f; dx <= 6f; dx += 2f)
                    for (var dz = -6f; dz <= 6f; dz += 2f)
                        inXZ.Add(floorBuildSpot + new Vector3(dx + .3f, 0f, dz + .3f));
                // Ground heights under the floor are recorded before the circle goes down, to
                // detect any reshaping later.
                var ground = inXZ.Select(s => ZoneSystem.instance.GetGroundHeight(s)).ToArray();
                var floorPoint = new Vector3(floorBuildSpot.x, top, floorBuildSpot.z);

                yield return Run(Select(player, circlePrefab));
                if (_selected)
                {
                    GiveCost(player, circlePiece);
                    // Messages is emptied so the Said check below sees only what this placement
                    // shows.
                    Messages.Clear();
                    // The circle is aimed at the floor's centre from 6.4 m south and 0.15 m above
                    // the floor top.
                    yield return Run(PlaceByHammer(player, circlePrefab, floorPoint + new Vector3(0f, 0.15f, -6.4f), floorPoint));
                    Check(_clicked && _placed != null, $"hammer: circle on {floorName} ({_status})");
                    if (_placed != null)
                    {
                        var onFloor = _placed.transform.position.y - top;
                        var floorPoints = SnapPointsOf(ZNetScene.instance.GetPrefab(floorName));
                        var lowest = floorPoints.Count > 0 ? floorPoints.Min(s => s.localPosition.y) : 0f;
                        // The circle passes when its origin lies between 0.12 m below and 0.05 m
                        // above the floor top; the floor's lowest snap point only goes into the
                        // message.
                        Check(onFloor < .05f && onFloor > -.12f,
                            $"hammer: it sits on the {floorName}, not a metre above ({onFloor:0.000} m; the floor's own snap points lie at {lowest:0.000} m from its origin)");
                        yield return Wait(5f);
                        var leveled = 0f;
                        // Leveled is the largest absolute height change over the 49 grid points;
                        // it must stay under 0.01 m.
                        for (var i = 0; i < inXZ.Count; i++)
                            leveled = Mathf.Max(leveled, Mathf.Abs(ZoneSystem.instance.GetGroundHeight(inXZ[i]) - ground[i]));
                        Check(leveled < .01f, $"hammer: the ground under the {floorName} is untouched (max {leveled:0.000} m): {Pieces.LastGroundPlan}");
                        // When the plan mentions Building, the builder must also have been shown
                        // the no-ground message.
                        if (Pieces.LastGroundPlan.Contains("Building"))
                            Check(Said("suncircle_msg_noground"), "hammer: the builder is told that the ground was left as it is");
                        player.UnequipItem(Hammer(player), triggerEquipEffects: true);
                        yield return Wait(.5f);
                        yield return Run(MainShot($"h3_on_{floorName}", Overview(_placed, 200f, 11f, 6.5f)));
                        Remove(_placed.gameObject);
                    }
                }
            }
        }

        /// <summary>Both languages: every token has its text, no piece's name, description or hover text is
        ///  left with a raw token in it, and the ring carries its translated name.</summary>
        private IEnumerator LangScene()
        {
            var restore = Localization.instance.GetSelectedLanguage();
            var player = Player.m_localPlayer;
            // Matches any leftover dollar sign or a bracketed token beginning with piece_,
            // sundial_, suncircle_, item_ or ring_, meaning the text was not translated.
            var bare = new Regex(@"\$|\[(piece|sundial|suncircle|item|ring)_");

            foreach (var language in new[]{ "English", "German" })
            {
                Localization.instance.SetLanguage(language);
                yield return Wait(1f);

                // A token counts as missing when localizing it returns the key in square brackets.
                var missing = Lang.Keys.Where(k => Localization.instance.Localize("$" + k) == "[" + k + "]").ToList();
                Check(missing.Count == 0,
                    $"lang {language}: every text is there ({Lang.Keys.Count()} tokens{(missing.Count > 0 ? $", missing {string.Join(" ", missing)}" : "")})");

                foreach (var piece in AllPieces)
                {
                    var at = Ground(((Component)player).transform.position + new Vector3(0f, 0f, 14f));
                    // Ground levelling is off only for the spawn and its 0.6 s wait, then set back
                    // to the value it had.
                    var levelGround = Cfg.LevelGround.Value;
                    Cfg.LevelGround.Value = false;
                    var cube = Spawn(piece, at);
                    yield return Wait(0.6f);
                    Cfg.LevelGround.Value = levelGround;
                    var model = cube != null ? cube.GetComponent<SundialPiece>() : null;
                    // Spawns without a SundialPiece are skipped, leaving no check and not removed.
                    if (model != null)
                    {
                        var prefab = cube.GetComponent<Piece>();
                        var name = Localization.instance.Localize(prefab.m_name);
                        var text = Localization.instance.Localize(prefab.m_description);
                        var hover = model.GetHoverText();
                        var clean = !bare.IsMatch(name) && !bare.IsMatch(text) && !bare.IsMatch(hover);
                        // English circle pieces must also be named beginning with Sun Circle.
                        if (language == "English" && piece.Contains("circle"))
                            clean &= name.StartsWith("Sun Circle");
                        Check(clean, $"lang {language}: {name} | {Flat(hover)}");
                        Remove(cube);
                        yield return Wait(0.3f);
                    }
                }

                var ring = ObjectDB.instance.GetItemPrefab("Sundial_RingDial").GetComponent<ItemDrop>();
                var ringName = Localization.instance.Localize(ring.m_itemData.m_shared.m_name);
                // The ring must read Ring Dial in English and Bauernring in German.
                Check(ringName == (language == "English" ? "Ring Dial" : "Bauernring"), $"lang {language}: the ring is '{ringName}'");
            }

            // The language chosen before the scene is put back once both languages have been
            // checked.
            Localization.instance.SetLanguage(restore);
            yield return Wait(0.5f);
        }

        /// <summary>
        /// Runs after a reload: every piece listed by the rotate run has to come back where it was put, with
        /// the same yaw, target yaw, alignment and health.
        /// </summary>
        private IEnumerator ReloadScene()
        {
            var player = Player.m_localPlayer;
            if (!File.Exists(ReloadFile))
            {
                Check(false, "reload: no list from a ROTATE run (run ROTATE first, then RELOAD with -KeepSaves)");
                yield break;
            }
            var matched = 0;
            var total = 0;
            var listed = File.ReadAllLines(ReloadFile);
            for (var i = 0; i < listed.Length; i++)
            {
                // Fields per line: prefab name, x, y, z, yaw, target yaw, aligned as 1 or other,
                // and health; lines with fewer than eight fields are skipped and not counted.
                var fields = listed[i].Split(';');
                if (fields.Length < 8) continue;
                total++;
                // Stand near the spot and wait until this piece has been brought back into the world.
                var at = new Vector3(P(fields[1]), P(fields[2]), P(fields[3]));
                Warp(player, at + new Vector3(0f, 1.5f, -8f));
                Sundial.Gameplay.SundialPiece piece = null;
                // Polls every half second for up to 40 s of real time for a built dial within 0.01
                // m of the saved position.
                var deadline = Time.realtimeSinceStartup + 40f;
                while (Time.realtimeSinceStartup < deadline && piece == null)
                {
                    piece = BuiltDials().FirstOrDefault(d => Vector3.Distance(d.transform.position, at) < .01f);
                    yield return Wait(.5f);
                }
                // Two more seconds pass after finding it, or after the deadline, before the piece
                // is compared.
                yield return Wait(2f);
                if (piece == null)
                {
                    Check(false, $"reload: {fields[0]} is missing at {at}");
                    continue;
                }
                var wear = piece.GetComponent<WearNTear>();
                var health = wear.GetHealthPercentage();
                // Yaw and target yaw may differ by under 0.1 degree, health by under 0.01; health
                // at or below 0.75 also requires the worn model to be active.
                var matches = Utils.GetPrefabName(piece.gameObject) == fields[0]
                    && Vector3.Distance(piece.transform.position, at) < .01f
                    && Mathf.Abs(Mathf.DeltaAngle(piece.transform.eulerAngles.y, P(fields[4]))) < .1f
                    && Mathf.Abs(Mathf.DeltaAngle(piece.TargetYaw, P(fields[5]))) < .1f
                    && piece.Aligned == (fields[6] == "1")
                    && Mathf.Abs(health - P(fields[7])) < .01f && (health > .75f || wear.m_worn.activeSelf);
                Check(matches, $"reload: {fields[0]} as saved: yaw {piece.transform.eulerAngles.y:0.0}/{fields[4]}, scale {piece.TargetYaw:0.0}/{fields[5]}, aligned {piece.Aligned}, health {health:0.00}/{fields[7]}, worn look {wear.m_worn.activeSelf}");
                if (matches) matched++;
            }
            // A list with no usable lines fails, since total must be above zero; e.g. 3 of 4
            // matched also fails.
            Check(total > 0 && matched == total, $"reload: {matched}/{total} pieces as they were saved");
        }
    }
}
