/*
 * Declares the mod's settings as static BepInEx config entries and binds them in Bind. Bind has to
 * run before anything reads a field, since each field stays null until then. Entries in the "1 -
 * Building" section share one attributes object marked admin-only, so Jotunn's synchronisation
 * carries the server's values to joining clients, while the "2 - Client" entries stay per player.
 * Migrate reads ConfigVersion and the two granite station entries, so it only works after Bind,
 * and it raises ConfigVersion to 2 so that its rewrite happens once per config file.
 */
using BepInEx.Configuration;
using Sundial.Core;

namespace Sundial
{
    /// <summary>The mod's settings, in BepInEx's configuration manager. The admin synchronisation mirrors what the admin ticked into every player who joins.</summary>
    public static class Cfg
    {
        /// <summary>
        /// Build cost and station for each piece. Cost strings follow the "Item:amount,Item:amount"
        /// form named in their descriptions, and an empty station string stands for no station.
        /// </summary>
        public static ConfigEntry<string> Recipe;
        public static ConfigEntry<string> Station;
        public static ConfigEntry<bool> AutoAlign;
        public static ConfigEntry<bool> AllowTurning;
        public static ConfigEntry<float> MarkTolerance;

        public static ConfigEntry<string> CircleRecipe;
        public static ConfigEntry<string> CircleStation;
        public static ConfigEntry<bool> LevelGround;

        public static ConfigEntry<string> MarbleRecipe;
        public static ConfigEntry<string> MarbleCircleRecipe;
        public static ConfigEntry<string> MarbleStation;
        public static ConfigEntry<string> GraustenRecipe;
        public static ConfigEntry<string> GraustenCircleRecipe;
        public static ConfigEntry<string> GraustenStation;

        public static ConfigEntry<string> RingRecipe;
        public static ConfigEntry<string> RingStation;

        public static ConfigEntry<bool> EnableSunCircle;
        public static ConfigEntry<bool> EnableBlackMarble;
        public static ConfigEntry<bool> EnableGrausten;
        public static ConfigEntry<bool> EnableRingDial;

        /// <summary>
        /// Per-file bookkeeping for Migrate, not a player setting: 1 marks a config that has not
        /// been migrated yet, 2 one that has.
        /// </summary>
        public static ConfigEntry<int> ConfigVersion;

        public static ConfigEntry<bool> ShowExactTime;
        public static ConfigEntry<bool> ShowEykt;
        public static ConfigEntry<bool> SpeakReading;

