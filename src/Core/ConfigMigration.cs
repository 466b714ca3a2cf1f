/*
 * Migrates the stored crafting station: below version 2 a Workbench entry becomes the stonecutter,
 * and anything else passes through unchanged.
 */
namespace Sundial.Core;

public static class ConfigMigration
{
	public const int Current = 2;

	public const string Workbench = "piece_workbench";
	public const string Stonecutter = "piece_stonecutter";

	// v1 shipped the stonecutter recipe on the Workbench, which took the build menu off it on
	// Epic Loot and every other Workbench restyle. A 0 or empty file is the pre-v2 default, which
	// shipped the same recipe.
	public static string Station(string stored, int version)
	{
		// Trim lets surrounding spaces match; null is returned as it is.
		return version < 2 && stored != null && stored.Trim() == Workbench ? Stonecutter : stored;
	}
}
