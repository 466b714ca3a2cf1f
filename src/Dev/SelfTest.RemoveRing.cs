/*
 * Runs two live checks of the sundial mod as coroutines on a partial MonoBehaviour, using the
 * helpers Run, Wait, Check, Spawn, Look and Shot. Those helpers leave their results in shared
 * fields such as _spot, _selected, _placed and _status, which each step reads right after it
 * yields. RemoveScene builds each piece in AllPieces with the hammer and then takes it down again.
 * It passes a piece only if its dropped materials match the recipe. RingTest opens the ring dial
 * at set hours and weathers, converts the spot angle back to an hour and logs the error into
 * _report along with screenshots. Safe turns an exception in a step into a failed Check, so one
 * broken step does not end the run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using BepInEx;
using UnityEngine;
using Sundial.Core;
using Sundial.Gameplay;

namespace Sundial.Dev
{
    /// <summary>
    /// Walks the whole mod in one live game.
    /// </summary>
    public partial class SelfTest : MonoBehaviour
    {
        private IEnumerator RemoveScene()
        {
            Player player = Player.m_localPlayer;

            // One spot for everything.
            yield return Run(SetSky(11f, "Clear"));
            yield return Run(FindSpot(24f, 45f));
            // The stonecutter stands 15 m behind the spot, and every piece site lies between it
            // and the spot, so the station is already in place when each piece is built.
            Vector3 spot = _spot, ground = Ground(spot + new Vector3(0f, 0f, -15f));
            GameObject familiar = Spawn("piece_stonecutter", ground, 0f);
            // taken counts only the pieces that pass all three removal conditions, and skipped
            // makes the no-station check run just once, on the first piece that actually gets
            // built.
            var taken = 0;
            var skipped = false;
            foreach (string name in AllPieces)
            {
                bool circle = name.Contains("circle");
                Piece prefab = ZNetScene.instance.GetPrefab(name).GetComponent<Piece>();
                yield return Run(Select(player, name));
                // A piece that can't be selected is skipped without a Check of its own, but it
                // still leaves taken short of AllPieces.Length in the final count.
                if (!_selected) continue;
                GiveCost(player, prefab);
                // paid and paidOfBuilding are inventory snapshots from before and after building;
                // they are only written into the log message.
                string paid = Cost(player, prefab);
                // Circle pieces are larger, so they sit 6.5 m back instead of 3 m, and each site
                // is raised 0.15 m above the ground.
                Vector3 site = Ground(spot + Vector3.back * (circle ? 6.5f : 3f)) + Vector3.up * 0.15f;
                yield return Run(PlaceByHammer(player, name, site, spot));
                // On a failed build, every count of each material is cleared from the inventory so
                // leftovers cannot pay for the next piece.
                if (_placed == null) { Check(false, "remove: " + name + " could not be built (" + _status + ")"); foreach (var req in prefab.m_resources) player.GetInventory().RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, player.GetInventory().CountItems(req.m_resItem.m_itemData.m_shared.m_name, -1, true), -1, true); continue; }
                GameObject built = _placed.gameObject;

                // Taken down by its own hammer.
                string paidOfBuilding = Cost(player, prefab);
                yield return Wait(circle ? 5f : 1f);
                // The aim point is an offset from the piece origin: low and 2.6 m toward the
                // player for circles, about 1.07 m up for the others.
                Vector3 piecePoint = built.transform.position + (circle ? new Vector3(0f, 0.15f, -2.6f) : new Vector3(0f, 1.0727501f, -0.2f));
                // The player is warped 5.8 m or 2.4 m behind the piece so it sits in front of the
                // view when the hammer acts.
                Vector3 back = Ground(built.transform.position + Vector3.back * (circle ? 5.8f : 2.4f)) + Vector3.up * 0.15f;
                Warp(player, back);
                yield return Wait(0.8f);

                // Without a stonecutter near, the hammer has to refuse. Nothing of the piece comes down.
                if (!skipped)
                {
                    skipped = true;
                    // The stonecutter is removed for this check and respawned at the same ground
                    // point afterwards, so later pieces come down normally.
                    Remove(familiar);
                    yield return Wait(0.8f);
                    Messages.Clear();
                    Look(player, piecePoint);
                    yield return null;
                    // The aim is set, a frame passes, and it is set again before RemovePiece reads
                    // what the player is looking at.
                    Look(player, piecePoint);
                    bool skippedByHammer = !player.RemovePiece();
                    yield return Wait(0.6f);
                    // built != null uses Unity's overloaded equality, so it is false once the
                    // piece object has been destroyed.
                    Check(skippedByHammer && built != null && Said("$msg_missingstation"), "remove: without a stonecutter near, " + name + " stays and the game says so (stays " + (built != null) + ", said '" + string.Join("|", Messages) + "')");
                    familiar = Spawn("piece_stonecutter", ground, 0f);
                    yield return Wait(1f);
                }
                // Earlier drops are cleared first, so the pile read below holds only what this
                // removal dropped.
                ClearDrops(spot, 20f);
                yield return Wait(0.3f);
                Messages.Clear(); Look(player, piecePoint);
                yield return null;
                Look(player, piecePoint);
                bool handled = player.RemovePiece();
                yield return null; yield return null;
                // Large debris is counted two frames after removal, before the 0.8 s wait.
                int before = BigDebris(spot);
                yield return Wait(0.8f);
                Dictionary<string, int> pile = DropsNear(spot, 15f, prefab);
                // Each recipe requirement must match a pile entry on both item name and amount.
                // The amount is compared as a string, so a requirement of 4 passes only against an
                // entry reading "4".
                bool allBack = prefab.m_resources.All(req => pile.Any(d => d.Key == req.m_resItem.m_name && d.Value.ToString() == req.m_amount.ToString()));
                bool gone = built == null;
                Check(handled && gone && allBack, "remove: " + name + " comes down with the hammer (" + handled + ", gone " + (built == null) + "), all materials back: " + string.Join(", ", prefab.m_resources.Select(r => r.m_resItem.m_name + "×" + r.m_amount)) + "; paid " + paid + " -> " + paidOfBuilding + "; said '" + string.Join("|", Messages) + "'");
                Check(before == 0, "remove: " + name + " throws no big debris (" + before + " pieces over 2 m)");
                if (handled && gone && allBack) taken++;
                // A piece that survived is removed by force so it cannot block the next site.
                if (built != null) Remove(built);
                ClearDrops(spot, 20f);
                foreach (var req in prefab.m_resources) player.GetInventory().RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, player.GetInventory().CountItems(req.m_resItem.m_itemData.m_shared.m_name, -1, true), -1, true);
                yield return Wait(0.5f);
            }
            // The message says six, but the pass condition compares against AllPieces.Length.
            Check(taken == AllPieces.Length, "remove: all six pieces taken down by hammer with their materials (" + taken + "/" + AllPieces.Length + ")");
        }

        private IEnumerator RingTest()
        {
            Player player = Player.m_localPlayer;
            GameObject ringPrefab = ObjectDB.instance.GetItemPrefab("Sundial_RingDial");
            ItemDrop ringDrop = ringPrefab != null ? ringPrefab.GetComponent<ItemDrop>() : null;
            Recipe ringRecipe = ringDrop != null ? ObjectDB.instance.GetRecipe(ringDrop.m_itemData) : null;
            _report.Add("ring: item " + (ringPrefab != null) + ", name '" + (ringDrop != null ? Localization.instance.Localize(ringDrop.m_itemData.m_shared.m_name) : "-") + "', recipe " + (ringRecipe != null) + " station " + ringRecipe?.m_craftingStation?.name + " reqs " + string.Join(",", ringRecipe?.m_resources?.Select(r => r.m_resItem?.name + "×" + r.m_amount) ?? new string[0]) + ", icon " + (RingDial.Icon != null));
            if (RingDial.Icon != null) SavePng(RingDial.Icon.texture, Path.Combine(_out, "icon_ring.png"));
            // A missing item or a failed inventory add ends the test with only a log line and no
            // Check.
            if (ringDrop == null) yield break;
            Vector3 spot = OpenSpot(player.transform.position, 3f, 0.6f, 20f);
            player.transform.position = spot + Vector3.up * 0.2f;
            yield return new WaitForSecondsRealtime(2f);
            ItemDrop.ItemData ring = player.GetInventory().AddItem("Sundial_RingDial", 1, 1, 0, 0L, "", false, false);
            _report.Add("ring: in inventory " + (ring != null));
            if (ring == null) yield break;

            // Held out at several hours, away from noon the hand reads the time within 25 minutes.
            double worst = 0; int shot = 0, readings = 0, dark = 0;
            // 11.8 h lies inside the noon band of 11.5 to 12.5 h, so it is read and logged but
            // kept out of the error statistics.
            float[] spread = { 7f, 9f, 10.25f, 14.5f, 16.75f, 11.8f };
            for (int i = 0; i < spread.Length; i++)
            {
                float at = spread[i];
                yield return StartCoroutine(SetSky(at, "Clear"));
                // Using the ring opens the view, and the second use at the end of each pass closes
                // it again.
                player.UseItem(player.GetInventory(), ring, true);
                var view = RingDialView.Instance;
                if (view == null || !view.IsOpen) { _report.Add("ring " + at.ToString("00.00") + "h: VIEW NOT OPEN"); continue; }
                yield return new WaitForSecondsRealtime(0.6f);
                string season = view.Line1;
                if (i == 0) yield return StartCoroutine(Shot("r0_swinging"));
                yield return new WaitForSecondsRealtime(4.4f);
                // expect is only logged; both it and the reading assume 45 degrees.
                double expect = RingMath.SpotAngle(RingMath.SunAltitude(at, 45));
                // Sun altitude is the same on both sides of noon, so at > 12 picks the afternoon
                // solution. For example, at 14.5 h a reading of 14.2 h gives an error of 18
                // minutes.
                double read = RingMath.HoursAt(RingMath.AltitudeAt(view.SpotRingAngle), 45, at > 12f);
                double err = Math.Abs(read - at) * 60;
                // A NaN angle means no spot of light was shown, so it counts as dark and adds no
                // error.
                if (float.IsNaN(view.SpotRingAngle)) dark++;
                else if (at < 11.5f || at > 12.5f) { readings++; worst = Math.Max(worst, err); }
                _report.Add("ring " + at.ToString("00.00") + "h: while swinging '" + season + "'; spot " + view.SpotRingAngle.ToString("0.0") + "° (expect ~" + expect.ToString("0.0") + "°), reads " + read.ToString("00.00") + "h (" + err.ToString("0") + " min) | " + view.Line1 + " | " + view.Line2 + " | " + view.Line3);
                if (float.IsNaN(view.SpotRingAngle))
                {
                    // When no spot is shown, a ray is cast from just above the head toward the
                    // sun. It starts 0.06 m along the sun direction and logs whatever collider
                    // blocks it.
                    Vector3 eye = player.GetHeadPoint() + Vector3.up * 0.15f, sun; bool below;
                    Sky.SunAt(eye, out sun, out below);
                    int hitMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
                    if (Physics.Raycast(eye + sun * 0.06f, sun, out RaycastHit hitSun, 300f, hitMask, QueryTriggerInteraction.Ignore))
                        _report.Add("  sun blocked by '" + hitSun.collider.name + "' (" + LayerMask.LayerToName(hitSun.collider.gameObject.layer) + ", root " + hitSun.collider.transform.root.name + ") at " + hitSun.distance.ToString("0.0") + " m, sun altitude " + (Mathf.Asin(sun.y) * Mathf.Rad2Deg).ToString("0.0") + "°");
                }
                // Screenshots are taken at 9, 14.5 and 11.8 h, numbered r1 to r3. Both '.' and ','
                // are replaced so the file name does not depend on the locale's decimal separator.
                if (at == 9f || at == 14.5f || at == 11.8f) yield return StartCoroutine(Shot("r" + ++shot + "_ring_" + at.ToString("00.00").Replace(',', '_').Replace('.', '_')));
                player.UseItem(player.GetInventory(), ring, true);
                yield return null;
                _report.Add("ring: closed by using again " + !view.IsOpen);
            }
            // The check needs at least three off-noon readings, all under 25 minutes of error.
            Check(readings >= 3 && worst < 25, "ring: worst error away from noon " + worst.ToString("0.0") + " min over " + readings + " readings, " + dark + " without light (the hand wobbles a little)");

            // Rain, late night and just before sunrise.
            foreach (var sky in new[] { (10f, "Rain"), (23f, "Clear"), (5.9f, "Clear") })
            {
                yield return StartCoroutine(SetSky(sky.Item1, sky.Item2));
                yield return new WaitForSecondsRealtime(2.5f);
                player.UseItem(player.GetInventory(), ring, true);
                yield return new WaitForSecondsRealtime(0.6f);
                var glimpse = RingDialView.Instance;
                // The null-conditional access still logs a line when no view exists, and a missing
                // angle counts as no spot shown.
                _report.Add("ring " + sky.Item1.ToString("00.00") + "h " + sky.Item2 + ": " + glimpse?.Line1 + " | spot shown " + !float.IsNaN(glimpse?.SpotRingAngle ?? float.NaN));
                if (sky.Item2 == "Rain") yield return StartCoroutine(Shot("r4_ring_rain"));
                player.UseItem(player.GetInventory(), ring, true);
                yield return null;
            }

            // Walking away takes it down.
            yield return StartCoroutine(SetSky(10f, "Clear"));
            player.UseItem(player.GetInventory(), ring, true);
            yield return new WaitForSecondsRealtime(0.4f);
            Vector3 away = player.transform.position + new Vector3(4f, 0f, 0f);
            away.y = ZoneSystem.instance.GetGroundHeight(away) + 0.1f;
            player.transform.position = away;
            // The rigidbody is moved along with the transform so the 4 m step takes effect before
            // the view is checked.
            if (player.m_body != null) player.m_body.position = away;
            yield return new WaitForSecondsRealtime(0.6f);
            _report.Add("ring: closed after walking away " + (RingDialView.Instance != null && !RingDialView.Instance.IsOpen));

            // At sea, over open water.
            yield return StartCoroutine(RingAtSea(player, ring));
            yield return StartCoroutine(SetSky(10f, "Clear"));

            // Dropped, it rests on the ground.
            Vector3 dropIn = player.transform.position + new Vector3(0f, 0f, 6f);
            dropIn.y = ZoneSystem.instance.GetGroundHeight(dropIn) + 0.5f;
            // The ring is instantiated straight into the world 0.5 m above the ground rather than
            // dropped from the inventory.
            GameObject onTheGround = UnityEngine.Object.Instantiate(ringPrefab, dropIn, Quaternion.Euler(0f, 30f, 0f));
            yield return new WaitForSecondsRealtime(2f);
            // If the object has been destroyed by now, the report is flushed and the test stops.
            if (onTheGround == null) { _report.Add("ring: dropped one is gone"); Flush(); yield break; }
            Vector3 from = onTheGround.transform.position + new Vector3(0.35f, 0.3f, -0.35f);
            yield return StartCoroutine(MainShot("r5_ring_on_ground", new Pose(from, Quaternion.LookRotation(onTheGround.transform.position - from))));
            // Logs how far the resting ring sits above the terrain height at its position.
            _report.Add("ring: dropped one rests at " + (onTheGround.transform.position.y - ZoneSystem.instance.GetGroundHeight(onTheGround.transform.position)).ToString("0.00") + " m above the ground");
            Flush();
        }

        // Runs a step so that one failure cannot end the run.
        private IEnumerator Safe(IEnumerator inner)
        {
            // C# forbids yield return inside a try block that has a catch, so each step is taken
            // inside the try and yielded outside it.
            for (; ; )
            {
                object step;
                try { if (!inner.MoveNext()) yield break; step = inner.Current; }
                catch (Exception error) { Check(false, "step failed: " + error); yield break; }
                yield return step;
            }
        }
    }
}