        public static void Bind(ConfigFile c)
        {
            // One attributes object is shared by every admin entry below, so changing it here
            // changes all of them at once. ConfigVersion gets its own object without IsAdminOnly,
            // which keeps it out of the server synchronisation.
            var admin = new ConfigurationManagerAttributes { IsAdminOnly = true };

            Recipe = c.Bind("1 - Building", "Recipe", "Stone:12,Bronze:2",
                new ConfigDescription("Build cost of the sundial, \"Item:amount,Item:amount\" (item prefab names).", null, admin));
            Station = c.Bind("1 - Building", "Station", "piece_stonecutter",
                new ConfigDescription("Crafting station that has to be near the granite Sundial, to build it and to take it down (prefab name, empty for none).", null, admin));
            AutoAlign = c.Bind("1 - Building", "AutoAlign", false,
                new ConfigDescription("A new Sundial or Sun Circle points its XII to true north by itself. Off: like a real one, it has to be aligned once (mark the shadow tip before and after noon).", null, admin));
            AllowTurning = c.Bind("1 - Building", "AllowTurning", true,
                new ConfigDescription("The quick way: players can turn a Sundial or Sun Circle by hand (stand still, look at it, Shift + mouse wheel) and align it by eye. It reads only as true as they aimed.", null, admin));
            // AcceptableValueRange keeps the value between 0.01 and 0.25 because BepInEx clamps
            // anything outside it: a file entry of 0.5 is read as 0.25, and 0.001 as 0.01.
            MarkTolerance = c.Bind("1 - Building", "MarkTolerance", 0.06f,
                new ConfigDescription("How exactly the second shadow mark has to match the first one's length (fraction). Lower is stricter and more exact.", new AcceptableValueRange<float>(0.01f, 0.25f), admin));

            CircleRecipe = c.Bind("1 - Building", "CircleRecipe", "Stone:80,Bronze:4",
                new ConfigDescription("Build cost of the Sun Circle, \"Item:amount,Item:amount\" (item prefab names).", null, admin));
            CircleStation = c.Bind("1 - Building", "CircleStation", "piece_stonecutter",
                new ConfigDescription("Crafting station that has to be near the granite Sun Circle, to build it and to take it down (prefab name, empty for none).", null, admin));

            MarbleRecipe = c.Bind("1 - Building", "MarbleRecipe", "BlackMarble:12,Bronze:2",
                new ConfigDescription("Build cost of the black marble Sundial.", null, admin));
            MarbleCircleRecipe = c.Bind("1 - Building", "MarbleCircleRecipe", "BlackMarble:80,Bronze:4",
                new ConfigDescription("Build cost of the black marble Sun Circle.", null, admin));
            MarbleStation = c.Bind("1 - Building", "MarbleStation", "piece_stonecutter",
                new ConfigDescription("Crafting station near which the black marble ones are built (like the game's own marble pieces).", null, admin));
            GraustenRecipe = c.Bind("1 - Building", "GraustenRecipe", "Grausten:12,Bronze:2",
                new ConfigDescription("Build cost of the grausten Sundial.", null, admin));
            GraustenCircleRecipe = c.Bind("1 - Building", "GraustenCircleRecipe", "Grausten:80,Bronze:4",
                new ConfigDescription("Build cost of the grausten Sun Circle.", null, admin));
            GraustenStation = c.Bind("1 - Building", "GraustenStation", "piece_stonecutter",
                new ConfigDescription("Crafting station near which the grausten ones are built.", null, admin));

            RingRecipe = c.Bind("1 - Building", "RingRecipe", "Bronze:1",
                new ConfigDescription("Cost of the Ring Dial (Bauernring), \"Item:amount,Item:amount\".", null, admin));
            RingStation = c.Bind("1 - Building", "RingStation", "forge",
                new ConfigDescription("Crafting station of the Ring Dial (prefab name, empty for none).", null, admin));

            LevelGround = c.Bind("1 - Building", "LevelGround", true,
                new ConfigDescription("Building a Sun Circle levels the ground beneath it and clears the grass, like a hoe would (this stays when the circle is removed). It leaves the ground alone where something is built close by or a ward protects it.", null, admin));

            // Each switch is stored under its own key ("SunCircle", "BlackMarble", "Grausten",
            // "RingDial"), which differs from its field name, so anything that looks entries up by
            // key in the config file must use these strings.
            EnableSunCircle = c.Bind("1 - Building", "SunCircle", true,
                new ConfigDescription("The Sun Circle can be built. Off: circles already built stay and work.", null, admin));
            EnableBlackMarble = c.Bind("1 - Building", "BlackMarble", true,
                new ConfigDescription("The black marble Sundial and Sun Circle can be built. Off: those already built stay and work.", null, admin));
            EnableGrausten = c.Bind("1 - Building", "Grausten", true,
                new ConfigDescription("The grausten Sundial and Sun Circle can be built. Off: those already built stay and work.", null, admin));
            EnableRingDial = c.Bind("1 - Building", "RingDial", true,
                new ConfigDescription("The Ring Dial can be crafted. Off: rings already made still work.", null, admin));

            // A default of 1 means a freshly created config also starts unmigrated, so Migrate
            // passes it through ConfigMigration once as well. Browsable = false hides the entry
            // from the configuration manager's list, and because it has no IsAdminOnly flag the
            // server never overwrites it.
            ConfigVersion = c.Bind("1 - Building", "ConfigVersion", 1,
                new ConfigDescription("Used by the mod to move old settings on to new defaults once. Leave it alone.", null,
                    new ConfigurationManagerAttributes { Browsable = false }));

            // Client entries use the plain-string overload of Bind, which carries no
            // acceptable-value range and no admin attributes.
            ShowExactTime = c.Bind("2 - Client", "ShowExactTime", false, "Also show the reading as hh:mm (what the shadow says, not the game's clock).");
            ShowEykt = c.Bind("2 - Client", "ShowEykt", true, "Name the Old Norse day mark (eykt) near a reading: Dagmál, Hádegi, Nón, …");
            SpeakReading = c.Bind("2 - Client", "SpeakReading", true, "Your Viking says the time out loud (speech bubble) when you read the dial closely.");
        }

        /// <summary>
        /// Moves the station entries on to their current defaults once; ConfigVersion remembers what already happened.
        /// </summary>
        public static void Migrate()
        {
            // Read before anything changes, because the old version number is handed to
            // ConfigMigration.Station for each entry.
            int stored = ConfigVersion.Value;
            // A version of 2 or higher means the move already ran. Returning here leaves untouched
            // any station a player has since set by hand.
            if (stored >= 2) return;

            // Only the granite Sundial's and Sun Circle's stations go through the move. The
            // marble, grausten and ring stations keep whatever value they have.
            foreach (var station in new ConfigEntry<string>[] { Station, CircleStation })
            {
                string moved = ConfigMigration.Station(station.Value, stored);
                // Comparing first means only a changed value is logged and written back. An entry
                // the move leaves alone is not assigned again.
                if (moved != station.Value)
                {
                    SundialPlugin.Log.LogInfo($"Setting {station.Definition.Key}: {station.Value} -> {moved} (the new default of 1.0.2).");
                    station.Value = moved;
                }
            }

            // Set after the loop, so the version only records the move once both entries have been
            // handled. If something throws inside the loop, the version stays at its old number
            // and the move is tried again on the next call.
            ConfigVersion.Value = 2;
        }
    }
}
