/*
 * A plain double-precision vector for the dial geometry, free of the engine: the plate math in
 * DialMath and the models work in it, and the engine's Vector3 is converted at the edges.
 */
using System;

namespace Sundial.Core;

public readonly struct Vec3
{
	public static readonly Vec3 Zero = new Vec3(0, 0, 0);

	public readonly double X;
	public readonly double Y;
	public readonly double Z;

	public Vec3(double x, double y, double z)
	{
		X = x;
		Y = y;
		Z = z;
	}

	public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

	// A zero vector stays zero rather than turning into NaN.
	public Vec3 Normalized
	{
		get
		{
			double l = Length;
			return l < 1e-12 ? Zero : this * (1 / l);
		}
	}

	// Turns about +Y as the engine does for a yaw: a positive angle takes +Z toward +X.
	public Vec3 RotateY(double deg)
	{
		double r = deg * Math.PI / 180, c = Math.Cos(r), s = Math.Sin(r);
		return new Vec3(X * c + Z * s, Y, Z * c - X * s);
	}

	public static double Dot(Vec3 a, Vec3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

	public static Vec3 operator +(Vec3 a, Vec3 b) => new Vec3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
	public static Vec3 operator -(Vec3 a, Vec3 b) => new Vec3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
	public static Vec3 operator -(Vec3 a) => new Vec3(-a.X, -a.Y, -a.Z);
	public static Vec3 operator *(Vec3 a, double k) => new Vec3(a.X * k, a.Y * k, a.Z * k);

	public override string ToString() => $"({X:0.###}, {Y:0.###}, {Z:0.###})";
}
