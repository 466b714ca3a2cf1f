/*
 * Runs as a coroutine in a clear-sky scene at a spot found at run time. It spawns each sundial
 * piece in turn, damages it twice and repairs it with the hammer through the player's own hover
 * and repair calls, checking at each stage which wear object is active and which stone materials
 * show. It then turns ground levelling off and places dials on bare ground, stone and wood floors
 * and a raised floor, with vanilla pillars beside them. After the pieces settle, it reports each
 * one's support, health and floor count. Only placements marked must-stand can fail a check; the
 * others are logged as notes.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Sundial.Gameplay;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Sundial.Dev;

public partial class SelfTest : MonoBehaviour
{
	private IEnumerator WearScene()
	{
		Player player = Player.m_localPlayer;
		// Run waits for the nested coroutine to finish, so the sky is set before FindSpot runs and
		// FindSpot has written _spot before it is copied below.
		yield return Run(SetSky(11f, "Clear"));
		yield return Run(FindSpot(24f, 45f));
		Vector3 spot = _spot;
		Spawn("piece_stonecutter", Ground(spot + new Vector3(0f, 0f, -15f)));

		var pieces = AllPieces;
		for (int i = 0; i < pieces.Length; i++)
		{
			GameObject wear = Spawn(pieces[i], spot);
			if (wear == null)
			{
				continue;
			}
			// Circle pieces get 5 s to settle before the checks and the others 1.5 s.
			yield return Wait(pieces[i].Contains("circle") ? 5f : 1.5f);
			SundialPiece disc = wear.GetComponent<SundialPiece>();
			WearNTear nt = wear.GetComponent<WearNTear>();
			// The new, worn and broken objects must be three distinct objects, and the snow and
			// wet effects must be unset.
			Check(nt.m_new != nt.m_worn && nt.m_worn != nt.m_broken && nt.m_new != nt.m_broken
				  && nt.m_snow == null && nt.m_wet == null,
				"wear: " + pieces[i] + " has three states of its own and none of the pillar's effects");
			string fresh = StoneMats(disc);
			Check(nt.m_new.activeSelf && !fresh.Contains("_wear"), "wear: " + pieces[i] + " whole: " + fresh);
			// Only these two pieces are photographed; every piece still gets the wear and repair
			// checks.
			bool shoot = pieces[i] == "piece_sundial" || pieces[i] == "piece_suncircle";
			Pose pose = pieces[i].Contains("circle")
				? Overview(disc, 200f, 11f, 5.5f, 0.6f) : SideView(disc, 200f, 1.6f, 1.5f);
			if (player.GetRightItem() != null)
			{
				player.UnequipItem(player.GetRightItem(), true);
			}
			Warp(player, Ground(spot + new Vector3(0f, 0f, -14f)) + Vector3.up * 0.2f);
			yield return Wait(0.8f);
			if (shoot)
			{
				yield return Run(MainShot("w_" + pieces[i] + "_0", pose));
			}
			// Each call removes 40 % of m_health, so health goes 100 → 60 → 20 %, which is where
			// the worn and broken checks expect the state to change.
			nt.ApplyDamage(nt.m_health * 0.4f, null); // 60 %
			yield return Wait(0.6f);
			string worn = StoneMats(disc);
			// The worn stage must switch the new object off and show a material whose name
			// contains _wear1; the broken stage below looks for _wear2.
			Check(nt.m_worn.activeSelf && !nt.m_new.activeSelf && worn.Contains("_wear1"),
				"wear: " + pieces[i] + " worn at 60 %: " + worn);
			if (shoot)
			{
				yield return Run(MainShot("w_" + pieces[i] + "_1", pose));
			}
			nt.ApplyDamage(nt.m_health * 0.4f, null); // 20 %
			yield return Wait(0.6f);
			string broken = StoneMats(disc);
			Check(nt.m_broken.activeSelf && broken.Contains("_wear2"),
				"wear: " + pieces[i] + " broken at 20 %: " + broken);
			if (shoot)
			{
				yield return Run(MainShot("w_" + pieces[i] + "_2", pose));
			}

			// The hammer, as the game's own checks see it: the piece is hovered, the item equipped,
			// the player in reach and building (Player.UpdateWearNTearHover, Player.Repair). A repair
			// that none of them pass on the way is how a wearing thing stops being fixable.
			ItemDrop.ItemData hammer = Hammer(player);
			if (player.GetRightItem() != hammer)
			{
				player.EquipItem(hammer, true);
			}
			// The aim point and the warp distance depend on the piece: circles are aimed 2.6 m in
			// front and 0.15 m up from 5.8 m back, other pieces about 1.07 m up from 2.4 m back.
			Vector3 hover = wear.transform.position + (pieces[i].Contains("circle")
				? new Vector3(0f, 0.15f, -2.6f)
				: new Vector3(0f, 1.0727501f, -0.2f));
			Warp(player, Ground(wear.transform.position + Vector3.back * (pieces[i].Contains("circle") ? 5.8f : 2.4f))
				+ Vector3.up * 0.15f);
			yield return Wait(1.1f);
			// The look is set again after one frame has run, so the aim holds when
			// UpdateWearNTearHover picks the hovered piece that Repair is given.
			Look(player, hover);
			yield return null;
			Look(player, hover);
			player.UpdateWearNTearHover();
			var hovered = player.GetHoveringPiece();
			player.Repair(hammer, hovered);
			yield return Wait(0.8f);
			string mended = StoneMats(disc);
			// The repair passes only if the game hovered this very piece, health is back above 99
			// % and the whole state shows with no wear material.
			Check(hovered == wear.GetComponent<Piece>() && nt.GetHealthPercentage() > 0.99f
				  && nt.m_new.activeSelf && !mended.Contains("_wear"),
				string.Format("wear: {0} repaired with the hammer (hovered {1}, {2:0} %, {3})",
					pieces[i], hovered?.name, nt.GetHealthPercentage() * 100f, mended));
			GameCamera.instance.enabled = true;
			Remove(wear);
			yield return Wait(0.5f);
		}

		// Support: dials on the bare ground, on stone and wood floors and on a raised floor,
		// with vanilla pillars beside them for comparison.
		var placed = new List<(string What, GameObject Piece, bool MustStand)>();
		// The setting is saved and switched off so the dials are placed without levelling the
		// ground; it is put back only when the coroutine reaches its end.
		bool levelGround = Cfg.LevelGround.Value;
		Cfg.LevelGround.Value = false;
		Vector3 north = spot + new Vector3(0f, 0f, 14f);
		Warp(player, Ground(spot) + Vector3.up * 0.3f);
		yield return Wait(1f);
		placed.Add(("sundial on the ground", Spawn("piece_sundial", Ground(spot + new Vector3(-4f, 0f, 3f))), true));
		placed.Add(("circle on the ground", Spawn("piece_suncircle", Ground(spot + new Vector3(-22f, 0f, 4f))), true));
		float stoneTop = 0f;
		float woodTop = 0f;
		float bigStoneTop = 0f;
		float bigWoodTop = 0f;
		Vector3 stoneSpot = Ground(spot + new Vector3(4f, 0f, 3f));
		Vector3 woodSpot = Ground(spot + new Vector3(10f, 0f, 3f));
		Vector3 bigStoneSpot = Ground(spot + new Vector3(24f, 0f, 4f));
		Vector3 bigWoodSpot = Ground(north + new Vector3(0f, 0f, 14f));
		// Each Floor call builds a floor and hands its top height to the lambda. The locals it
		// writes are read by the spawns below, so these calls must finish first; 2 and 6 are the
		// size arguments.
		yield return Run(Floor("stone_floor_2x2", stoneSpot, 2, top => stoneTop = top));
		yield return Run(Floor("wood_floor", woodSpot, 2, top => woodTop = top));
		yield return Run(Floor("stone_floor_2x2", bigStoneSpot, 6, top => bigStoneTop = top));
		yield return Run(Floor("wood_floor", bigWoodSpot, 6, top => bigWoodTop = top));
		placed.Add(("sundial on a stone floor, where four tiles meet",
			Spawn("piece_sundial", new Vector3(stoneSpot.x, stoneTop, stoneSpot.z)), true));

		float midTop = 0f;
		// FlatPatch is given every position already used, and the area around the result is
		// cleared before the floor is built on it.
		Vector3 midSpot = FlatPatch(spot, 3.5f, new[]
		{
			stoneSpot, woodSpot, bigStoneSpot, bigWoodSpot, spot,
			spot + new Vector3(-4f, 0f, 3f), spot + new Vector3(-22f, 0f, 4f), spot + new Vector3(-6f, 0f, -6f),
			spot + new Vector3(4f, 0f, -6f), spot + new Vector3(10f, 0f, -6f)
		});
		ClearAround(midSpot, 5f);
		yield return Wait(0.5f);
		yield return Run(Floor("stone_floor_2x2", midSpot, 3, top => midTop = top));
		placed.Add(("sundial in the middle of a stone floor tile",
			Spawn("piece_sundial", new Vector3(midSpot.x, midTop, midSpot.z)), true));
		placed.Add(("sundial on a wood floor on the ground",
			Spawn("piece_sundial", new Vector3(woodSpot.x, woodTop, woodSpot.z)), false));
		placed.Add(("circle on a stone floor",
			Spawn("piece_suncircle", new Vector3(bigStoneSpot.x, bigStoneTop, bigStoneSpot.z)), true));
		placed.Add(("circle on a wood floor on the ground",
			Spawn("piece_suncircle", new Vector3(bigWoodSpot.x, bigWoodTop, bigWoodSpot.z)), false));

		// The raised floor stands on four poles at ±1 m corners, centred 1 m up. The floor goes at
		// 2.05 m and the dial at 2.15 m above that ground point.
		Vector3 raised = Ground(spot + new Vector3(-6f, 0f, -6f));
		foreach (Vector3 corner in new[]
		{
			new Vector3(-1f, 0f, -1f), new Vector3(1f, 0f, -1f), new Vector3(-1f, 0f, 1f), new Vector3(1f, 0f, 1f)
		})
		{
			Spawn("wood_pole2", raised + corner + Vector3.up * 1f);
		}
		Spawn("wood_floor", raised + Vector3.up * 2.05f);
		yield return Wait(1f);
		placed.Add(("sundial on a raised wood floor", Spawn("piece_sundial", raised + Vector3.up * 2.15f), false));

		float twinStone = 0f;
		float twinWood = 0f;
		Vector3 twinStoneSpot = Ground(spot + new Vector3(4f, 0f, -6f));
		Vector3 twinWoodSpot = Ground(spot + new Vector3(10f, 0f, -6f));
		yield return Run(Floor("stone_floor_2x2", twinStoneSpot, 2, top => twinStone = top));
		yield return Run(Floor("wood_floor", twinWoodSpot, 2, top => twinWood = top));
		// Both pillars start 1 m above their floor's top.
		placed.Add(("vanilla stone pillar on a stone floor",
			Spawn("stone_pillar", new Vector3(twinStoneSpot.x, twinStone + 1f, twinStoneSpot.z)), false));
		placed.Add(("vanilla stone pillar on a wood floor on the ground",
			Spawn("stone_pillar", new Vector3(twinWoodSpot.x, twinWood + 1f, twinWoodSpot.z)), false));

		// Feet and floor counts are taken before settling so they can be compared afterwards. A
		// piece that failed to spawn gets Vector3.zero.
		List<Vector3> feet = placed.Select(p => p.Piece != null ? p.Piece.transform.position : Vector3.zero).ToList();
		List<int> floorsBefore = feet.Select(FloorsNear).ToList();
		// The wait ends after 45 s of game time or 80 s of real time, whichever comes first, so
		// slowed game time cannot stall the test.
		float deadline = Time.realtimeSinceStartup + 80f;
		float settleStart = Time.time;
		while (Time.realtimeSinceStartup < deadline && Time.time - settleStart < 45f)
		{
			yield return Wait(1f);
		}
		for (int i = 0; i < placed.Count; i++)
		{
			var (what, piece, mustStand) = placed[i];
			// A destroyed piece compares equal to null in Unity, which is read as "broke".
			WearNTear support = piece != null ? piece.GetComponent<WearNTear>() : null;
			string state = support == null
				? "broke"
				: string.Format("stands, support {0:0} (needs {1:0}), health {2:0} %",
					support.m_support, support.GetMinSupport(), support.GetHealthPercentage() * 100f);
			// The height over the terrain uses the foot recorded before settling, not the piece's
			// final position.
			state += string.Format("; floor pieces under it {0} -> {1}, foot {2:0.00} m over the terrain",
				floorsBefore[i], FloorsNear(feet[i]), feet[i].y - ZoneSystem.instance.GetGroundHeight(feet[i]));
			if (mustStand)
			{
				Check(support != null, "support: " + what + " " + state);
			}
			else
			{
				Note("support (info): " + what + " " + state);
			}
		}
		Cfg.LevelGround.Value = levelGround;
	}
}
