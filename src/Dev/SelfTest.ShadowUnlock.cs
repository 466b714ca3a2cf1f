/*
 * Runs two in-game self-test coroutines for the sundial pieces and reports each result through
 * Check and Note. ShadowScene spawns a sundial, frees it from its own update, and captures a
 * top-down view at several hours. For each hour it varies only the drawn shadow, the build
 * highlight or a real cast shadow, then compares the captures inside the drawn shadow's outline
 * against per-time-of-day bounds. UnlockScene walks a character from knowing nothing to knowing
 * every piece and the ring dial recipe. It then flips each config switch in turn, waiting a frame
 * after each so the hammer list or recipe can catch up.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Sundial.Visual;
using UnityEngine;
using UnityEngine.Rendering;

namespace Sundial.Dev
{
    public partial class SelfTest : MonoBehaviour
    {
        #region shadow

        // Whether the shadow the model draws on its plate reads like a shadow. Each hour the plate is captured
        // looking down on it with the drawn shadow off, at full strength, at half strength, under the hammer's
        // highlight with and without it, and under the game's own shadow from a slab held over the plate. The
        // captures are compared inside the outline of the drawn shadow.
        private IEnumerator ShadowScene()
        {
            var player = Player.m_localPlayer;
            yield return Run(SetSky(10f, "Clear"));
            yield return Wait(2f);

            // The spot is read from the _spot field only after FindSpot has run to completion, so
            // it must be copied before any later FindSpot call.
            yield return Run(FindSpot(24f, 45f));
            var spot = _spot;
            // The dial hangs 45 units above the spot with rotation 0; if spawning fails or the
            // object has no SundialPiece, the scene ends without a single check.
            Sundial.Gameplay.SundialPiece made = Spawn("piece_sundial",
                spot + Vector3.up * 45f, 0f)?.GetComponent<Sundial.Gameplay.SundialPiece>();
            if (made == null) yield break;
            made.GetComponent<WearNTear>().enabled = false;
            // The player stands 7 units toward negative z from the spot, lifted 0.2 above the
            // ground there.
            Warp(player, Ground(spot + new Vector3(0f, 0f, -7f)) + Vector3.up * 0.2f);

            var clutter = ClutterSystem.instance;
            // Clutter is turned off here and back on only at the very end, after the hour loop.
            if (clutter != null)
            {
                clutter.enabled = false;
                clutter.ClearAll();
            }
            yield return Wait(3f);

            // A direct cast: a Model that is not a SundialModel throws here instead of giving
            // null.
            var model = (SundialModel)made.Model;
            var wear = made.GetComponent<WearNTear>();
            MeshRenderer shadowQuad = model.ShadowRenderer;
            MeshRenderer gnomon = model.Plate.Find("gnomon").GetComponent<MeshRenderer>();
            MeshFilter shadowMesh = shadowQuad.GetComponent<MeshFilter>();

            // The true argument includes inactive children, so the materials of all three named
            // parts are dumped even if hidden.
            foreach (Renderer surface in made.GetComponentsInChildren<Renderer>(true))
                if (surface.name == "face" || surface.name == "shadow" || surface.name == "gnomon")
                    DumpMaterial(surface.sharedMaterial, Note);

            // Morning and midday, the afternoon and the sinking sun, then night.
            float[] hours = { 10.0f, 12.5f, 16f, 17.25f, 1.25f };

            foreach (float at in hours)
            {
                // Each capture stays null unless its Grab callback fills it, and all of them are
                // reset for every hour.
                Color32[] off = null, full = null, half = null, lit = null, litOff = null, real = null;
                int w = 0, h = 0;
                bool glow = false;

                yield return Run(SetSky(at, "Clear"));
                yield return Wait(4f);
                // The hour times 100, padded to four digits: 10 gives "1000", 17.25 gives "1725",
                // 1.25 gives "0125".
                string label = ((int)(at * 100f)).ToString("0000");

                // Looking down at the plate with the sky behind it.
                Pose pose = TopView(made);
                HoldCamera(pose, 60f);
                yield return Wait(1.5f);

                float alpha = model.ShadowAlpha;
                var reading = made.Read();
                // The light's elevation is asin of minus its forward y: a forward y of -0.5 logs
                // 30 degrees up.
                Note($"shadow {label}: reading {reading.State} moon {reading.ByMoon}, strength {alpha:0.000}, light {Env.m_dirLight.intensity:0.00}, shadow strength {Env.m_dirLight.shadowStrength:0.00}, light from {Mathf.Asin(-Env.m_dirLight.transform.forward.y) * Mathf.Rad2Deg:0} deg up, colour {Env.m_dirLight.color}, ambient {RenderSettings.ambientLight}");
                // This capture only records the frame size; w and h are needed by ShadowOutline
                // and every Compare below.
                yield return Run(Grab("sh_" + label + "_seen", (pixels, width, height) => { w = width; h = height; }));

                // No visible drawn shadow counts as a failure; made and gnomon are still enabled
                // at this point, so only the camera needs releasing.
                if (alpha <= 0.01f)
                {
                    Check(false, $"shadow {label}: no drawn shadow to measure ({reading.State})");
                    ReleaseCamera();
                    continue;
                }

                // The piece's own update is stopped and the gnomon hidden, so only the drawn shadow changes
                // between the captures.
                made.enabled = false;
                gnomon.enabled = false;
                // The sun vector points from the plate toward the light, the opposite of the
                // light's forward.
                Vector3 sun = -Env.m_dirLight.transform.forward;
                // The shadow is placed for this sun before the outline is taken, so the outline
                // matches the mesh in every later capture.
                model.UpdateShadow(sun, alpha);
                bool[] outline = ShadowOutline(Utils.GetMainCamera(), shadowMesh, w, h, 4);
                shadowQuad.enabled = false;
                yield return Run(Grab("sh_" + label + "_off", (pixels, width, height) => off = pixels));

                model.UpdateShadow(sun, alpha);
                yield return Run(Grab("sh_" + label + "_full", (pixels, width, height) => full = pixels));

                // Half strength tests that the fade is gradual rather than on or off.
                model.UpdateShadow(sun, alpha * 0.5f);
                yield return Run(Grab("sh_" + label + "_half", (pixels, width, height) => half = pixels));

                // The same under the hammer's highlight.
                glow = true;
                // KeepLit is handed a lambda over glow, not its value, so setting glow false below
                // is what ends the highlight; the 0.8 second wait lets it fade before the next
                // capture.
                StartCoroutine(KeepLit(wear, () => glow));
                model.UpdateShadow(sun, alpha);
                yield return Run(Grab("sh_" + label + "_lit", (pixels, width, height) => lit = pixels));

                // With the highlight still on but the shadow hidden, this is the highlighted
                // baseline for the hammer comparison.
                shadowQuad.enabled = false;
                yield return Run(Grab("sh_" + label + "_litoff", (pixels, width, height) => litOff = pixels));
                glow = false;
                yield return Wait(0.8f);

                // The game's own shadow, cast by a slab between the sun and the plate that draws nothing else.
                var blocker = GameObject.CreatePrimitive(PrimitiveType.Cube);
                // The collider is removed at once so the slab only renders.
                DestroyImmediate(blocker.GetComponent<Collider>());
                // LookRotation turns the slab's local z toward the sun, so the 0.05 thin axis lies
                // along the sun direction and the 1.6 square face blocks it, 1.4 units out from
                // the plate.
                blocker.transform.SetPositionAndRotation(model.Plate.position + sun * 1.4f, Quaternion.LookRotation(sun));
                blocker.transform.localScale = new Vector3(1.6f, 1.6f, 0.05f);
                MeshRenderer blockerRenderer = blocker.GetComponent<MeshRenderer>();
                blockerRenderer.sharedMaterial = Mats.Stone;
                // ShadowsOnly makes the slab cast a shadow without being drawn in the capture.
                blockerRenderer.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
                yield return Run(Grab("sh_" + label + "_game", (pixels, width, height) => real = pixels));
                Destroy(blocker);

                // Each Compare takes the baseline first and the shaded capture second, measured
                // only where the outline is true.
                ShadowPixels shown = Compare(off, full, outline, w, h);
                ShadowPixels halved = Compare(off, half, outline, w, h);
                ShadowPixels hammer = Compare(litOff, lit, outline, w, h);
                ShadowPixels own = Compare(off, real, outline, w, h);
                Note($"shadow {label} full: {shown} over {shown.Pixels} px");
                Note($"shadow {label} half: {halved}");
                Note($"shadow {label} hammer: {hammer}");
                Note($"shadow {label} the game's own: {own}");

                // Bands by hour: 10 and 12.5 are day, 16 and 17.25 dusk, 1.25 falls to night.
                bool day = at > 6f && at < 15f;
                bool dusk = at >= 15f && at < 18f;
                // The engraving test passes lines either when there are few to begin with (LineOff
                // under 4) or when a quarter survive: LineOff 10 needs LineWith of at least 2.5.
                Check(shown.Pixels > 1500 && shown.Corr >= 0.7 && (shown.LineOff < 4d || shown.LineWith >= 0.25 * shown.LineOff),
                    $"shadow {label}: the engraving shows through (likeness {shown.Corr:0.00}, lines {shown.LineWith:0.0} of {shown.LineOff:0.0})");
                if (day)
                {
                    // Only 0.03 darker than the real shadow is allowed: a game ratio of 0.50 needs
                    // the drawn one at 0.47 or lighter.
                    Check(shown.Ratio <= 0.75 && shown.Ratio >= own.Ratio - 0.03,
                        $"shadow {label}: it darkens like a shadow, no darker than the game's own ({shown.Ratio:0.00} of the light, the game's own {own.Ratio:0.00})");
                    // Half strength must land in the middle 70% of the full range: Off 100 and
                    // With 40 give a gap of 60, so halved.With must be above 49 and at least 9
                    // below halved.Off.
                    Check(halved.With > shown.With + 0.15 * (shown.Off - shown.With) && halved.With < halved.Off - 0.15 * (shown.Off - shown.With),
                        $"shadow {label}: half faded in is half way ({shown.With:0.0} < {halved.With:0.0} < {halved.Off:0.0})");
                }
                else if (dusk)
                {
                    // At dusk the bounds are fixed and ignore the game's own shadow.
                    Check(shown.Ratio <= 0.9 && shown.Ratio >= 0.4,
                        $"shadow {label}: fainter as the sun sinks, no black wedge ({shown.Ratio:0.00} of the light, the game's own {own.Ratio:0.00})");
                }
                else
                {
                    Check(shown.Ratio <= 0.9 && shown.Ratio >= own.Ratio - 0.03,
                        $"shadow {label}: by night no black patch, no darker than the game's own ({shown.Ratio:0.00} of the light, the game's own {own.Ratio:0.00})");
                }
                // The highlight may change brightness by less than 0.15 of the ratio and must keep
                // the same pattern.
                Check(hammer.Corr >= 0.7 && Math.Abs(hammer.Ratio - shown.Ratio) < 0.15,
                    $"shadow {label}: the same under the hammer highlight ({hammer.Ratio:0.00} and {shown.Ratio:0.00}, likeness {hammer.Corr:0.00})");

                gnomon.enabled = true;
                made.enabled = true;
                ReleaseCamera();
            }

            // Repeats the per-hour restore, so the piece, gnomon and camera end up back whichever
            // way the last hour left the loop.
            gnomon.enabled = true;
            made.enabled = true;
            ReleaseCamera();
            if (clutter != null) clutter.enabled = true;
        }
        #endregion

        #region unlock

        // The pieces are learned the way any piece is: a new character knows none of them, and each one becomes known
        // once its materials and its station are.
        private IEnumerator UnlockScene()
        {
            Player player = Player.m_localPlayer;

            // Known matches the piece's m_name token, while InHammer below matches the prefab
            // name.
            bool Known(string name) => player.m_knownRecipes.Contains(PieceOf(name).m_name);
            // With no build piece list at all, every piece counts as missing from the hammer.
            bool InHammer(string name) => player.m_buildPieces != null
                && player.m_buildPieces.m_availablePieces.Any(category => category.Any(piece => piece != null && piece.name == name));

            Hammer(player);
            player.UpdateKnownRecipesList();

            List<string> knows = AllPieces.Where(Known).ToList();
            Check(knows.Count == 0, $"unlock: a new character knows none of the pieces{(knows.Count > 0 ? $" (knows {string.Join(" ", knows)})" : "")}");

            // GetItemPrefab returning null throws here rather than failing a check.
            Recipe ringRecipe = ObjectDB.instance.GetRecipe(
                ObjectDB.instance.GetItemPrefab("Sundial_RingDial").GetComponent<ItemDrop>().m_itemData);
            Check(ringRecipe != null && !player.m_knownRecipes.Contains("$item_sundial_ring"),
                "unlock: nor the ring dial");

            // The materials alone are made known first, so a piece that shows up now would not need its station.
            foreach (string name in AllPieces)
            {
                Piece piece = PieceOf(name);
                foreach (Piece.Requirement requirement in piece.m_resources)
                    player.AddKnownItem(requirement.m_resItem.m_itemData);
                player.UpdateKnownRecipesList();

                // The check runs only when the station is absent or not yet known, since otherwise
                // the piece may rightly show up; a missing station prints an empty name.
                if (piece.m_craftingStation == null || !player.m_knownStations.ContainsKey(piece.m_craftingStation.m_name))
                    Check(!Known(name), $"unlock: {name} stays hidden with the materials but without {piece.m_craftingStation?.name}");
            }
            foreach (string name in AllPieces)
            {
                Piece piece = PieceOf(name);
                // The station is matched by prefab name, not by its m_name token.
                Check(piece.m_craftingStation != null && piece.m_craftingStation.name == "piece_stonecutter",
                    $"unlock: {name} is built at the stonecutter ({piece.m_craftingStation?.name})");

                Learn(player, piece);
                Check(Known(name),
                    $"unlock: {name} known once all materials and the station are ({string.Join(",", piece.m_resources.Select(r => $"{r.m_resItem.name}×{r.m_amount}"))})");
            }

            if (ringRecipe != null)
            {
                // The ring dial is a recipe, learned from its station and its materials.
                if (ringRecipe.m_craftingStation != null)
                    player.m_knownStations[ringRecipe.m_craftingStation.m_name] = 1;
                foreach (Piece.Requirement requirement in ringRecipe.m_resources)
                    player.AddKnownItem(requirement.m_resItem.m_itemData);
                player.UpdateKnownRecipesList();
                Check(player.m_knownRecipes.Contains("$item_sundial_ring"), "unlock: the ring dial's recipe once bronze and the forge are known");
            }

            // Once known, every piece shows in the hammer.
            ItemDrop.ItemData recheck = Hammer(player);
            player.EquipItem(recheck, true);
            yield return Wait(0.8f);
            player.UpdateAvailablePiecesList();
            Check(AllPieces.All(InHammer), $"unlock: all six pieces are in the hammer: {string.Join(" ", AllPieces.Where(name => !InHammer(name)))}");

            // The style switches each pull their pieces out of the hammer on their own, and leave the others in.
            Cfg.EnableBlackMarble.Value = false;
            // One frame lets the setting change reach the hammer before it is checked.
            yield return null;
            // Plain piece_suncircle must remain, proving the marble switch removes only marble
            // variants.
            Check(!InHammer(StoneStyle.BlackMarble.Suffixed("piece_sundial"))
                && !InHammer(StoneStyle.BlackMarble.Suffixed("piece_suncircle")) && InHammer("piece_suncircle"),
                "switch: BlackMarble off takes the marble pieces out of the hammer, only those");
            Cfg.EnableBlackMarble.Value = true;
            // Each switch is restored before the next is turned off, so every check sees exactly
            // one switch off.
            Cfg.EnableSunCircle.Value = false;
            yield return null;
            Check(!InHammer("piece_suncircle") && InHammer("piece_sundial"),
                "switch: SunCircle off takes the circles out");
            Cfg.EnableSunCircle.Value = true;
            Cfg.EnableGrausten.Value = false;
            yield return null;
            Check(!InHammer(StoneStyle.Grausten.Suffixed("piece_sundial")),
                "switch: Grausten off takes grausten out");
            Cfg.EnableGrausten.Value = true;
            yield return null;
            Check(AllPieces.All(InHammer), "switch: all back on");

            // The ring dial's switch turns its recipe off and on again.
            Cfg.EnableRingDial.Value = false;
            yield return null;
            Check(ringRecipe != null && !ringRecipe.m_enabled, "switch: RingDial off disables the recipe");
            Cfg.EnableRingDial.Value = true;
            yield return null;
            Check(ringRecipe != null && ringRecipe.m_enabled, "switch: RingDial on again");
        }

        #endregion
    }
}
