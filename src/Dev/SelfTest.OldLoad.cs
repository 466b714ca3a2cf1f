/*
 * Checks that a world saved by an older build survives two loads here. OldLoadScene reads
 * semicolon-separated rows written beside that save. It waits for each recorded dial to appear,
 * then compares position, angles, flags, health, chalk marks and support against the rows, and
 * checks other pieces and the ground heights. On the first load it builds a fresh dial, writes
 * that dial's position to sundial_newload.txt, saves the world and stops. On the second load it
 * finds that dial again and passes the matched pieces to TakeDownOld, which removes each with the
 * hammer and counts the materials returned.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Jotunn.Configs;
using Jotunn.Entities;
using Sundial.Gameplay;

namespace Sundial.Dev
{
    // Self-test: loads a world saved by the 1.0.1 build and checks that its pieces are still there,
    // carry and are drawn as before; a second run loads the same world again.
    public partial class SelfTest : MonoBehaviour
    {
        // rows the 1.0.1 build wrote next to its save (sundial_oldload.txt): SPOT, PIECE, BROKE,
        // OTHER and GROUND
        private IEnumerator OldLoadScene(bool again)
        {
            Player p = Player.m_localPlayer;
            // Files come from the save folder when one is set, otherwise from the output folder;
            // sundial_newload.txt is written by the first load and read by the second.
            string list = Path.Combine(_saveDir ?? _out, "sundial_oldload.txt");
            string reference = Path.Combine(_saveDir ?? _out, "sundial_newload.txt");
            string tag = again ? "oldload (second load)" : "oldload";
            // Without the list there is nothing to compare against, so the run records one failure
            // and ends.
            if (!File.Exists(list)) {
                Check(false, tag + ": no list from the 1.0.1 build (sundial_oldload.txt), run with -KeepSaves after it");
                yield break;
            }
            // The settings captured at start must begin with both station entries naming the
            // stonecutter, in exactly this order and spelling.
            Check(_configAtStart.StartsWith("Station=piece_stonecutter, CircleStation=piece_stonecutter"),
                tag + ": the granite pieces are at the stonecutter (old settings file moved on): " + _configAtStart);
            // Every line is split on ';' as is, and First throws if the file has no SPOT row.
            List<string[]> rows = File.ReadAllLines(list).Select(l => l.Split(';')).ToList();
            string[] spot = rows.First(r => r[0] == "SPOT");
            Vector3 spotAt = new Vector3(P(spot[1]), P(spot[2]), P(spot[3]));
            // The player stands 6 m off along -x and -z and 0.8 m up from the recorded spot, e.g.
            // a spot at (100, 30, 200) gives (94, 30.8, 194).
            Vector3 middle = spotAt + new Vector3(-6f, 0.8f, -6f);
            yield return Run(SetSky(10f, "Clear"));
            // God mode and clearing creatures within 100 m keep fights out of the long waits that
            // follow.
            p.SetGodMode(true);
            ClearCreatures(spotAt, 100f);
            Warp(p, middle);

            // Columns are read by fixed position and column 12 is not read, so the row layout must
            // match the writer of the old build exactly.
            var olds = rows.Where(r => r[0] == "PIECE").Select(r => new OldPiece {
                Label = r[1], Prefab = r[2], At = new Vector3(P(r[3]), P(r[4]), P(r[5])), Yaw = P(r[6]), Scale = P(r[7]),
                Aligned = r[8] == "1", Ready = r[9] == "1", Health = P(r[10]), Support = P(r[11]),
                Marks = int.Parse(r[13]), Mark = new Vector3(P(r[14]), 0f, P(r[15])), ByEye = r[16] == "1",
                Error = P(r[17])
            }).ToList();
            // Pieces appear as zones load, so matching repeats every 0.5 s for at most 90 s of
            // real time; a piece matches on equal prefab name within 0.5 m, and once matched it is
            // not searched again.
            float until = Time.realtimeSinceStartup + 90f;
            do {
                foreach (OldPiece o in olds)
                    if (o.Found == null)
                        o.Found = BuiltDials().FirstOrDefault(d => Utils.GetPrefabName(d.gameObject) == o.Prefab
                            && Vector3.Distance(d.transform.position, o.At) < 0.5f);
                yield return Wait(0.5f);
            } while (olds.Any(o => o.Found == null) && Time.realtimeSinceStartup < until);
            // At least 20 rows are required as well as every one being found, so a cut-short list
            // also fails.
            Check(olds.Count >= 20 && olds.All(o => o.Found != null),
                tag + ": " + olds.Count(o => o.Found != null) + "/" + olds.Count + " pieces of 1.0.1 are there after loading");
            // Everything below, including support, is read only after Settle has finished.
            yield return Run(Settle(p, spotAt, middle, 100f));

            // supports the 1.0.1 build recorded on reloading (sundial_olddump.txt) are the reference
            // where present; otherwise those saved with the list
            var reference102 = new Dictionary<string, float>();
            string dump = Path.Combine(_saveDir ?? _out, "sundial_olddump.txt");
            // Rows marked "gone" are skipped, so those pieces fall back to the support saved with
            // the list.
            if (File.Exists(dump))
                foreach (string[] r in File.ReadAllLines(dump).Select(l => l.Split(';')))
                    if (r[0] == "PIECE" && r[2] != "gone")
                        reference102[r[1]] = P(r[2]);
            Note(tag + ": reference supports from the 1.0.1 reload for " + reference102.Count +
                " pieces (otherwise those of the saving run)");
            int found = 0, supported = 0;
            foreach (OldPiece o in olds) {
                SundialPiece d = o.Found;
                // A missing piece fails on its own and skips the rest of the loop, so it counts in
                // neither found nor supported.
                if (d == null) { Check(false, tag + ": '" + o.Label + "' (" + o.Prefab + ") at " + o.At.ToString("F2") + " is gone (1.0.1: support " + o.Support.ToString("0") + ")"); continue; }
                WearNTear w = d.GetComponent<WearNTear>();
                float dmove = Vector3.Distance(d.transform.position, o.At);
                // DeltaAngle wraps round, so 359° against 1° counts as 2° off, not 358°.
                float dyaw = Mathf.Abs(Mathf.DeltaAngle(d.transform.eulerAngles.y, o.Yaw));
                float dscale = Mathf.Abs(Mathf.DeltaAngle(d.TargetYaw, o.Scale));
                float health = w.GetHealthPercentage();
                // These values are read from the piece's ZDO by stable hash; when a key is absent
                // the defaults zero and false are used.
                Vector3 mark = Zdo(d).GetVec3("sundial_mark1".GetStableHashCode(), Vector3.zero);
                bool byEye = Zdo(d).GetBool("sundial_by_eye".GetStableHashCode(), false);
                float error = Zdo(d).GetFloat("sundial_align_err".GetStableHashCode(), 0f);
                Transform chalk = d.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "chalk");
                // Chalk counts as drawn when a child named "chalk" exists and at least one
                // MeshRenderer under it is enabled.
                bool shownNow = chalk != null && chalk.GetComponentsInChildren<MeshRenderer>().Any(r => r.enabled);
                // Mark positions compare on x and z only, within 1 mm; a piece with no marks
                // passes on the count alone.
                bool markOk = d.MarkCount == o.Marks && (o.Marks == 0
                    || (Vector3.Distance(new Vector3(mark.x, 0f, mark.z), o.Mark) < 0.001f && shownNow));
                // Tolerances: 2 mm of movement, 0.1° of angle, health no more than 0.005 below the
                // saved value, error within 0.01, and the piece must carry no Rigidbody.
                bool same = dmove < 0.002f && dyaw < 0.1f && dscale < 0.1f
                    && d.Aligned == o.Aligned && d.ScaleReady == o.Ready
                    && health > o.Health - 0.005f && byEye == o.ByEye && Mathf.Abs(error - o.Error) < 0.01f
                    && markOk
                    && d.GetComponent<Rigidbody>() == null;
                Check(same, tag + ": '" + o.Label + "' (" + o.Prefab + ") as 1.0.1 left it: moved " + (dmove * 1000f).ToString("0.0") +
                    " mm, yaw off " + dyaw.ToString("0.00") + ", scale off " + dscale.ToString("0.00") +
                    ", aligned " + d.Aligned + "/" + o.Aligned + ", by eye " + byEye + "/" + o.ByEye +
                    ", stones " + d.ScaleReady + "/" + o.Ready + ", chalk " + d.MarkCount + "/" + o.Marks + (o.Marks > 0 ? " drawn " + shownNow : "") +
                    ", health " + health.ToString("0.00") + "/" + o.Health.ToString("0.00"));
                if (same) found++;
                // The support reference is the reload dump's value when that label is in it, else
                // the value saved with the list.
                float as102 = reference102.TryGetValue(o.Label, out float r2) ? r2 : o.Support;
                // The allowed gap is the larger of 1 and 1% of the reference, e.g. 2.5 for a
                // reference of 250 but 1 for a reference of 50.
                bool supp = Mathf.Abs(w.m_support - as102) <= Mathf.Max(1f, as102 * 0.01f);
                Check(supp, tag + ": '" + o.Label + "' carries as in 1.0.1: support " + w.m_support.ToString("0.0") +
                    " / " + as102.ToString("0.0") + " (as saved " + o.Support.ToString("0.0") + ", needs " + w.GetMinSupport().ToString("0") + "), " +
                    "generation " + Generation(d) + ", centre of mass " + w.m_comOffset.y.ToString("0.00"));
                if (supp) supported++;
            }
            Check(found == olds.Count && supported == olds.Count, tag + ": " + found + "/" + olds.Count +
                " pieces as left, " + supported + "/" + olds.Count + " with the same support");
            // info only: dials that broke already in 1.0.1
            foreach (string[] b in rows.Where(r => r[0] == "BROKE")) {
                Vector3 at = new Vector3(P(b[3]), P(b[4]), P(b[5]));
                // A broken dial counts as replaced when a dial of the same prefab stands within
                // 0.6 m; this only adds a note.
                bool now = BuiltDials().Any(d => Vector3.Distance(d.transform.position, at) < 0.6f
                    && Utils.GetPrefabName(d.gameObject) == b[2]);
                Note(tag + " (info): '" + b[1] + "' broke already in 1.0.1; now " + (now ? "something stands there" : "still nothing there"));
            }
            // the old pieces that are not sundials stand as before
            int others = 0, standing = 0, not102 = 0;
            var missing = new List<string>();
            // Every WearNTear is gathered once; entries destroyed later read as null, hence the
            // null test in the search.
            List<WearNTear> live = UnityEngine.Object.FindObjectsByType<WearNTear>(FindObjectsSortMode.None).ToList();
            foreach (string[] r in rows.Where(r => r[0] == "OTHER")) {
                others++;
                Vector3 at = new Vector3(P(r[2]), P(r[3]), P(r[4]));
                // A recorded piece matches a live one with the same prefab name within 5 cm.
                WearNTear w = live.FirstOrDefault(x => x != null && Utils.GetPrefabName(x.gameObject) == r[1]
                    && Vector3.Distance(x.transform.position, at) < 0.05f);
                // A support difference is only counted, never failed; a missing piece whose point
                // lies more than 1.05 m below the ground is taken out of the count, and any other
                // missing one is added to standing and the missing list.
                if (w != null) { if (Mathf.Abs(w.m_support - P(r[5])) > Mathf.Max(1f, P(r[5]) * 0.01f)) not102++; }
                else if (ZoneSystem.instance.GetGroundHeight(at) > at.y + 1.05f) { others--; Note(tag + " (info): " + r[1] + " at " + at.ToString("F1") + " lay wholly under the ground (" + ZoneSystem.instance.GetGroundHeight(at).ToString("0.0") + ") and is gone"); }
                else { standing++; missing.Add(r[1] + " " + at.ToString("F1")); }
            }
            // Passes only when at least one OTHER row remained counted and standing is zero; the
            // message lists at most 8 missing pieces.
            Check(others > 0 && standing == 0, tag + ": " + (others - standing) + "/" + others +
                " other pieces of the scene stand (" + not102 + " with another support)" +
                (standing > 0 ? ", missing " + string.Join(", ", missing.Take(8)) : ""));
            // the ground round the old circles is unchanged and no new ground plan ran
            int ground = 0; float size = 0f;
            foreach (string[] r in rows.Where(r => r[0] == "GROUND")) {
                ground++;
                Vector3 gp = new Vector3(P(r[1]), 0f, P(r[2]));
                // size keeps the largest height difference over all GROUND points, and the check
                // needs it under 1 cm.
                size = Mathf.Max(size, Mathf.Abs(ZoneSystem.instance.GetGroundHeight(gp) - P(r[3])));
            }
            Check(ground > 0 && size < 0.01f && Pieces.LastGroundPlan == "", tag +
                ": the ground round the old circles is untouched (" + (size * 100f).ToString("0.0") + " cm over " +
                ground + " points, new ground plan '" + Pieces.LastGroundPlan + "')");
            for (int i = 0; i < olds.Count; i++) {
                SundialPiece d = olds[i].Found;
                if (d == null) continue;
                // One picture per found piece, named new_00, new_01 and so on by list index;
                // circles get the larger framing values.
                yield return Run(MainShot("new_" + i.ToString("00"), Overview(d, 200f, d.IsCircle ? 12f : 3.2f, d.IsCircle ? 5f : 1.5f, 0.5f)));
            }
            Warp(p, middle);
            yield return Wait(1f);

            // first load: a new dial is built beside the old ones and its place kept for the second load
            if (!again) {
                // The anchor is the piece labelled "dial on stone seam", else the first whose
                // label starts with "dial on ground"; First throws if neither exists.
                OldPiece granite = olds.FirstOrDefault(o => o.Label == "dial on stone seam") ?? olds.First(o => o.Label.StartsWith("dial on ground"));
                // The new dial goes 1 m along -x and 1 m along +z from the anchor, lowered onto
                // the first piece or terrain hit within 8 m down from 3 m above, or left as is
                // when nothing is hit.
                Vector3 target = granite.At + new Vector3(-1f, 0f, 1f);
                if (Physics.Raycast(target + Vector3.up * 3f, Vector3.down, out RaycastHit gh, 8f, LayerMask.GetMask("piece", "terrain")))
                    target = gh.point;
                // A stonecutter is set on the ground 9 m along -z from the anchor before the
                // sundial is selected and its cost handed over.
                Spawn("piece_stonecutter", Ground(granite.At + new Vector3(0f, 0f, -9f)), 0f);
                Piece sundial = ZNetScene.instance.GetPrefab("piece_sundial").GetComponent<Piece>();
                yield return Wait(1f);
                yield return Run(Select(p, "piece_sundial"));
                GiveCost(p, sundial);
                // The hammer aims at the target from 2.8 m along -z and 0.2 m up; the placed dial
                // is then read from _placed, which is null on failure.
                yield return Run(PlaceByHammer(p, "piece_sundial", target + new Vector3(0f, 0.2f, -2.8f), target, 4));
                SundialPiece fresh = _placed;
                if (p.GetRightItem() != null) p.UnequipItem(p.GetRightItem(), true);
                GameCamera.instance.enabled = true;
                if (fresh == null) Check(false, tag + ": a new dial could not be built beside the old one (" + _status + ")");
                else {
                    // Taken out of _spawned so the cleanup below leaves it in the world for the
                    // second load.
                    _spawned.Remove(fresh.gameObject);
                    yield return Wait(40f);
                    WearNTear w = fresh != null ? fresh.GetComponent<WearNTear>() : null;
                    // After 40 s the dial must still exist, report generation 1 and have a
                    // centre-of-mass height above 0.3.
                    Check(w != null && Generation(fresh) == 1 && w.m_comOffset.y > 0.3f, tag + ": a dial built now stands after 40 s with this version's values (there " +
                        (w != null) + ", generation " + (w != null ? Generation(fresh) : -1) + ", centre of mass " +
                        (w != null ? w.m_comOffset.y : -1f).ToString("0.00") + ", support " + (w != null ? w.m_support : -1f).ToString("0") + ")");
                    // The position is written with F and read back with P on the second load.
                    if (fresh != null) { Vector3 np = fresh.transform.position; File.WriteAllText(reference, string.Join(";", new[] { F(np.x), F(np.y), F(np.z) })); }
                }
                // Everything else spawned here, such as the stonecutter, is removed before saving.
                foreach (GameObject o in _spawned.ToList()) Remove(o);
                _spawned.Clear();
                Warp(p, middle);
                yield return Wait(2f);
                // The profile and the world are saved, then a 6 s wait, and the first load ends
                // without taking anything down.
                Game.instance.SavePlayerProfile(false, false);
                ZNet.instance.Save(true, true, false);
                yield return Wait(6f);
                Note(tag + ": world saved for the second load (OLDLOAD2 with -KeepSaves)");
                yield break;
            }

            // second load: the dial built by the first load must come back as a new one
            if (File.Exists(reference)) {
                string[] k = File.ReadAllText(reference).Split(';');
                Vector3 at = new Vector3(P(k[0]), P(k[1]), P(k[2]));
                // Any built dial within 0.3 m of the stored position matches, whatever its prefab.
                SundialPiece d = BuiltDials().FirstOrDefault(d2 => Vector3.Distance(d2.transform.position, at) < 0.3f);
                WearNTear w = d != null ? d.GetComponent<WearNTear>() : null;
                Check(w != null && Generation(d) == 1 && w.m_comOffset.y > 0.3f, tag + ": the dial built with this version came back as a new one (there " + (w != null) +
                    ", generation " + (w != null ? Generation(d) : -1) + ", centre of mass " + (w != null ? w.m_comOffset.y : -1f).ToString("0.00") + ")");
            }
            else Check(false, tag + ": no new dial was recorded by the first load");
            // Only the second load reaches the takedown.
            yield return Run(TakeDownOld(p, olds));
        }

        // each old piece is taken down with the hammer, highest first; once, with only a workbench
        // near, the game must refuse and ask for the station; all materials must come back
        private IEnumerator TakeDownOld(Player p, List<OldPiece> olds)
        {
            // The hammer is equipped and placement cost is switched back on before any removal.
            ItemDrop.ItemData hammer = Hammer(p);
            if (p.GetRightItem() != hammer) p.EquipItem(hammer, true);
            p.m_noPlacementCost = false;
            bool asked = false; int down = 0; int total = 0;
            // Pieces that were never found or that stand in a no-build location are skipped and
            // not counted in total.
            foreach (OldPiece old in olds.OrderByDescending(o => o.At.y)) {
                SundialPiece d = old.Found;
                if (d == null) continue;
                if (Location.IsInsideNoBuildLocation(d.transform.position)) {
                    Note("takedown (info): '" + old.Label + "' stands in a no-build zone of the game, left alone");
                    continue;
                }
                total++;
                bool big = d.IsCircle;
                var stations = new List<GameObject>();
                Piece piece = d.GetComponent<Piece>();
                Piece recipe = ZNetScene.instance.GetPrefab(old.Prefab).GetComponent<Piece>();
                GameObject go = d.gameObject;
                Vector3 at = go.transform.position;
                // Circles are aimed at a point 2.2 m along -z and just above their base; smaller
                // dials at a point above and a little in front of them.
                Vector3 target = at + (big ? new Vector3(0f, 0.15f, -2.2f) : new Vector3(0f, 1.0727501f, -0.2f));
                Vector3 stand = big ? at + new Vector3(0f, 0.3f, -3.8f) : at + new Vector3(0f, 0.25f, -1.7f);
                // For small dials the standing point is kept at least 0.15 m above the ground
                // there.
                if (!big) stand.y = Mathf.Max(stand.y, ZoneSystem.instance.GetGroundHeight(stand) + 0.15f);
                Warp(p, stand);
                yield return Wait(1.2f);
                // once, next to a workbench only: the game must refuse and ask for the station
                string station = piece.m_craftingStation != null ? piece.m_craftingStation.m_name : null;
                bool granite = old.Prefab == "piece_sundial" || old.Prefab == "piece_suncircle";
                // Only the first granite piece with no station of its kind in range at either the
                // piece or the standing point gets this test.
                if (!asked && granite && station != null && !CraftingStation.HaveBuildStationInRange(station, at)
                    && !CraftingStation.HaveBuildStationInRange(station, stand)) {
                    asked = true;
                    GameObject bench = Spawn(MpStation, at + new Vector3(big ? 6f : 3.5f, 0f, 0f), 0f);
                    bench.GetComponent<WearNTear>().enabled = false;
                    yield return Wait(1f);
                    Warp(p, stand);
                    yield return null;
                    Look(p, target);
                    yield return null;
                    Look(p, target);
                    Messages.Clear();
                    // RemovePiece returns false when refused; the check also needs the piece still
                    // to exist and "$msg_missingstation" among the messages.
                    bool refused = !p.RemovePiece();
                    yield return Wait(0.6f);
                    Check(refused && go != null && Said("$msg_missingstation"),
                        "takedown: the old granite piece '" + old.Label + "' stays at a workbench and the game asks for the station (stays " +
                        (go != null) + ", said '" + string.Join("|", Messages) + "')");
                    Remove(bench);
                }
                // When the station is still out of range, a stonecutter is set 4.5 m along +x (6.5
                // m for circles) and 1 m along +z, then removed after this piece.
                if (station != null && !CraftingStation.HaveBuildStationInRange(station, at)) {
                    GameObject o = Spawn("piece_stonecutter", at + new Vector3(big ? 6.5f : 4.5f, 0f, 1f), 0f);
                    o.GetComponent<WearNTear>().enabled = false;
                    stations.Add(o);
                    yield return Wait(1f);
                }
                // Nearby drops are cleared and the inventory is emptied of every recipe material,
                // so the count afterwards shows only what the removal returned.
                ClearDrops(at, 40f);
                foreach (Piece.Requirement req in recipe.m_resources)
                    p.GetInventory().RemoveItem(req.m_resItem.m_itemData.m_shared.m_name,
                        p.GetInventory().CountItems(req.m_resItem.m_itemData.m_shared.m_name, -1, true));
                yield return Wait(0.3f);
                bool removed = false; string said = "";
                // The standing and aim points are rotated about the piece by 0°, 90°, -90° and
                // 180°, trying each side until the object is destroyed.
                foreach (float yaw in new float[] { 0f, 90f, -90f, 180f }) {
                    Vector3 from = at + Quaternion.Euler(0f, yaw, 0f) * (stand - at);
                    Vector3 aim = at + Quaternion.Euler(0f, yaw, 0f) * (target - at);
                    Warp(p, from);
                    yield return Wait(0.4f);
                    Warp(p, from);
                    yield return null;
                    Look(p, aim);
                    yield return null;
                    Look(p, aim);
                    Messages.Clear();
                    if (p.GetRightItem() != hammer) p.EquipItem(hammer, true);
                    removed = p.RemovePiece();
                    yield return Wait(0.3f);
                    said = string.Join("|", Messages);
                    // Unity's equality makes a destroyed object compare equal to null, so this
                    // ends the tries once removal worked.
                    if (go == null) break;
                }
                yield return Wait(1f);
                Dictionary<string, int> back = DropsNear(at, 40f, recipe);
                bool all = true;
                var counts = new List<string>();
                foreach (Piece.Requirement req in recipe.m_resources) {
                    // Returned amount is the drops within 40 m plus the inventory count, and it
                    // must equal the recipe amount exactly, e.g. 3 dropped and 2 picked up for a
                    // requirement of 5 passes.
                    int got = back[req.m_resItem.name] + p.GetInventory().CountItems(req.m_resItem.m_itemData.m_shared.m_name, -1, true);
                    all &= got == req.m_amount;
                    counts.Add(req.m_resItem.name + " " + got + "/" + req.m_amount);
                }
                bool ok = removed && go == null && all;
                Check(ok, "takedown: old '" + old.Label + "' (" + old.Prefab + ") comes down with the hammer (" + removed + ", gone " +
                    (go == null) + "), materials back " + string.Join(", ", counts) + "; said '" + said + "'");
                if (ok) down++;
                ClearDrops(at, 40f);
                foreach (GameObject o in stations) Remove(o);
                yield return null;
            }
            // The whole takedown passes only if the station question was asked once, at least 20
            // pieces were counted and every counted piece came down with all its materials.
            Check(asked && total >= 20 && down == total, "takedown: " + down + "/" + total +
                " old pieces taken down with all materials (station question asked " + asked + ")");
        }
    }
}
