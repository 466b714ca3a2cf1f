/*
 * Holds the sundial geometry on a flat plate. World light directions are turned into plate
 * coordinates by the plate's yaw, the style or a point is projected along the light onto the
 * plate, and the resulting angle or bearing is converted to or from clock hours at a latitude.
 * Read chains ToPlate, ShadowAngle and HoursAt. One pair of formulas links style shadow angle and
 * hours, another links azimuth and hours, and AlignmentFromMarks turns two marked points into the
 * plate's turn.
 */
using System;

namespace Sundial.Core;

public static class DialMath
{
	public const double Deg = Math.PI / 180;

	// The dial is a plate lying flat; place it with any rotation and the hour lines go with it.
	// Everything works in plate coordinates: +Z toward midday and North, +X toward sunrise.
	public static Vec3 ToPlate(Vec3 world, double plateYawDeg)
	{
		// FromPlate applies the opposite rotation, so the two undo each other.
		return world.RotateY(-plateYawDeg);
	}

	public static Vec3 FromPlate(Vec3 local, double plateYawDeg)
	{
		return local.RotateY(plateYawDeg);
	}

	// The direction the style casts when the sun stands due South.
	public static Vec3 Style(double latitudeDeg)
	{
		// The style is a unit vector tilted up from +Z by the latitude: flat along +Z at 0°,
		// straight up at 90°.
		return new Vec3(0, Math.Sin(latitudeDeg * Deg), Math.Cos(latitudeDeg * Deg));
	}

	// towardLight is the engine's GetMainLight() direction; the shadow of the style has to fall
	// opposite the light, which is why everything is defined by how it casts.
	public static bool ShadowAngle(Vec3 towardLightLocal, double latitudeDeg, out double angleDeg)
	{
		angleDeg = 0;
		Vec3 t = towardLightLocal.Normalized;
		// Light at or below the horizon casts no shadow on the plate.
		if (t.Y <= 1e-4)
		{
			return false;
		}
		// The unit style tip is slid against the light until Y reaches 0, which lands on the
		// shadow point. A shadow point at the origin has no defined angle.
		Vec3 tip = Style(latitudeDeg) - t * (Style(latitudeDeg).Y / t.Y);
		if (tip.X * tip.X + tip.Z * tip.Z < 1e-12)
		{
			return false;
		}
		angleDeg = Math.Atan2(tip.X, tip.Z) / Deg;
		return true;
	}

	// Angle of the shadow that reads the given hour of the day; negative is morning.
	public static double HourLineAngle(double hours, double latitudeDeg)
	{
		// Each hour is 15°, so noon gives 0. At 15 h and latitude 30°, h = 45° and the angle is
		// atan(0.5) ≈ 26.57°.
		double h = (hours - 12) * 15 * Deg;
		return Math.Atan2(Math.Sin(latitudeDeg * Deg) * Math.Sin(h), Math.Cos(h)) / Deg;
	}

	public static double HoursAt(double shadowAngleDeg, double latitudeDeg)
	{
		double a = shadowAngleDeg * Deg;
		// This inverts HourLineAngle, since tan h = tan a / sin latitude. Wrap24 folds the result
		// into the 24-hour range.
		double h = Math.Atan2(Math.Sin(a), Math.Sin(latitudeDeg * Deg) * Math.Cos(a)) / Deg;
		return SunModel.Wrap24(12 + h / 15);
	}

	// Reads the real clock off the dial. Returns false when the light comes from below the horizon.
	public static bool Read(Vec3 towardLightWorld, double plateYawDeg, double latitudeDeg, out double hours)
	{
		hours = 0;
		if (!ShadowAngle(ToPlate(towardLightWorld, plateYawDeg), latitudeDeg, out double angle))
		{
			return false;
		}
		hours = HoursAt(angle, latitudeDeg);
		return true;
	}

	// Where the style's shadow lands on the disc, in plate coordinates, at the fixed height of
	// the gnomon. The flat plate works in the angle the shadow turns through; the ball round the
	// back wants the point itself.
	public static bool TipShadow(Vec3 towardLightLocal, double latitudeDeg, double styleLength, out Vec3 tip)
	{
		tip = Vec3.Zero;
		Vec3 t = towardLightLocal.Normalized;
		if (t.Y <= 1e-4)
		{
			return false;
		}
		Vec3 foot = Style(latitudeDeg) * styleLength;
		// This is the same projection as ShadowAngle, scaled by the style length and flattened to
		// Y = 0.
		tip = foot - t * (foot.Y / t.Y);
		tip = new Vec3(tip.X, 0, tip.Z);
		return true;
	}

