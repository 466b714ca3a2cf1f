/*
 * Runs the plug-in inside the game booted by Host. The tests cover unloading and reloading with an
 * old settings file, each style's pieces and how settings change them live, levelling ground under
 * a sun circle, reading and saying the hour, aligning and turning a dial, the ring dial, wear on
 * the model, the self-test run through the loader, and the two languages. All tests share one
 * world and one set of settings, so several of them put changed settings back in finally blocks.
 */
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using Sundial.Core;
using Sundial.Gameplay;
using UnityEngine;
using Xunit;

namespace Sundial.Tests
{
    public class JobTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so this runs before every test, but Boot only
        /// acts the first time.
        /// </summary>
        public JobTests() { Host.Boot(); }

        static Piece PieceOf(string name) => ZNetScene.instance.GetPrefab(name).GetComponent<Piece>();
        /// <summary>
        /// Joins each requirement as item name and amount, for example "BlackMarble:12,Bronze:2".
        /// </summary>
        static string Recipe(Piece p) => string.Join(",", p.m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount));

        [Fact]
        public void UnloadRemovesPatchesAndAReloadTakesOverAnOldSettingsFile()
        {
            // A postfix on Game.Start is used as the sign that the plug-in's patches are in place.
            var start = AccessTools.Method(typeof(Game), "Start");
            Assert.NotEmpty(Harmony.GetPatchInfo(start).Postfixes);
            // Destroying the loader's object unloads the plug-in, and its patches must then be
            // gone: either no patch info at all, or no postfixes left.
            Object.Destroy(Host.PluginObject);
            Assert.True(Harmony.GetPatchInfo(start) == null || Harmony.GetPatchInfo(start).Postfixes.Count == 0);

            // A renamed mod's file with a version 1 station is taken over and migrated.
            string dir = Path.Combine(Paths.ConfigPath, "takeover");
            Directory.CreateDirectory(dir);
            // The reloaded plug-in looks for settings in this folder, so it finds the old file
            // written next.
            Paths.ConfigPath = dir;
            string old = Path.Combine(dir, "old.sundial.cfg");
            // The old file is version 1, with a workbench station and a mark tolerance of 0.5.
            File.WriteAllLines(old, new[] { "[1 - Building]", "Station = piece_workbench", "Recipe = Wood:7", "ConfigVersion = 1",
                "CircleStation = piece_workbench", "AutoAlign = false", "AllowTurning = true", "MarkTolerance = 0.5" });
            Host.PluginObject = new GameObject("BepInEx_Manager");
            Host.PluginObject.AddComponent<SundialPlugin>();
            // After loading, the old file is gone. Its recipe is kept, the workbench becomes the
            // stonecutter, the version becomes 2 and the tolerance becomes 0.25. The settings are
            // written to a file named by the plug-in's guid.
            Assert.False(File.Exists(old));
            Assert.Equal("Wood:7", Cfg.Recipe.Value);
            Assert.Equal(ConfigMigration.Stonecutter, Cfg.Station.Value);
            Assert.Equal(2, Cfg.ConfigVersion.Value);
            Assert.Equal(0.25f, Cfg.MarkTolerance.Value);
            Assert.Contains("ConfigVersion = 2", File.ReadAllText(Path.Combine(dir, SundialPlugin.PluginGuid + ".cfg")));
            // The reload has patched Game.Start again.
            Assert.NotEmpty(Harmony.GetPatchInfo(start).Postfixes);
            // The recipe is set back so that later tests see the default.
            Cfg.Recipe.Value = (string)Cfg.Recipe.DefaultValue;
        }

        [Fact]
        public void EveryStyleHasItsPiecesAndSettingsChangeThemLive()
        {
            // Six pieces are registered in all.
            Assert.Equal(6, PieceManager.Instance.Pieces.Count);
            var marble = PieceOf("piece_sundial_blackmarble");
            Assert.Equal("BlackMarble:12,Bronze:2", Recipe(marble));
            Assert.Equal("piece_stonecutter", marble.m_craftingStation.name);
            // Each style's model is built for it: a revolved pedestal in that style's stone.
            var pedestal = marble.GetComponentsInChildren<MeshFilter>(true).First(f => f.name == "pedestal");
            // These checks show the mesh is usable: it has more than 100 vertices, its indices
            // come in threes, and each index points at an existing vertex.
            Assert.True(pedestal.sharedMesh.vertexCount > 100);
            Assert.Equal(0, pedestal.sharedMesh.triangles.Length % 3);
            Assert.True(pedestal.sharedMesh.triangles.Max() < pedestal.sharedMesh.vertexCount);
            // The pedestal's material maps back to the black marble style.
            Assert.Same(Sundial.Visual.StoneStyle.BlackMarble, Sundial.Visual.StoneStyle.Of(pedestal.GetComponent<MeshRenderer>().sharedMaterial));
            Assert.Equal("Stone:80,Bronze:4", Recipe(PieceOf("piece_suncircle")));
            // A player who holds the hammer and knows grausten, bronze and the stonecutter finds the grausten dial in it.
            var grausten = PieceOf("piece_sundial_grausten");
            // The hammer must be equipped, and the player must know every resource and the station
            // at level 1. Both lists are then refreshed so the build menu is rebuilt from that
            // knowledge.
            Host.Player.EquipItem(Host.Player.GetInventory().AddItem("Hammer", 1, 1, 0, 0, "", false));
            foreach (var r in grausten.m_resources) Host.Player.AddKnownItem(r.m_resItem.m_itemData);
            Host.Player.m_knownStations[grausten.m_craftingStation.m_name] = 1;
            Host.Player.UpdateKnownRecipesList();
            Host.Player.UpdateAvailablePiecesList();
            Assert.Contains(grausten, Host.Player.GetBuildPieces());

            // These settings take effect without a reload. An empty station leaves the marble dial
            // with no crafting station, and turning grausten off disables its circle and takes its
            // dial out of the build menu.
            Cfg.MarbleRecipe.Value = "Wood:5";
            Cfg.MarbleStation.Value = "";
            Cfg.EnableGrausten.Value = false;
            try
            {
                Assert.Equal("Wood:5", Recipe(marble));
                Assert.Null(marble.m_craftingStation);
                Assert.False(PieceOf("piece_suncircle_grausten").m_enabled);
                Assert.DoesNotContain(grausten, Host.Player.GetBuildPieces());
            }
            finally
            {
                // Putting the defaults back in finally keeps a failed assert from leaving the
                // shared world changed.
                Cfg.MarbleRecipe.Value = (string)Cfg.MarbleRecipe.DefaultValue;
                Cfg.MarbleStation.Value = (string)Cfg.MarbleStation.DefaultValue;
                Cfg.EnableGrausten.Value = true;
                Host.Player.UnequipItem(Host.Player.GetRightItem());
            }
            // Turning grausten back on enables the piece again.
            Assert.True(PieceOf("piece_sundial_grausten").m_enabled);
        }

        [Fact]
        public void PlacingASunCircleLevelsTheGroundUnderIt()
        {
            var circle = Host.Place(Pieces.CirclePrefab, new Vector3(-18f, 0f, 14f));
            // Extra time lets the levelling finish before the ground is measured.
            Engine.Run(3f);
            Vector3 c = circle.transform.position;
            foreach (var off in new[] { new Vector3(4f, 0f, 0f), new Vector3(0f, 0f, -4.5f), new Vector3(-3f, 0f, 3f) })
                Assert.Equal(c.y, ZoneSystem.instance.GetGroundHeight(c + off), 2);
            // At 5 m out the ground is painted as paved.
            Assert.Equal(TerrainModifier.PaintType.Paved, Heightmap.FindHeightmap(c).GetPaint(c + new Vector3(5f, 0f, 0f)));
            Object.Destroy(circle);
        }

        [Fact]
        public void ADialReadsTheTimeOfDayAndSaysIt()
        {
            var go = Host.Place(Pieces.SundialPrefab, new Vector3(4f, 0f, 4f));
            var dial = go.GetComponent<SundialPiece>();
            // Its face is engraved from the plate art for this latitude.
            var face = go.GetComponentsInChildren<MeshRenderer>(true).First(r => r.name == "face");
            // The texture name carries the latitude, 45.0 here.
            Assert.Equal("Sundial_PlateAlbedo_45.0", face.sharedMaterial.mainTexture.name);
            // With the exact time shown, the hover text ends with the clock time, as in "(15:00)".
            Cfg.ShowExactTime.Value = true;
            try
            {
                Host.SetHour(9.5);
                Assert.Contains("half past nine", dial.GetHoverText());
                Assert.Contains("Dagmál", dial.GetHoverText());
                Host.SetHour(15);
                Assert.Contains("three o'clock</color> · <i>Nón</i> (15:00)", dial.GetHoverText());
                // A plain use, without hold or alt, says the hour in chat.
                Assert.True(Host.Player.Interact(go, false, false));
                Assert.Equal("It is three o'clock.", Chat.instance.m_npcTexts.Last());
                Host.SetHour(23);
                // At 23:00 the hover text gives the dark no-shadow line.
                Assert.Contains(Lang.T("sundial_noshadow_dark"), dial.GetHoverText());
            }
            finally { Cfg.ShowExactTime.Value = false; Object.Destroy(go); }
        }

        [Fact]
        public void TwoEqualShadowMarksAlignADialAndChalkIsWipedAndTurnedByHand()
        {
            // Placed turned 20 degrees, so the dial starts unaligned.
            var go = Host.Place(Pieces.SundialPrefab, new Vector3(-4f, 0f, 6f), 20f);
            var dial = go.GetComponent<SundialPiece>();
            Assert.False(dial.Aligned);
            Host.SetHour(10);
            Engine.Run(1f);
            // An alt use at 10:00 sets the first shadow mark.
            Assert.True(Host.Player.Interact(go, false, true));
            Assert.Equal(1, dial.MarkCount);
            Host.SetHour(14);
            Engine.Run(1f);
            // 10:00 and 14:00 lie equally far from noon. The second mark aligns the dial, and if
            // it does not, the last HUD message is shown as the failure text.
            Assert.True(Host.Player.Interact(go, false, true), MessageHud.instance.m_shown.Last());
            Assert.True(dial.Aligned);
            // Alignment brings the target yaw from 20 degrees to within 1 degree of 0.
            Assert.True(Mathf.Abs(Mathf.DeltaAngle(dial.TargetYaw, 0f)) < 1f, "yaw " + dial.TargetYaw);

            // Wiping: holding use on a dial with marks.
            Engine.Run(10f);
            Host.SetHour(10);
            Host.Player.Interact(go, false, true);
            Assert.Equal(1, dial.MarkCount);
            // Forty holds, each followed by a 0.05 s step, hold use for about 2 s. That wipes the
            // one mark and shows the wiped message.
            for (int i = 0; i < 40; i++) { Host.Player.Interact(go, true, false); Engine.Step(0.05f); }
            Assert.Equal(0, dial.MarkCount);
            Assert.Equal(Lang.T("sundial_msg_wiped"), MessageHud.instance.m_shown.Last());

            // Turning by hand: look at it, hold AltPlace and roll the wheel one notch.
            float before = dial.TargetYaw;
            Host.Player.SetHover(go);
            // With the dial hovered, AltPlace is held for half a second before the wheel moves one
            // notch.
            ZInput.SetButton("AltPlace", true);
            Engine.Run(0.5f);
            ZInput.SetMouseScrollWheel(0.1f);
            Engine.Step();
            ZInput.SetMouseScrollWheel(0f);
            ZInput.SetButton("AltPlace", false);
            Host.Player.SetHover(null);
            // One notch of 0.1 turns the dial by 1.5 degrees, wrapped into 0 to 360, and marks it
            // as set by eye.
            Assert.Equal(Mathf.Repeat(before + 1.5f, 360f), dial.TargetYaw, 3);
            Assert.True(dial.ByEye);
            Object.Destroy(go);
        }

        [Fact]
        public void TheRingDialIsCraftedAndUsedToReadTheSun()
        {
            var prefab = ObjectDB.instance.GetItemPrefab(RingDial.Prefab);
            var recipe = ObjectDB.instance.GetRecipe(prefab.GetComponent<ItemDrop>().m_itemData);
            // The ring dial is made at the forge from one kind of resource, bronze.
            Assert.Equal("forge", recipe.m_craftingStation.name);
            Assert.Equal("Bronze", recipe.m_resources.Single().m_resItem.name);

            var item = Host.Player.GetInventory().AddItem(prefab, 1);
            Host.SetHour(15);
            // Using the item at 15:00 opens the ring's view, which first shows the swinging line.
            Host.Player.UseItem(Host.Player.GetInventory(), item, true);
            var view = RingDialView.Instance;
            Assert.True(view.IsOpen);
            Assert.Equal(Lang.T("ring_swinging"), view.Line1);
            // After 4.5 s the ring has settled and reads the spot and the hour. The third line
            // stays empty while the sky matches.
            Engine.Run(4.5f);
            Assert.Equal("The spot of light stands at IX · III", view.Line1);
            Assert.StartsWith("The sun is in the west – three o'clock", view.Line2);
            Assert.Equal("", view.Line3);
            var clear = EnvMan.instance.GetEnv("Clear");
            float sunAngle = clear.m_sunAngle;
            clear.m_sunAngle = 60f;   // a sky of 30° north: the ring says it reads wrong there
            // The sun angle of the Clear environment is put back in finally, because other tests
            // read the same environment.
            try { Engine.Run(0.1f); Assert.Contains("45°", view.Line3); }
            finally { clear.m_sunAngle = sunAngle; }
            // Using the item again closes the view.
            Host.Player.UseItem(Host.Player.GetInventory(), item, true);
            Assert.False(view.IsOpen);
            Host.Player.GetInventory().RemoveItem(item);
        }

        [Fact]
        public void WearAndBreakageShowOnTheModel()
        {
            var go = Host.Place(Pieces.SundialPrefab, new Vector3(8f, 0f, -4f));
            var wear = go.GetComponent<WearNTear>();
            var pedestal = go.GetComponentsInChildren<MeshRenderer>(true).First(r => r.name == "pedestal");
            Assert.DoesNotContain("_wear", pedestal.sharedMaterial.name);
            // Damage equal to half the health value gives the first wear material, and three
            // tenths more give the second. A repair brings back the plain material.
            wear.ApplyDamage(wear.m_health * 0.5f);
            Assert.EndsWith("_wear1", pedestal.sharedMaterial.name);
            wear.ApplyDamage(wear.m_health * 0.3f);
            Assert.EndsWith("_wear2", pedestal.sharedMaterial.name);
            wear.Repair();
            Assert.DoesNotContain("_wear", pedestal.sharedMaterial.name);
            Object.Destroy(go);
        }

        [Fact]
        public void TheSelfTestRunsFromTheLoaderAndWritesItsReport()
        {
            string dir = Path.Combine(Path.GetTempPath(), "sundial-selftest-" + System.Guid.NewGuid().ToString("N"));
            // The test output sits in bin/<configuration>/<framework>, so the parent folder's name
            // gives the configuration, and the loader is looked for under the same configuration.
            string config = new DirectoryInfo(System.AppContext.BaseDirectory).Parent.Name;
            string loader = Path.GetFullPath(Path.Combine(System.AppContext.BaseDirectory, "../../../../examples/Loader/bin", config, "net10.0/Loader.dll"));
            var start = new System.Diagnostics.ProcessStartInfo("dotnet", "\"" + loader + "\"") { WorkingDirectory = Directory.CreateDirectory(dir).FullName, RedirectStandardOutput = true };
            // The loader sees this variable and runs the self-test, writing its report into the
            // folder.
            start.Environment["SUNDIAL_SELFTEST"] = dir;
            using (var run = System.Diagnostics.Process.Start(start))
            {
                // Reading the redirected output to its end keeps the child from blocking on a full
                // pipe. The run must then end within 120 s.
                run.StandardOutput.ReadToEnd();
                Assert.True(run.WaitForExit(120000));
            }
            // The report must show one check passed and none failed.
            Assert.Contains("RESULT pass 1 fail 0", File.ReadAllText(Path.Combine(dir, "report.txt")));
        }

        [Fact]
        public void TextsComeInEnglishAndGerman()
        {
            try
            {
                Assert.Equal("Sundial", Lang.T("piece_sundial"));
                Assert.Equal(Language.English, Lang.Current);
                // Switching the game's language switches Lang.Current too.
                Localization.instance.SetLanguage("German");
                Assert.Equal(Language.German, Lang.Current);
                // In German, 15.5 hours is "halb vier".
                Assert.Equal("Es ist halb vier.", Lang.T("sundial_say", TimeWords.Phrase(15.5, Lang.Current)));
                Assert.Equal("Bauernring", Localization.instance.Localize(RingDial.Token));
            }
            finally { Localization.instance.SetLanguage("English"); }
        }
    }
}
