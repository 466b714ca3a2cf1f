/*
 * Sets up the sundial add-on once, when the game loads it. Awake records the instance, logger and
 * folder, binds the settings and, only when this mod had no settings file yet, adopts a matching
 * older one. It then migrates the settings, registers texts, sets up the pieces and the ring dial,
 * and patches the whole assembly with Harmony before starting the self-test. OnDestroy removes the
 * patches made under this GUID.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Utils;
using Sundial.Dev;
using Sundial.Gameplay;
using UnityEngine;

namespace Sundial
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class SundialPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "zap.sundial";
        public const string PluginName = "Sundial";
        public const string PluginVersion = "1.0.2";

        public static SundialPlugin Instance { get; private set; }
        public static string PluginDir { get; private set; }
        public static new BepInEx.Logging.ManualLogSource Log { get; private set; }

        Harmony _harmony;

        /// <summary>
        /// Before Awake has set PluginDir, the empty fallback makes this a relative path such as
        /// "Assets/numerals.txt".
        /// </summary>
        public static string AssetPath(string fileName) =>
            Path.Combine(PluginDir ?? "", "Assets", fileName);

        void Awake()
        {
            Instance = this;
            Log = Logger;
            PluginDir = Path.GetDirectoryName(Info.Location);

            // BepInEx names the file after the GUID, so renaming the mod
            // would silently lose the player's settings. If our own file is
            // not there but an older one is, adopt it.
            bool fresh = !File.Exists(Config.ConfigFilePath);
            Cfg.Bind(Config);
            // The takeover runs after Bind because it compares against Config.Keys, which only
            // holds what has been bound.
            if (fresh) TakeOverOldConfig();

            // Migration follows the takeover, so imported values also pass through it.
            Cfg.Migrate();
            Lang.Register();

            Pieces.Init();
            RingDial.Init();

            _harmony = new Harmony(PluginGuid);
            _harmony.PatchAll(typeof(SundialPlugin).Assembly);

            SelfTest.TryStart(gameObject);
        }

        // Looks for another config file of this mod from before a rename and,
        // if its keys are largely the same as ours, imports it once.
        void TakeOverOldConfig()
        {
            try
            {
                string own = Config.ConfigFilePath;
                var known = new HashSet<string>();
                foreach (ConfigDefinition d in Config.Keys) known.Add(d.Key);

                // With PluginName lowercased this matches any "*.sundial.cfg" in the config
                // folder.
                foreach (string file in Directory.GetFiles(Paths.ConfigPath,
                             "*." + PluginName.ToLowerInvariant() + ".cfg"))
                {
                    if (string.Equals(Path.GetFullPath(file), Path.GetFullPath(own),
                            StringComparison.OrdinalIgnoreCase)) continue;

                    int total = 0, matched = 0;
                    foreach (string line in File.ReadAllLines(file))
                    {
                        int eq = line.IndexOf('=');
                        // Comment lines, section headers and lines with no key before an '=' are
                        // not counted.
                        if (line.StartsWith("#") || line.StartsWith("[") || eq <= 0) continue;
                        total++;
                        if (known.Contains(line.Substring(0, eq).Trim())) matched++;
                    }
                    // Integer form of an 80% key match: with 10 entries, 8 matches pass (80 < 80
                    // is false) and 7 do not.
                    if (total == 0 || matched * 10 < total * 8) continue;

                    // The old file overwrites ours, Reload pushes its values into the bound
                    // entries, Save rewrites it in our layout, and deleting the source stops a
                    // second import; only the first match is taken.
                    File.Copy(file, own, true);
                    Config.Reload();
                    Config.Save();
                    File.Delete(file);
                    Log.LogInfo("Settings taken over from " + Path.GetFileName(file));
                    return;
                }
            }
            catch (Exception e)
            {
                // On any error the freshly bound defaults stay in place.
                Log.LogWarning("Could not take over the older settings file: " + e.Message);
            }
        }

        /// <summary>
        /// Null when Awake failed before the patches were made.
        /// </summary>
        void OnDestroy() => _harmony?.UnpatchSelf();
    }
}