	// Where the style's foot stands on the disc, in plate coordinates. The gnomon adds its
	// thickness and does not stand at the centre, so the alignment sums measure from here.
	public static Vec3 TipFoot(double latitudeDeg, double styleLength)
	{
		Vec3 foot = Style(latitudeDeg) * styleLength;
		return new Vec3(foot.X, 0, foot.Z);
	}

	// Two marks equally far from the style's foot: the line halfway between them is the
	// meridian, and its bearing is the turn. Fails when the marks are not about the same
	// distance out or lie less than 10 degrees apart.
	public static bool AlignmentFromMarks(Vec3 markA, Vec3 markB, double latitudeDeg, double styleLength,
		double lengthTolerance, out double turnDeg)
	{
		return AlignmentFromMarks(markA, markB, TipFoot(latitudeDeg, styleLength), lengthTolerance, out turnDeg);
	}

	// The same, around the dial's own centre: the minute disc's centre can ride higher than the
	// gnomon's foot, and then its hour lines fan out of that point.
	public static bool AlignmentFromMarks(Vec3 markA, Vec3 markB, Vec3 center, double lengthTolerance,
		out double turnDeg)
	{
		turnDeg = 0;
		Vec3 a = center;
		Vec3 u = markA - a, v = markB - a;
		double la = u.Length, lb = v.Length;
		// Both marks must be off the centre, and their distances may differ by at most the
		// tolerance fraction of the longer one. With tolerance 0.1, distances 2 and 2.3 differ by
		// 0.3, which exceeds 0.23 and fails.
		if (la < 1e-6 || lb < 1e-6 || Math.Abs(la - lb) > lengthTolerance * Math.Max(la, lb))
		{
			return false;
		}
		double apart = Math.Acos(Math.Max(-1, Math.Min(1, Vec3.Dot(u, v) / (la * lb)))) / Deg;
		if (apart < 10)
		{
			return false;
		}
		// The sum of the two unit vectors points along the bisector; it vanishes when the marks
		// are opposite.
		Vec3 up = u.Normalized + v.Normalized;
		if (up.Length < 1e-6)
		{
			return false;
		}
		// The bearing is measured from +Z toward +X, the same convention as the shadow angles.
		double above = Math.Atan2(up.X, up.Z) / Deg;
		turnDeg = above;
		return true;
	}

	// Bearing of the shadow, opposite the light; false when the light is below the horizon or
	// straight overhead.
	public static bool ShadowAzimuth(Vec3 towardLightLocal, out double azimuthDeg)
	{
		azimuthDeg = 0;
		Vec3 t = towardLightLocal.Normalized;
		if (t.Y <= 1e-4 || t.X * t.X + t.Z * t.Z < 1e-12)
		{
			return false;
		}
		// The shadow runs along -t, so its bearing is that of the reversed light, measured from +Z
		// toward +X.
		azimuthDeg = Math.Atan2(-t.X, -t.Z) / Deg;
		return true;
	}

	// Bearing that stands for the given clock hour; negative is morning.
	public static double HourAzimuth(double hours, double latitudeDeg)
	{
		double h = (hours - 12) * 15 * Deg;
		// The arguments are swapped compared with HourLineAngle. At latitude 90° both reduce to h,
		// which is 15° per hour.
		return Math.Atan2(Math.Sin(h), Math.Sin(latitudeDeg * Deg) * Math.Cos(h)) / Deg;
	}

	public static double HoursAtAzimuth(double azimuthDeg, double latitudeDeg)
	{
		double a = azimuthDeg * Deg;
		double h = Math.Atan2(Math.Sin(latitudeDeg * Deg) * Math.Sin(a), Math.Cos(a)) / Deg;
		return SunModel.Wrap24(12 + h / 15);
	}

	// Where a point above the ground casts its shadow on the disc.
	public static bool PointShadow(Vec3 towardLightLocal, Vec3 point, out Vec3 tip)
	{
		tip = Vec3.Zero;
		Vec3 t = towardLightLocal.Normalized;
		if (t.Y <= 1e-4)
		{
			return false;
		}
		// The point is projected along the light onto Y = 0, as in TipShadow but for any point.
		tip = point - t * (point.Y / t.Y);
		tip = new Vec3(tip.X, 0, tip.Z);
		return true;
	}

	public static double WrapDeg(double d)
	{
		// Results fall in (-180, 180]: 190 becomes -170, and -190 keeps its sign under % and
		// becomes 170.
		d %= 360;
		if (d > 180)
		{
			d -= 360;
		}
		if (d <= -180)
		{
			d += 360;
		}
		return d;
	}
}
