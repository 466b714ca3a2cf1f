/*
 * Puts an hour of the day into words: the numeral the shadow stands on, a spoken time to the
 * nearest quarter in English or German, the Old Norse day mark (eykt) near it, and a 24-hour clock.
 */
using System;

namespace Sundial.Core;

public static class TimeWords
{
	// The dial's own numerals, with the clockmaker's IIII; index 0 is XII.
	static readonly string[] Numerals =
		{ "XII", "I", "II", "III", "IIII", "V", "VI", "VII", "VIII", "IX", "X", "XI" };

	static readonly string[] En =
		{ "twelve", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine", "ten", "eleven" };

	static readonly string[] De =
		{ "zwölf", "eins", "zwei", "drei", "vier", "fünf", "sechs", "sieben", "acht", "neun", "zehn", "elf" };

	// The eight day marks, every three hours from midnight.
	static readonly string[] Eykts =
		{ "Lágnætti", "Ótta", "Rismál", "Dagmál", "Hádegi", "Nón", "Miðaftann", "Náttmál" };

	// The numeral of the hour line nearest the shadow.
	public static string Numeral(double hours)
	{
		int h = (int)Math.Round(SunModel.Wrap24(hours)) % 12;
		return Numerals[h];
	}

	// The time to the nearest quarter hour, as it is said.
	public static string Phrase(double hours, Language lang)
	{
		int quarters = (int)Math.Round(SunModel.Wrap24(hours) * 4) % 96;
		int hour = quarters / 4, q = quarters % 4;
		int next = (hour + 1) % 12;
		if (lang == Language.German)
		{
			switch (q)
			{
				case 0: return (hour % 12 == 1 ? "ein" : De[hour % 12]) + " Uhr";
				case 1: return "Viertel nach " + De[hour % 12];
				case 2: return "halb " + De[next];
				default: return "Viertel vor " + De[next];
			}
		}
		switch (q)
		{
			case 0: return En[hour % 12] + " o'clock";
			case 1: return "a quarter past " + En[hour % 12];
			case 2: return "half past " + En[hour % 12];
			default: return "a quarter to " + En[next];
		}
	}

	// The day mark within three quarters of an hour of the time, or null between marks.
	public static string Eykt(double hours)
	{
		double h = SunModel.Wrap24(hours);
		int mark = (int)Math.Round(h / 3) % 8;
		double off = Math.Abs(h - Math.Round(h / 3) * 3);
		return off <= 0.75 ? Eykts[mark] : null;
	}

	// "hh:mm", rounded to the minute.
	public static string Clock24(double hours)
	{
		int minutes = (int)Math.Round(SunModel.Wrap24(hours) * 60) % (24 * 60);
		return $"{minutes / 60:00}:{minutes % 60:00}";
	}
}
