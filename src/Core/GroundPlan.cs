/*
 * Plans how far a dial may level the ground and whether it may also smooth beyond that. Choose
 * tries the level radii in order against nearby buildings, other dial areas and the caller's
 * mayTouch ward check, and the first that passes sets Level. Only then is the smooth radius tested
 * against the same three kinds of obstacle. Result.Why records the last blocker met.
 */
using System;
using System.Collections.Generic;

namespace Sundial.Core;

// What a dial area will do to the ground, and what may stand in its way.
public static class GroundPlan
{
	/// <summary>
	/// Margin keeps the work clear of buildings. NeighbourMargin keeps it clear of other dial
	/// areas. Neighbours rising no more than MayRise or sinking no more than MaySink count as level
	/// with this one.
	/// </summary>
	public const double Margin = 0.5;
	public const double NeighbourMargin = 1.0;
	public const double MayRise = 0.1;
	public const double MaySink = 0.9;

	// How far the smooth's level stands from wall bases, trodden cobbles and the own apron's rim.
	public const double SmoothGap = 0.5;

	public enum Blocker
	{
		None,
		Neighbour,
		Building,
		Ward
	}

	// Another dial area nearby: how far off it is and how much higher its plateau stands.
	public struct Neighbour
	{
		public double Distance;
		public double Rise;

		public Neighbour(double distance, double rise)
		{
			Distance = distance;
			Rise = rise;
		}
	}

	public struct Result
	{
		public int Level;
		public bool Smooth;
		public Blocker Why;

		public override string ToString()
		{
			return "level " + Level + ", smooth " + Smooth + ", held back by " + Why;
		}
	}

	// The planned radii are tried in order; each is one level-and-smooth against the same
	// surroundings. The smooth does not hold the level back: it covers whatever the level left.
	public static Result Choose(IList<double> levelRadii, double paintRadius, double smoothRadius,
		double pavingRadius, IList<Neighbour> circles, double nearestBuilt, Func<double, bool> mayTouch)
	{
		// Level -1 means no radius fit; Why then names the blocker of the last radius tried, or
		// None for an empty list.
		var result = new Result { Level = -1, Smooth = false, Why = Blocker.None };
		for (int i = 0; i < levelRadii.Count; i++)
		{
			Blocker block = Check(levelRadii[i], paintRadius, pavingRadius, circles, nearestBuilt, mayTouch);
			if (block == Blocker.None)
			{
				result.Level = i;
				break;
			}
			// When a later radius passes, Why still names the previous radius's blocker unless the
			// smooth checks below overwrite it.
			result.Why = block;
		}
		if (result.Level < 0)
		{
			return result;
		}
		// The smooth counts every neighbour within reach, whatever its rise, unlike the level
		// checks.
		if (nearestBuilt < smoothRadius + Margin)
		{
			result.Why = Blocker.Building;
		}
		else if (NeighbourWithin(circles, smoothRadius + pavingRadius + Margin))
		{
			// Their rings close square against the smooth's own level: this yard is theirs too.
			result.Why = Blocker.Neighbour;
		}
		else if (mayTouch != null && !mayTouch(smoothRadius))
		{
			result.Why = Blocker.Ward;
		}
		else
		{
			result.Smooth = true;
		}
		return result;
	}

	private static Blocker Check(double radius, double paintRadius, double pavingRadius,
		IList<Neighbour> circles, double nearestBuilt, Func<double, bool> mayTouch)
	{
		if (nearestBuilt < radius + Margin)
		{
			return Blocker.Building;
		}
		if (circles != null)
		{
			foreach (Neighbour n in circles)
			{
				// A rise from -0.9 to +0.1 is skipped; only neighbours outside that band can
				// block.
				if (n.Rise <= MayRise && n.Rise >= -MaySink)
				{
					// A neighbour standing at about this level shares the plateau.
					continue;
				}
				// With a neighbour 6 m off and paving 2, radius 3 passes because 4 is not below 4,
				// while radius 3.5 is blocked because 4 is below 4.5.
				if (n.Distance - pavingRadius < radius + NeighbourMargin)
				{
					return Blocker.Neighbour;
				}
			}
		}
		// The ward is asked about the larger of the level and paint radii.
		return mayTouch != null && !mayTouch(Math.Max(radius, paintRadius)) ? Blocker.Ward : Blocker.None;
	}

	private static bool NeighbourWithin(IList<Neighbour> circles, double distance)
	{
		// A null list has no neighbours.
		if (circles == null)
		{
			return false;
		}
		foreach (Neighbour n in circles)
		{
			if (n.Distance < distance)
			{
				return true;
			}
		}
		return false;
	}

	// Distance from a point to an axis-aligned box, 0 inside it.
	public static double DistanceToBox(double x, double z, double minX, double maxX,
		double minZ, double maxZ)
	{
		// For the point (5, 1) and the box x 0..3, z 0..2, dx is 2 and dz is 0, so the distance is
		// 2.
		double dx = x < minX ? minX - x : x > maxX ? x - maxX : 0;
		double dz = z < minZ ? minZ - z : z > maxZ ? z - maxZ : 0;
		return Math.Sqrt(dx * dx + dz * dz);
	}
}
