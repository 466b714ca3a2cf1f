/*
 * The sun's path over a dial, in the plate's frame of DialMath: +Z North, +X East (sunrise), +Y
 * up. The sun runs on the celestial equator, so a dial whose style points at the pole
 * (DialMath.Style) reads the clock hour exactly. The game's environment sun angle is taken as the
 * sun's height at noon, which makes the latitude its complement.
 */
using System;

namespace Sundial.Core;

public static class SunModel
{
	// Folds any hour into [0, 24).
	public static double Wrap24(double hours)
	{
		hours %= 24;
		return hours < 0 ? hours + 24 : hours;
	}

	// The noon height of the sun is 90° less the latitude.
	public static double Latitude(float sunAngleDeg)
	{
		return 90.0 - sunAngleDeg;
	}

	// Unit vector toward the sun at a fraction of the day (0.5 is noon) and a latitude.
	public static Vec3 SunDirection(double dayFraction, double latitudeDeg)
	{
		double h = (dayFraction * 24 - 12) * 15 * DialMath.Deg;
		double lat = latitudeDeg * DialMath.Deg;
		// Noon point of the equator: due South at a height of 90° less the latitude; the hour
		// angle turns the sun from East through it to West.
		var noon = new Vec3(0, Math.Cos(lat), -Math.Sin(lat));
		var east = new Vec3(1, 0, 0);
		return noon * Math.Cos(h) - east * Math.Sin(h);
	}

	// The direction a directional light shines along (its forward axis): away from the sun.
	public static Vec3 LightForward(double dayFraction, float sunAngleDeg)
	{
		return -SunDirection(dayFraction, Latitude(sunAngleDeg));
	}
}
