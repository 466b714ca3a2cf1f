/*
 * Checks the pure rules without the game's scenes: how recipe strings are parsed, and that a bad
 * recipe or station changes nothing. Also covered are which old station values migrate, how the
 * ground plan picks a radius and names what blocked it, when two shadow marks are accepted, and
 * that the ring's altitude sums turn back into the same hour.
 */
using System.Collections.Generic;
using System.Linq;
using Sundial.Core;
using Xunit;

namespace Sundial.Tests
{
    public class RuleTests
    {
        public RuleTests() { Host.Boot(); }

        [Fact]
        public void BadRecipeEntriesAreDroppedAndAnUnusableRecipeOrStationKeepsThePiecesOwn()
        {
            // Only "Wood:5" survives. A zero amount, a missing amount, an extra field, an empty
            // name and a non-number are each dropped, and both ";" and "," separate entries.
            var reqs = Pieces.ParseRecipe("Wood:5; Stone:0,Flint, Bronze:1:2 ,:3,Grausten:x");
            Assert.Equal("Wood:5", string.Join(",", reqs.Select(r => r.Item + ":" + r.Amount)));
            // A recipe of only spaces gives an empty list.
            Assert.Empty(Pieces.ParseRecipe("  "));

            var piece = ZNetScene.instance.GetPrefab("piece_sundial").GetComponent<Piece>();
            var before = piece.m_resources;
            var station = piece.m_craftingStation;
            // An unknown item and an unknown station are not applied. The piece keeps the very
            // same resource array and station object.
            Cfg.Recipe.Value = "Nothing:2";
            Cfg.Station.Value = "piece_nowhere";
            try
            {
                Assert.Same(before, piece.m_resources);
                Assert.Same(station, piece.m_craftingStation);
            }
            finally
            {
                Cfg.Recipe.Value = (string)Cfg.Recipe.DefaultValue;
                Cfg.Station.Value = (string)Cfg.Station.DefaultValue;
            }
        }

        [Fact]
        public void OnlyAnOldWorkbenchStationMigrates()
        {
            // Spaces are trimmed, and a workbench under version 2 becomes the stonecutter.
            Assert.Equal(ConfigMigration.Stonecutter, ConfigMigration.Station(" piece_workbench ", 0));
            // At version 2 the workbench is left as it is. Other stations and null pass through
            // unchanged.
            Assert.Equal(ConfigMigration.Workbench, ConfigMigration.Station(ConfigMigration.Workbench, 2));
            Assert.Equal("forge", ConfigMigration.Station("forge", 1));
            Assert.Null(ConfigMigration.Station(null, 1));
        }

        [Fact]
        public void GroundPlanFallsBackToASmallerRadiusAndNamesWhatHeldItBack()
        {
            var radii = new[] { 6.0, 4.0 };
            // A building 5 m off blocks 6 m; a neighbour at about the same level never blocks.
            var near = new List<GroundPlan.Neighbour> { new GroundPlan.Neighbour(5, -0.5) };
            // With a building 5 m off, the plan settles on level 1 without smoothing and gives
            // Building as the reason.
            var plan = GroundPlan.Choose(radii, 4, 8, 1, near, 5, null);
            Assert.Equal(1, plan.Level);
            Assert.False(plan.Smooth);
            Assert.Equal(GroundPlan.Blocker.Building, plan.Why);

            // A raised neighbour blocks the level; a ward refusing past 5 m stops only the smooth.
            var raised = new List<GroundPlan.Neighbour> { new GroundPlan.Neighbour(8, 1) };
            // With one radius and a neighbour 1 m higher, the level comes out as -1.
            Assert.Equal(-1, GroundPlan.Choose(new[] { 6.0 }, 4, 8, 2, raised, 100, null).Level);
            // A ward check that allows only up to 5 m still gives level 1, but names the ward as
            // the blocker.
            plan = GroundPlan.Choose(radii, 4, 8, 1, null, 100, r => r <= 5);
            Assert.Equal(1, plan.Level);
            Assert.Equal(GroundPlan.Blocker.Ward, plan.Why);
            // With nothing in the way, the ground is smoothed.
            Assert.True(GroundPlan.Choose(radii, 4, 8, 1, null, 100, null).Smooth);
        }

        [Fact]
        public void MarksMustBeEquallyFarAndWellApartToAlign()
        {
            var c = new Vec3(0, 0, 0);
            // Marks at (1,0,1) and (-1,0,1) lie equally far from the centre and mirror each other
            // across the z axis, which gives a turn of 0.
            Assert.True(DialMath.AlignmentFromMarks(new Vec3(1, 0, 1), new Vec3(-1, 0, 1), c, 0.1, out double turn));
            Assert.Equal(0, turn, 6);
            // Distances of 2 and 2.3 differ by more than the 0.1 tolerance.
            Assert.False(DialMath.AlignmentFromMarks(new Vec3(2, 0, 0), new Vec3(0, 0, 2.3), c, 0.1, out _));
            // These two marks lie too close together to align.
            Assert.False(DialMath.AlignmentFromMarks(new Vec3(1, 0, 1), new Vec3(1.1, 0, 0.9), c, 0.1, out _));
            // Exactly opposite marks are refused as well.
            Assert.False(DialMath.AlignmentFromMarks(new Vec3(1, 0, 0), new Vec3(-1, 0, 0), c, 0.1, out _));
        }

        [Fact]
        public void TheRingReadsTheHourBackFromWhereItsSpotLands()
        {
            foreach (double hours in new[] { 8.0, 15.5 })
            {
                double spot = RingMath.SpotAngle(RingMath.SunAltitude(hours, 45));
                // The round trip at latitude 45 must give back the hour to six places. The
                // afternoon flag picks the side of noon, since the same altitude comes once before
                // noon and once after.
                Assert.Equal(hours, RingMath.HoursAt(RingMath.AltitudeAt(spot), 45, hours > 12), 6);
            }
        }
    }
}
