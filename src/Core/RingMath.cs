/*
 * The ring dial's geometry. Sunlight enters through a hole in the ring and lands on the inside
 * opposite; where it lands depends only on the sun's height. The sun is taken on the equator, so
 * its height follows the hour angle at a latitude, and the ring reads the hour back from the
 * height, the same in the morning and the afternoon.
 */
using System;

namespace Sundial.Core;

public static class RingMath
{
	// Where the hole sits on the ring, in degrees clockwise from the top.
	public const double MouthDeg = 40;

	// The sun's height at noon.
	public static double NoonAltitude(double latitudeDeg)
	{
		return 90 - latitudeDeg;
	}

	// The sun's height at an hour: sin(alt) = cos(lat) cos(h).
	public static double SunAltitude(double hours, double latitudeDeg)
	{
		double h = (hours - 12) * 15 * DialMath.Deg;
		return Math.Asin(Math.Cos(latitudeDeg * DialMath.Deg) * Math.Cos(h)) / DialMath.Deg;
	}

	// The hour at which the sun stands at this height: before noon, or after it when pm.
	public static double HoursAt(double altitudeDeg, double latitudeDeg, bool pm)
	{
		double c = Math.Sin(altitudeDeg * DialMath.Deg) / Math.Cos(latitudeDeg * DialMath.Deg);
		double h = Math.Acos(Math.Max(-1, Math.Min(1, c))) / DialMath.Deg / 15;
		return pm ? 12 + h : 12 - h;
	}

	// Where the spot lands, in degrees clockwise from the top. The light comes down from the
	// right at the altitude and crosses the ring as a chord from the hole; the arc it cuts off
	// is twice the angle the chord makes with the tangent.
	public static double SpotAngle(double altitudeDeg)
	{
		double m = MouthDeg * DialMath.Deg, a = altitudeDeg * DialMath.Deg;
		double px = Math.Sin(m), py = Math.Cos(m);
		double dx = -Math.Cos(a), dy = -Math.Sin(a);
		double t = -2 * (px * dx + py * dy);
		return Math.Atan2(px + t * dx, py + t * dy) / DialMath.Deg;
	}

	// The height at which the spot lands at this angle; the inverse of SpotAngle.
	public static double AltitudeAt(double spotDeg)
	{
		// The chord runs from the hole to the spot, and the light runs back along it.
		double m = MouthDeg * DialMath.Deg, s = spotDeg * DialMath.Deg;
		double dx = Math.Sin(s) - Math.Sin(m), dy = Math.Cos(s) - Math.Cos(m);
		return Math.Atan2(-dy, -dx) / DialMath.Deg;
	}
}
