/*
 * Runs development checks for the sundial pieces as coroutines on a MonoBehaviour. The variant
 * test checks the shared materials, the stonecutter station and each style's circle and dial
 * prefab. It then builds one circle and one dial per style on a cleared site and waits for the
 * circles to settle. It records readings and ground samples, photographs the pieces at several sky
 * times, destroys what it built and calls Flush. Every finding is added to _report as one text
 * line, and GroundUnder, ClearAround and Crowded are static helpers that keep no state. The sea
 * test moves the player to deep water, spawns a karve, uses an item aboard, drives the boat, then
 * returns ashore and reports whether the view closed.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Sundial.Gameplay;
using Sundial.Visual;
using UnityEngine;

namespace Sundial.Dev
{
    public partial class SelfTest : MonoBehaviour
    {
        /// <summary>
        /// Checks that every stone variant is registered, named and carries a station, then builds
        /// a circle and a dial for each tier, reports their readings and the ground under them,
        /// and photographs them at several hours.
        /// </summary>
        private IEnumerator VariantsTest()
        {
            // The test needs a local player in the world, since it is used below without a null
            // check.
            Player player = Player.m_localPlayer;

            // The shared material and the station itself.
            foreach (string material in new[] { "BlackMarble", "Grausten", "Stone", "Bronze" })
            {
                // An unknown name gives null and is reported as MISSING; a prefab that is found is
                // assumed to carry an ItemDrop.
                GameObject item = ObjectDB.instance.GetItemPrefab(material);
                _report.Add("item " + material + ": " + (item != null
                                                             ? Localization.instance.Localize(item.GetComponent<ItemDrop>().m_itemData.m_shared.m_name)
                                                             : "MISSING"));
            }
            GameObject station = ZNetScene.instance.GetPrefab("piece_stonecutter");
            // Reports true only when the prefab exists and also carries a CraftingStation
            // component.
            _report.Add("station piece_stonecutter: " + (station != null && station.GetComponent<CraftingStation>() != null));

            // The hammer's piece table is what the player can build from, so being registered in
            // the scene is checked separately from being listed here.
            PieceTable hammer = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            foreach (StoneStyle style in StoneStyle.All)
            {
                foreach (string template in new[] { "piece_sundial", "piece_suncircle" })
                {
                    string name = style.Suffixed(template);
                    GameObject prefab = ZNetScene.instance.GetPrefab(name);
                    Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
                    // Reports false whenever the hammer has no piece table, whatever the prefab
                    // lookup gave.
                    bool listed = hammer != null && hammer.m_pieces.Contains(prefab);
                    // Requirements come out as item name and amount joined by commas, so a piece
                    // needing 8 of an item named X reads "X×8"; a piece with no requirement list
                    // gives an empty field.
                    _report.Add(string.Format("piece {0}: registered {1}, in hammer {2}, name '{3}', station {4}, " +
                                              "reqs {5}, icon {6}",
                                              name, prefab != null, listed,
                                              piece != null ? Localization.instance.Localize(piece.m_name) : "-",
                                              piece?.m_craftingStation?.name,
                                              string.Join(",", piece?.m_resources?.Select(r => r.m_resItem?.name + "×" + r.m_amount) ?? new string[0]),
                                              piece?.m_icon != null));
                    if (piece?.m_icon != null)
                    {
                        // Only pieces that actually have an icon sprite get a PNG written next to
                        // the other output.
                        SavePng(piece.m_icon.texture, Path.Combine(_out, "icon_" + name + ".png"));
                    }
                }
            }

            // All three tiers stand 15 m apart, so they are judged out of one photograph.
            yield return StartCoroutine(SetSky(10.5f, "Clear"));
            // Only the x and z of this fixed spot matter; the height is taken from the terrain.
            Vector3 site = new Vector3(-275.4f, 0f, -288.8f);
            // This first height may come from a zone that is not loaded yet, which is why it is
            // read again after the player has been there for three seconds.
            site.y = ZoneSystem.instance.GetGroundHeight(site);
            // The player stands 1 m up and 14 m on the −z side of the middle circle; the rigidbody
            // is moved with the transform so the two agree.
            player.transform.position = site + new Vector3(0f, 1f, -14f);
            if (player.m_body != null)
            {
                player.m_body.position = player.transform.position;
            }
            yield return new WaitForSecondsRealtime(3f);

            // The square was placed from a map sample and may have trees or rocks on it in
            // another world, so the ground is sampled again and whatever stands in the way is
            // cleared first, leaving the photographs to be about the model.
            site.y = ZoneSystem.instance.GetGroundHeight(site);
            _report.Add("variants: open spot " + site);
            // A 22 m radius covers the outer circles at ±15 m together with their outermost ground
            // samples at 4.2 m, which reach 19.2 m from the centre.
            int cleared = ClearAround(site, 22f);
            _report.Add("variants: cleared " + cleared + " trees and rocks for the photos");

            // The user's setting is saved, forced on while the pieces are placed, and put back
            // only after the 4 s wait.
            bool wasAuto = Cfg.AutoAlign.Value;
            Cfg.AutoAlign.Value = true;
            List<SundialPiece> circles = new List<SundialPiece>();
            List<SundialPiece> dials = new List<SundialPiece>();
            // Needs at least three styles in StoneStyle.All; the offsets come out as −15, 0 and
            // +15 m along x.
            for (int i = 0; i < 3; i++)
            {
                StoneStyle style = StoneStyle.All[i];
                Vector3 at = site + new Vector3((i - 1) * 15f, 0f, 0f);
                circles.Add(PlaceCircle(at, 0f, style.Suffixed("piece_suncircle")));
                // Each dial sits 6.4 m on the −z side of its circle, between the circle and the
                // player's starting spot.
                dials.Add(PlaceDial(at + new Vector3(0f, 0f, -6.4f), 0f, style.Suffixed("piece_sundial")));
            }
            yield return new WaitForSecondsRealtime(4f);
            Cfg.AutoAlign.Value = wasAuto;
            // The wait ends after 25 s at most, or earlier once every circle that still exists
            // reports ScaleReady; circles that failed to place never hold it up.
            float until = Time.realtimeSinceStartup + 25f;
            while (Time.realtimeSinceStartup < until && circles.Exists(c => c != null && !c.ScaleReady))
            {
                yield return null;
            }
            for (int i = 0; i < 3; i++)
            {
                // A style whose circle could not be placed is skipped here and in every later
                // per-circle loop.
                if (circles[i] == null)
                {
                    continue;
                }
                _report.Add("variant " + StoneStyle.All[i].Id + " ground: " + GroundUnder(circles[i]));
            }

            // A circle built right beside one that has already settled: the ground under both
            // is reported again.
            if (circles[0] != null)
            {
                // Uses the plain template name without a style suffix, 10 m along +z. Each ground
                // sample reaches 4.2 m, so the two sampled areas are 1.6 m apart at their nearest.
                SundialPiece close = PlaceCircle(circles[0].transform.position + new Vector3(0f, 0f, 10f), 0f, "piece_suncircle");
                yield return new WaitForSecondsRealtime(10f);
                _report.Add("neighbour 10 m away: first circle ground now " + GroundUnder(circles[0]) +
                            "; the new one " + (close != null ? GroundUnder(close) : "-"));
                // Taken down so the remaining photographs do not clip into it.
                if (close != null)
                {
                    ZNetScene.instance.Destroy(close.gameObject);
                }
            }

            // Readings, once per tier.
            for (int i = 0; i < 3; i++)
            {
                SundialPiece circle = circles[i], dial = dials[i];

                // A missing piece gives a default reading, which has no shadow, so its State is
                // printed instead of an hour.
                Sky.Reading circleReading = circle != null ? circle.Read() : default;
                Sky.Reading dialReading = dial != null ? dial.Read() : default;
                // Hours use the "00.00" format, so 9.5 prints as "09.50".
                _report.Add($"variant {StoneStyle.All[i].Id}: circle ready {circle?.ScaleReady} reads " +
                            $"{(circleReading.HasShadow ? circleReading.Hours.ToString("00.00") : circleReading.State.ToString())}, " +
                            $"dial reads {(dialReading.HasShadow ? dialReading.Hours.ToString("00.00") : dialReading.State.ToString())}, " +
                            $"hover '{Flat(circle?.GetHoverName())}' / '{Flat(dial?.GetHoverName())}'");
            }

            if (circles[1] != null)
            {
                // Three stones next to each other, and the scale of each.
                yield return StartCoroutine(MainShot("v1_all_three", Overview(circles[1], 180f, 21f, 11f, 0f)));
                yield return StartCoroutine(MainShot("v2_marble", Overview(circles[1], 200f, 10.5f, 5.5f, 0.6f)));
                // The camera is 1.6 m up, 0.6 m along +x and 1.2 m toward −z from the middle
                // circle, and looks at a point 1.2 m up and 4 m toward +z.
                Vector3 closeAt = circles[1].transform.position + Vector3.up * 1.6f + new Vector3(0.6f, 0f, -1.2f);
                Vector3 closeTo = circles[1].transform.position + new Vector3(0f, 1.2f, 4f);
                yield return StartCoroutine(MainShot("v3_marble_numerals", new Pose(closeAt, Quaternion.LookRotation(closeTo - closeAt))));
            }
            if (circles[2] != null)
            {
                yield return StartCoroutine(MainShot("v4_grausten", Overview(circles[2], 200f, 10.5f, 5.5f, 0.6f)));
            }
            if (dials[1] != null)
            {
                yield return StartCoroutine(MainShot("v5_dials", Overview(dials[1], 170f, 4.2f, 1.6f, 0.9f)));
            }

            // The same spot in the afternoon, then evening and morning.
            yield return StartCoroutine(SetSky(15.5f, "Clear"));
            if (circles[1] != null)
            {
                yield return StartCoroutine(MainShot("v6_marble_afternoon", Overview(circles[1], 160f, 12f, 7f, 0.6f)));
            }

            for (int i = 0; i < 3; i++)
            {
                if (circles[i] == null)
                {
                    continue;
                }
                // The sky is set again for every shot, so for each circle the time goes to 16.4
                // and then back to 9.2. Afternoon shots look from yaw 120 and morning shots from
                // 235.
                foreach (float hour in new[] { 16.4f, 9.2f })
                {
                    yield return StartCoroutine(SetSky(hour, "Clear"));
                    float yaw = hour > 12f ? 120f : 235f;
                    yield return StartCoroutine(MainShot($"h{i}_{(hour > 12f ? "evening" : "morning")}",
                                                         Overview(circles[i], yaw, 9.5f, 3.4f, 0.9f)));
                }
            }

            // Two close-in compositions per stone in the morning.
            yield return StartCoroutine(SetSky(8.6f, "Clear"));
            for (int i = 0; i < 3; i++)
            {
                if (circles[i] == null)
                {
                    continue;
                }
                yield return StartCoroutine(MainShot($"hero{i}_a", Overview(circles[i], 205f, 7.2f, 1.9f, 1.1f)));
                yield return StartCoroutine(MainShot($"hero{i}_b", Overview(circles[i], 160f, 8.5f, 4.2f, 0.6f)));
            }

            // Circles and dials are destroyed only after every photograph is taken, and the report
            // is flushed last.
            foreach (SundialPiece circle in circles)
            {
                if (circle != null)
                {
                    ZNetScene.instance.Destroy(circle.gameObject);
                }
            }
            foreach (SundialPiece dial in dials)
            {
                if (dial != null)
                {
                    ZNetScene.instance.Destroy(dial.gameObject);
                }
            }
            Flush();
        }

        /// <summary>
        /// How much of the paving around the circle made it down: samples on three rings around
        /// the piece, counting those where the heightmap is cleared, and the largest height
        /// difference between the ground there and the piece.
        /// </summary>
        private static string GroundUnder(SundialPiece circle)
        {
            // Samples outside any loaded heightmap are left out of both counts, so the total can
            // fall below 48.
            int paved = 0, sampled = 0;
            float worst = 0f;
            // Despite the name, this counter is a bearing: 16 steps of 22.5° go once around the
            // circle, each at three distances, for 48 samples at most.
            for (int ring = 0; ring < 16; ring++)
            {
                foreach (float out_ in new[] { 1.5f, 3f, 4.2f })
                {
                    // Bearing 4 turns forward by 90° onto +x, so at 3 m that sample lies 3 m along
                    // +x from the piece.
                    Vector3 sample = circle.transform.position + Quaternion.Euler(0f, ring * 22.5f, 0f) * Vector3.forward * out_;
                    Heightmap map = Heightmap.FindHeightmap(sample);
                    if (map == null)
                    {
                        continue;
                    }
                    sampled++;
                    if (map.IsCleared(sample))
                    {
                        paved++;
                    }
                    // Records the largest absolute gap between the terrain and the piece's origin
                    // height, whether the ground is above or below.
                    worst = Mathf.Max(worst, Mathf.Abs(ZoneSystem.instance.GetGroundHeight(sample) - circle.transform.position.y));
                }
            }
            // With 40 samples on loaded terrain of which 30 are cleared, the result reads "paved
            // 30/40".
            return string.Format("paved {0}/{1}, max height deviation {2:0.00} m", paved, sampled, worst);
        }

        /// <summary>
        /// Something large and solid in the way — a tree, a location, a building piece, or a rock
        /// or static solid more than 2.5 m across.
        /// </summary>
        private static bool Crowded(Vector3 ground, float radius, int mask)
        {
            // The sphere is centred 2 m above the given ground point; triggers are skipped both by
            // the query and by the check inside.
            foreach (Collider hit in Physics.OverlapSphere(ground + Vector3.up * 2f, radius, mask, QueryTriggerInteraction.Ignore))
            {
                if (hit == null || hit.isTrigger)
                {
                    continue;
                }
                // Trees, locations and WearNTear pieces count at any size. Rocks and static_solid
                // colliders count only when the diagonal of their world bounding box exceeds 2.5
                // m, because the size test binds to the bracketed group.
                if (hit.GetComponentInParent<TreeBase>() != null || hit.GetComponentInParent<Location>() != null ||
                    hit.GetComponentInParent<WearNTear>() != null ||
                    (hit.GetComponentInParent<MineRock>() != null || hit.GetComponentInParent<MineRock5>() != null ||
                     LayerMask.LayerToName(hit.gameObject.layer) == "static_solid") && hit.bounds.size.magnitude > 2.5f)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Takes down trees, logs, destructibles, rocks and pickables within the radius so the
        /// photographs show the structure rather than what the map happened to have on the
        /// square. Building pieces are left standing. Claims ownership first — destroying an
        /// object one does not own leaves it standing.
        /// </summary>
        private static int ClearAround(Vector3 at, float radius)
        {
            // Holds the network objects chosen for removal, so several colliders on one object
            // still lead to one Destroy call.
            HashSet<GameObject> seen = new HashSet<GameObject>();
            foreach (Collider col in Physics.OverlapSphere(at, radius))
            {
                if (col == null)
                {
                    continue;
                }
                ZNetView nv = col.GetComponentInParent<ZNetView>();
                // Colliders without a ZNetView above them are not networked objects and are left
                // alone.
                if (nv == null || seen.Contains(nv.gameObject))
                {
                    continue;
                }
                GameObject go = nv.gameObject;
                bool takeDown =
                    go.GetComponent<TreeBase>() != null || go.GetComponent<TreeLog>() != null ||  // trunks and logs
                    go.GetComponent<Destructible>() != null ||                        // stumps and other destructibles
                    go.GetComponent<MineRock>() != null || go.GetComponent<MineRock5>() != null || // rocks and ore
                    go.GetComponent<Pickable>() != null;                              // sticks, stones and flints
                // Anything that is also a Piece stays, even when it carries one of the components
                // above.
                if (takeDown && go.GetComponent<Piece>() == null)
                {
                    seen.Add(go);
                }
            }
            foreach (GameObject go in seen)
            {
                ZNetView nv = go.GetComponent<ZNetView>();
                // Unowned objects ignore Destroy, so ownership is claimed first.
                if (nv != null && nv.IsValid())
                {
                    // Only objects with a valid view are claimed and destroyed.
                    nv.ClaimOwnership();
                    ZNetScene.instance.Destroy(go);
                }
            }
            // The count is of objects selected, so one whose view was no longer valid is still
            // counted.
            return seen.Count;
        }

        /// <summary>
        /// Rides a karve out to open water, uses the item aboard, photographs it, then goes
        /// ashore and checks it closes.
        /// </summary>
        private IEnumerator RingAtSea(Player p, ItemDrop.ItemData item)
        {
            // The starting spot is kept so the player can be put back there afterwards.
            Vector3 land = p.transform.position;

            // A ring of probes rather than a walk: at any one radius some bearings face land,
            // while another may have water.
            Vector3 sea = Vector3.zero;
            bool found = false;
            // Radii run from 30 m to 390 m in 10 m steps, and each radius tries 24 bearings 15°
            // apart, starting along +x. The nearest radius with any deep water wins.
            for (float radius = 30f; radius < 400f && !found; radius += 10f)
            {
                for (int bearing = 0; bearing < 24 && !found; bearing++)
                {
                    float angle = bearing * Mathf.PI * 2f / 24f;
                    Vector3 p2 = new Vector3(land.x + Mathf.Cos(angle) * radius, 0f, land.z + Mathf.Sin(angle) * radius);
                    // Deep means at least 4 m below the water level; with water at 30 m, ground at
                    // 25 m qualifies but ground at 27 m does not.
                    if (ZoneSystem.instance.GetGroundHeight(p2) < ZoneSystem.instance.m_waterLevel - 4f)
                    {
                        sea = p2;
                        found = true;
                    }
                }
            }
            if (!found)
            {
                _report.Add("ring at sea: no sea found");
                yield break;
            }
            GameObject karvePrefab = ZNetScene.instance.GetPrefab("Karve");
            if (karvePrefab == null)
            {
                _report.Add("ring at sea: no Karve");
                yield break;
            }
            // The local player goes out there first, so that area is loaded before the karve
            // is spawned.
            sea.y = ZoneSystem.instance.m_waterLevel;
            // The player is placed 3 m above the water surface at that spot.
            p.transform.position = sea + Vector3.up * 3f;
            if (p.m_body != null)
            {
                p.m_body.position = p.transform.position;
            }
            yield return new WaitForSecondsRealtime(3f);

            // The karve is created at the water surface; the test assumes the prefab carries a
            // Ship component.
            Ship ship = UnityEngine.Object.Instantiate(karvePrefab, sea, Quaternion.identity).GetComponent<Ship>();
            yield return new WaitForSecondsRealtime(2f);
            // Aboard and settled before the ring is opened.
            Vector3 b = ship.transform.position + Vector3.up * 1.2f;
            // The player is set 1.2 m above the ship's origin so that they land on the deck.
            p.transform.position = b;
            if (p.m_body != null)
            {
                p.m_body.position = b;
            }
            yield return new WaitForSecondsRealtime(2f);

            yield return StartCoroutine(SetSky(10f, "Clear"));
            // The item is used only after the sky is set and the player has been aboard for two
            // seconds.
            p.UseItem(p.GetInventory(), item, true);
            yield return new WaitForSecondsRealtime(0.5f);
            RingDialView view = RingDialView.Instance;
            // Reports whether the ship counts the player as aboard, whether it is the local ship,
            // and whether the ring view opened.
            _report.Add($"ring at sea: aboard {ship.IsPlayerInBoat(p)}, local ship " +
                        $"{Ship.GetLocalShip() == ship}, open {view != null && view.IsOpen}");
            // Let the boat move a little and take the shot while it is under way.
            Vector3 start = ship.transform.position;
            // For six seconds the velocity is set to 4 m/s along the bow on every physics step,
            // then four and a half more seconds pass before the distance moved is measured.
            float until = Time.realtimeSinceStartup + 6f;
            while (Time.realtimeSinceStartup < until)
            {
                if (ship.m_body != null)
                {
                    ship.m_body.linearVelocity = ship.transform.forward * 4f;
                }
                yield return new WaitForFixedUpdate();
            }
            yield return new WaitForSecondsRealtime(4.5f);
            _report.Add($"ring at sea: ship moved {Vector3.Distance(start, ship.transform.position):0.0} m, " +
                        $"still open {view != null && view.IsOpen} | {view?.Line1} | {view?.Line2}");
            // The photograph is taken only while the view is still open.
            if (view != null && view.IsOpen)
            {
                yield return StartCoroutine(Shot("r6_ring_at_sea"));
            }

            // Ashore it must close.
            Vector3 ashore = land;
            // The player goes back to the original x and z, 0.2 m above the ground there.
            ashore.y = ZoneSystem.instance.GetGroundHeight(ashore) + 0.2f;
            p.transform.position = ashore;
            if (p.m_body != null)
            {
                p.m_body.position = ashore;
            }
            yield return new WaitForSecondsRealtime(1.5f);
            // A missing view is reported as not closed.
            _report.Add($"ring at sea: closed after going ashore {view != null && !view.IsOpen}");
            if (view != null && view.IsOpen)
            {
                // Using the item again is what is relied on to shut the view when it stayed open
                // ashore, before the ship is removed.
                p.UseItem(p.GetInventory(), item, true);
            }
            // The karve is destroyed here so it does not remain at sea after the test.
            ZNetScene.instance.Destroy(ship.gameObject);
            yield return new WaitForSecondsRealtime(1f);
        }
    }
}
