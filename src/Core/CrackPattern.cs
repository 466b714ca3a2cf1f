/*
 * Draws a deterministic crack mask for a seed. Mask seeds strands at random positions and
 * headings, Walk steps each strand along a jittering heading and may branch it, and Dab stamps an
 * antialiased disc at every step, keeping the highest coverage per cell.
 */
using System;

namespace Sundial.Core;

// A wandering-line mask over the unwrapped circumference: one mask serves every ring of the
// column, so a fissure in the shaft keeps its bearing from spring to tip. Both edges wrap,
// so a line runs on across the seam.
public static class CrackPattern
{
	public static byte[] Mask(int width, int height, int level, int seed)
	{
		// A non-positive size gives an empty array; level 0 or below gives a full-size mask of
		// zeros.
		if (width <= 0 || height <= 0)
		{
			return new byte[0];
		}
		var mask = new byte[width * height];
		if (level <= 0)
		{
			return mask;
		}
		var rnd = new Random(seed);
		// Level 2 or more gets 26 strands that are 1.6 wide, longer and able to branch; level 1
		// gets 11 unbranched strands of width 1.
		int strands = level >= 2 ? 26 : 11;
		int spread = Math.Min(width, height);
		for (int s = 0; s < strands; s++)
		{
			double x = rnd.NextDouble() * width;
			double y = rnd.NextDouble() * height;
			double heading = rnd.NextDouble() * Math.PI * 2;
			// For a 64×32 mask, spread is 32, so a level-1 strand runs between 3 and 8 steps
			// (32×0.1 and 32×0.28, truncated).
			int reach = (int)(spread * (0.1 + rnd.NextDouble() * (level >= 2 ? 0.28 : 0.18)));
			Walk(mask, width, height, rnd, x, y, heading, reach, level >= 2 ? 1.6 : 1, level >= 2);
		}
		return mask;
	}

	private static void Walk(byte[] mask, int width, int height, Random rnd,
		double x, double y, double heading, int steps, double wide, bool branch)
	{
		for (int i = 0; i < steps; i++)
		{
			heading += (rnd.NextDouble() - 0.5) * 0.7;
			x += Math.Cos(heading);
			y += Math.Sin(heading);
			// The width tapers linearly from full at the start to 0.4 of it at the last step.
			double thins = 1 - 0.6 * i / Math.Max(1, steps);
			Dab(mask, width, height, x, y, wide * thins);
			// Each step has a 1.2 % chance to branch. A branch turns ±0.9 rad, runs half the
			// remaining steps at 0.7 of the width and never branches again.
			if (branch && rnd.NextDouble() < 0.012)
			{
				Walk(mask, width, height, rnd, x, y, heading + (rnd.Next(2) == 0 ? 0.9 : -0.9),
					(steps - i) / 2, wide * 0.7, false);
			}
		}
	}

	private static void Dab(byte[] mask, int width, int height, double x, double y, double radius)
	{
		int cx = (int)Math.Floor(x), cy = (int)Math.Floor(y);
		int r = (int)Math.Ceiling(radius);
		for (int dy = -r; dy <= r; dy++)
		{
			for (int dx = -r; dx <= r; dx++)
			{
				double ex = cx + dx + 0.5 - x, ey = cy + dy + 0.5 - y;
				double d = Math.Sqrt(ex * ex + ey * ey);
				// Coverage falls off over one pixel at the rim: radius 1 at distance 1.2 gives
				// 0.3, stored as 76.
				double cover = Math.Max(0, Math.Min(1, radius + 0.5 - d));
				if (cover <= 0)
				{
					continue;
				}
				int i = Wrap(cy + dy, height) * width + Wrap(cx + dx, width);
				byte v = (byte)(cover * 255);
				// Overlapping stamps keep the maximum rather than adding, so crossings do not
				// saturate.
				if (v > mask[i])
				{
					mask[i] = v;
				}
			}
		}
	}

	private static int Wrap(int v, int n)
	{
		// C# % keeps the sign, so -1 with n = 64 gives -1, which is shifted to 63.
		int m = v % n;
		return m < 0 ? m + n : m;
	}
}
