/*
 * Measures how a texture lies on a mesh, one triangle at a time: its texel density (texture
 * pixels per metre of surface) and its stretch (how much more one direction is magnified than the
 * other). Percentile and ShareWithin sum these up over a surface, weighted by triangle area.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Sundial.Core;

public static class MeshMetrics
{
	public struct Triangle
	{
		public double Area;     // square metres
		public double Density;  // pixels per metre; 0 when the triangle has no texture area
		public double Stretch;  // 1 for an even mapping, infinity when the texture collapses
	}

	// False for a triangle with no surface. The uv corners are given in pixels.
	public static bool Measure(Vec3 p0, Vec3 p1, Vec3 p2, double u0, double v0, double u1, double v1,
		double u2, double v2, out Triangle t)
	{
		t = default;
		Vec3 e1 = p1 - p0, e2 = p2 - p0;
		// A frame in the triangle's plane: x along the first edge, y across it.
		double l1 = e1.Length;
		if (l1 < 1e-12)
		{
			return false;
		}
		Vec3 x = e1 * (1 / l1);
		double x2 = Vec3.Dot(e2, x);
		double y2 = (e2 - x * x2).Length;
		double area = 0.5 * l1 * y2;
		if (area < 1e-12)
		{
			return false;
		}
		// The map from the plane frame to pixels: columns d/dx and d/dy of (u, v).
		double a = (u1 - u0) / l1, c = (v1 - v0) / l1;
		double b = ((u2 - u0) - a * x2) / y2, d = ((v2 - v0) - c * x2) / y2;
		double uvArea = Math.Abs(a * d - b * c);
		// Singular values of [[a, b], [c, d]].
		double s = a * a + b * b + c * c + d * d;
		double root = Math.Sqrt(Math.Max(0, s * s - 4 * uvArea * uvArea));
		double big = Math.Sqrt((s + root) / 2), small = Math.Sqrt(Math.Max(0, (s - root) / 2));
		t.Area = area;
		t.Density = Math.Sqrt(uvArea);
		t.Stretch = small > 1e-12 ? big / small : double.PositiveInfinity;
		return true;
	}

	// The density below which the given fraction of the surface lies; 0 for no triangles.
	public static double Percentile(IList<Triangle> tris, double fraction)
	{
		double total = tris.Sum(t => t.Area);
		if (total <= 0)
		{
			return 0;
		}
		double run = 0;
		foreach (var t in tris.OrderBy(t => t.Density))
		{
			run += t.Area;
			if (run >= fraction * total)
			{
				return t.Density;
			}
		}
		return tris.Max(t => t.Density);
	}

	// The fraction of the surface whose stretch is at most the limit.
	public static double ShareWithin(IList<Triangle> tris, double maxStretch)
	{
		double total = tris.Sum(t => t.Area);
		return total <= 0 ? 0 : tris.Where(t => t.Stretch <= maxStretch).Sum(t => t.Area) / total;
	}
}
