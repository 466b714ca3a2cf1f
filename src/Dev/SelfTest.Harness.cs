/*
 * Runs an in-game self-test only when an environment variable names an output folder, and ends by
 * writing report.txt there and quitting. TryStart redirects the save folder, patches the game's
 * message, spawning and input methods through Harmony and attaches the component; Start then runs
 * Run, which waits for the game, enters a local world or joins a server, and runs each flagged
 * lane through Lane. The patches read shared static state (Held, _pressed with _pressFrame,
 * _fakeWheel, Messages) that the lane helpers set to fake input, and AfterLane puts it back
 * between lanes. Helpers clear a test spot, spawn objects tracked in _spawned, equip and aim the
 * hammer, and place through TryPlacePiece, finding the new dial by comparing the built set before
 * and after.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using Sundial.Gameplay;
using UnityEngine;

namespace Sundial.Dev
{
    /// <summary>
    /// End-to-end test, compiled into the mod but inert unless SUNDIAL_SELFTEST is set: real worlds,
    /// real multiplayer, and measurements taken from Valheim's own API instead of from our own helpers,
    /// because our helpers cannot catch our own mistakes.
    /// The suite writes its report and quits with a result.
    /// </summary>
    public partial class SelfTest : MonoBehaviour
    {
        /// <summary>
        /// Patches five game methods once, before the component exists: player messages are
        /// recorded, spawning is skipped, buttons can be forced held or pressed, and scroll can be
        /// replaced; the wheel postfix is ordered first among postfixes on that method.
        /// </summary>
        private static void InstallHooks()
        {
            var harmony = new Harmony("modmaker.sundial.selftest");
            harmony.Patch(AccessTools.Method(typeof(Player), nameof(Player.Message)),
                postfix: new HarmonyMethod(typeof(SelfTest), nameof(MessageHook)));
            harmony.Patch(AccessTools.Method(typeof(SpawnSystem), "UpdateSpawning"),
                prefix: new HarmonyMethod(typeof(SelfTest), nameof(NoSpawns)));
            harmony.Patch(AccessTools.Method(typeof(ZInput), nameof(ZInput.GetButton)),
                postfix: new HarmonyMethod(typeof(SelfTest), nameof(ButtonHook)));
            harmony.Patch(AccessTools.Method(typeof(ZInput), nameof(ZInput.GetButtonDown)),
                postfix: new HarmonyMethod(typeof(SelfTest), nameof(ButtonDownHook)));
            harmony.Patch(AccessTools.Method(typeof(ZInput), "Internal_GetMouseScrollWheel"),
                postfix: new HarmonyMethod(typeof(SelfTest), nameof(WheelHook)) { priority = Priority.First });
        }

        /// <summary>
        /// A Harmony prefix returning false skips the original UpdateSpawning, so no creature
        /// spawns anywhere while the patch is in place, not just at the test spot.
        /// </summary>
        private static bool NoSpawns() { return false; } // cleared spots stay clear

        private static void ClearCreatures(Vector3 at, float radius)
        {
            // Works on a copy of the game's list so removals cannot disturb the enumeration;
            // players are spared, and distance is horizontal only, so a creature far above or
            // below still counts.
            foreach (var c in Character.GetAllCharacters().ToList())
                if (c != null && !(c is Player) && Utils.DistanceXZ(c.transform.position, at) < radius)
                    Remove(c.gameObject);
        }

        private static void MessageHook(Player __instance, string msg)
        {
            // Only messages shown to the local player are kept, and null becomes an empty string
            // so Said can call Contains on every entry.
            if (__instance == Player.m_localPlayer) Messages.Add(msg ?? "");
        }

        private static void ButtonHook(string name, ref bool __result)
        {
            // Only ever turns the result to true, so a faked hold adds to real input and a button
            // missing from Held keeps the game's own answer.
            if (Held.Contains(name)) __result = true;
        }

        private static void ButtonDownHook(string name, ref bool __result)
        {
            // True on exactly one frame, which gives the one-frame edge a real key press produces;
            // on any other frame the real answer stands.
            if (name == _pressed && Time.frameCount == _pressFrame) __result = true;
        }

        private static void WheelHook(ref float __result)
        {
            // Zero means no fake is active, so real scrolling passes through; a fake value of
            // exactly zero cannot be forced this way.
            if (_fakeWheel != 0f) __result = _fakeWheel;
        }

        private IEnumerator Press(string button)
        {
            _pressed = button;
            // Armed for the next frame, not this one: if this is frame 100, the button reads as
            // down on frame 101, after the first yield, and is disarmed after the second yield;
            // callers must yield through this coroutine for the press to happen.
            _pressFrame = Time.frameCount + 1;
            yield return null; // the next Update reads it
            yield return null;
            _pressed = null;
        }

        private static bool Said(string token)
        {
            // Matches either the raw token or the text Lang.T gives for it with leading dollar
            // signs stripped, so "$x" checks both "$x" and Lang.T("x"); only messages collected
            // since the last AfterLane are searched.
            return Messages.Any(m => m.Contains(token) || m.Contains(Lang.T(token.TrimStart('$'))));
        }

        /// Back to normal before the next lane.
        private void AfterLane()
        {
            // Fake input is dropped first so no later lane sees buttons, presses or scroll left
            // over from this one.
            Held.Clear();
            _pressed = null;
            _fakeWheel = 0f;
            Messages.Clear();
            // Look switches the camera off, and nothing else in this code turns it back on.
            if (GameCamera.instance != null) GameCamera.instance.enabled = true;
            var player = Player.m_localPlayer;
            if (player != null)
            {
                player.m_noPlacementCost = false;
                player.m_manualSnapPoint = -1;
                var hammer = player.GetRightItem();
                // Unequips only when the right hand holds the hammer, checked by its item name, so
                // any other item is left in place.
                if (hammer != null && hammer.m_shared.m_name == "$item_hammer") player.UnequipItem(hammer, true);
            }
            // Works on a copy so the list is not changed while it is being enumerated, then
            // empties it so the next lane starts with nothing to remove.
            foreach (var go in _spawned.ToList()) Remove(go);
            _spawned.Clear();
        }

        private static Vector3 Ground(Vector3 at)
        {
            // Keeps x and z and replaces only the height with the ground height the zone system
            // reports for that point.
            at.y = ZoneSystem.instance.GetGroundHeight(at);
            return at;
        }

        private static void Warp(Player p, Vector3 at)
        {
            p.transform.position = at;
            // The body too, with its velocity stopped.
            if (p.m_body != null) { p.m_body.position = at; p.m_body.linearVelocity = Vector3.zero; }
        }

        private IEnumerator FindSpot(float clear, float minDistance = 45f)
        {
            var player = Player.m_localPlayer;
            // OpenSpot searches out from the spawn point recorded by EnterWorld, at least
            // minDistance away, so EnterWorld must have run first.
            var spot = OpenSpot(_home, 5f, 0.7f, minDistance);
            // The player stands 10 m toward negative z and 0.3 m above ground, near the spot but
            // not on it, then three seconds pass before the spot's ground height is read again.
            Warp(player, Ground(spot + new Vector3(0f, 0f, -10f)) + Vector3.up * 0.3f);
            yield return Wait(3f);
            spot = Ground(spot);
            int removed = ClearAround(spot, clear);
            // Creatures within 80 m go as well, a wider circle than the cleared build area; _spot
            // is set only after clearing, so callers read it after yielding through this
            // coroutine.
            ClearCreatures(spot, 80f);
            _spot = spot;
            Note($"spot {spot} (cleared {removed}), no-build zone {Location.IsInsideNoBuildLocation(spot)}");
            yield return Wait(1f);
        }

        /// <summary>
        /// Rotates only around the vertical axis, yaw in degrees; every spawned object goes into
        /// _spawned so AfterLane removes it.
        /// </summary>
        private GameObject Spawn(string prefabName, Vector3 at, float yaw = 0f)
        {
            var prefab = ZNetScene.instance.GetPrefab(prefabName);
            // A missing prefab counts as a failed check and returns null, so callers must expect
            // null.
            if (prefab == null) { Check(false, "prefab missing: " + prefabName); return null; }
            var go = UnityEngine.Object.Instantiate(prefab, at, Quaternion.Euler(0f, yaw, 0f));
            _spawned.Add(go);
            return go;
        }

        private static void Remove(GameObject go)
        {
            if (go == null) return;
            var nv = go.GetComponent<ZNetView>();
            // A networked object with a valid view is claimed for this peer and then destroyed
            // through ZNetScene; anything else, or one whose view is not valid, is destroyed by
            // Unity directly.
            if (nv != null && nv.IsValid()) { nv.ClaimOwnership(); ZNetScene.instance.Destroy(go); }
            else UnityEngine.Object.Destroy(go);
        }

        private static IEnumerable<SundialPiece> BuiltDials()
        {
            // Evaluated lazily, so every enumeration reads SundialPiece.All afresh and skips
            // destroyed entries and those whose IsValid is false.
            return SundialPiece.All.Where(d => d != null && d.IsValid);
        }

        /// Lays an n by n floor of the given piece at the highest ground around the center and hands
        /// the callback the height of its top, measured by a ray against the piece layer.
        private IEnumerator Floor(string prefabName, Vector3 center, int n, Action<float> top)
        {
            // Samples ground every metre over a (2n+1) by (2n+1) square; for n = 3 that is x and z
            // from -3 to 3, 49 samples, and the floor sits at the highest.
            float high = float.NegativeInfinity;
            for (float x = -n; x <= n; x++)
                for (float z = -n; z <= n; z++)
                    high = Mathf.Max(high, ZoneSystem.instance.GetGroundHeight(center + new Vector3(x, 0f, z)));
            // Tiles are 2 m apart and centred: for n = 3 the offsets are -2, 0 and 2; for n = 2
            // they are -1 and 1.
            for (int i = 0; i < n; i++)
                for (int j = 0; j < n; j++)
                    Spawn(prefabName, new Vector3(center.x + (i - (n - 1) * 0.5f) * 2f, high,
                        center.z + (j - (n - 1) * 0.5f) * 2f));
            yield return Wait(1f);
            // Newly spawned colliders must be synced before the raycast can hit them.
            Physics.SyncTransforms();
            var measured = high;
            // The ray is moved 0.3 m off the centre because with even n the centre falls on the
            // seam between tiles, as with n = 2; it starts 4 m above and reaches 4 m below the
            // laid height.
            if (Physics.Raycast(new Vector3(center.x + 0.3f, high + 4f, center.z + 0.3f), Vector3.down,
                    out var hit, 8f, LayerMask.GetMask("piece")))
                measured = hit.point.y;
            else Note("floor: no floor met under the middle of " + prefabName);
            // With no hit, the callback gets the highest ground height, not a measured top;
            // callers must yield through this coroutine before using the value.
            top(measured);
        }

        private static ItemDrop.ItemData Hammer(Player p)
        {
            // Reuses a hammer already in the inventory, found by item name, and adds one only when
            // none is there.
            return p.GetInventory().GetItem("$item_hammer") ?? p.GetInventory().AddItem("Hammer", 1, 1, 0, 0, "", false);
        }

        private static void Learn(Player p, Piece piece)
        {
            // Every resource item and the crafting station are marked known, then the recipe list
            // is rebuilt so the piece list built later can include the piece.
            foreach (var r in piece.m_resources) p.AddKnownItem(r.m_resItem.m_itemData);
            if (piece.m_craftingStation != null) p.m_knownStations[piece.m_craftingStation.m_name] = 1;
            p.UpdateKnownRecipesList();
        }

        private IEnumerator Select(Player p, string prefabName)
        {
            // Reset first so a result from an earlier selection cannot carry over if this one
            // stops early.
            _selected = false;
            var piece = ZNetScene.instance.GetPrefab(prefabName).GetComponent<Piece>();
            Learn(p, piece);
            var hammer = Hammer(p);
            // Equips only when the right hand does not already hold this hammer, then waits before
            // rebuilding the piece list.
            if (p.GetRightItem() != hammer) p.EquipItem(hammer);
            yield return Wait(0.8f);
            p.UpdateAvailablePiecesList();
            bool found = p.SetSelectedPiece(piece);
            p.SetupPlacementGhost();
            // Polls up to four seconds of real time, unaffected by time scale, for a ghost whose
            // prefab name matches.
            float until = Time.realtimeSinceStartup + 4f;
            while (Time.realtimeSinceStartup < until &&
                   (p.m_placementGhost == null || Utils.GetPrefabName(p.m_placementGhost) != prefabName))
                yield return null;
            // Success needs the piece to have been found in the list as well as a matching ghost;
            // a failure is recorded as a check with both facts.
            _selected = found && p.m_placementGhost != null && Utils.GetPrefabName(p.m_placementGhost) == prefabName;
            if (!_selected)
                Check(false, $"hammer: could not select {prefabName} (in the list {found}, ghost {(p.m_placementGhost != null ? p.m_placementGhost.name : "none")})");
        }

        // Aims without the mouse: the hammer reads the look direction, and the camera is switched off
        // and put where the player looks, so nothing smooths it away behind our back.
        private static void Look(Player p, Vector3 target)
        {
            p.SetLookDir((target - p.m_eye.position).normalized, 0f);
            p.UpdateEyeRotation();
            var cam = GameCamera.instance;
            // Disabling the camera keeps it from moving itself away from the pose set next;
            // AfterLane turns it back on.
            cam.enabled = false;
            cam.transform.SetPositionAndRotation(p.m_eye.position, Quaternion.LookRotation(target - p.m_eye.position));
        }

        // The hammer is aimed the way the real hammer is used, then clicked through Valheim's own
        // TryPlacePiece; whatever it put down is handed back to the lane, wherever that lands.
        private IEnumerator PlaceByHammer(Player p, string prefabName, Vector3 stand, Vector3 target, int rotation = 0)
        {
            // Cleared first so a failed run leaves no result from the previous placement behind.
            _placed = null;
            _clicked = false;
            var piece = ZNetScene.instance.GetPrefab(prefabName).GetComponent<Piece>();
            ClearCreatures(target, 30f);
            // The ground at the spot can be higher than ours, which hides the ghost; go around first.
            var off = stand - target;
            // Each angle swings the standing offset around the target; the list ends at 0 again,
            // so when no bearing works the click comes from the starting side.
            foreach (float deg in new[] { 0f, 45f, -45f, 90f, -90f, 135f, -135f, 180f, 0f })
            {
                var at = target + Quaternion.Euler(0f, deg, 0f) * off;
                // Stands at the starting height or 0.15 m above the ground there, whichever is
                // higher.
                at.y = Mathf.Max(stand.y, ZoneSystem.instance.GetGroundHeight(at) + 0.15f);
                Warp(p, at);
                yield return Wait(0.8f);
                p.m_placeRotation = rotation;
                p.m_manualSnapPoint = -1;
                Look(p, target);
                yield return null; // let the ghost follow in its own frame
                Look(p, target);
                p.UpdatePlacementGhost(false);
                var ghost = p.m_placementGhost;
                // A missing or inactive ghost counts as 99 m off, so it can never pass the 0.35 m
                // test.
                float off2 = ghost != null && ghost.activeSelf ? Utils.DistanceXZ(ghost.transform.position, target) : 99f;
                // The loop stops at the first bearing where the ghost lies within 0.35 m of the
                // target and the game calls the placement valid; every other bearing is written to
                // the notes.
                if (off2 < 0.35f && p.m_placementStatus == Player.PlacementStatus.Valid) break;
                Note($"hammer: from {deg:0} deg the ghost is {off2:0.00} m off, {p.m_placementStatus}");
            }
            // Dials that exist before the click; anything new afterwards is what this click
            // placed.
            var before = new HashSet<SundialPiece>(BuiltDials());
            Look(p, target);
            // The click happens even when no bearing passed, and its result and the status go into
            // _clicked and _status for the lane to check.
            _clicked = p.TryPlacePiece(piece);
            _status = p.m_placementStatus;
            if (_clicked) p.ConsumeResources(piece.m_resources, 0); // spend what the click costs
            yield return Wait(0.6f);
            // Only one new dial is kept, the first found, and null means no new SundialPiece
            // appeared; a found dial joins _spawned for cleanup.
            _placed = BuiltDials().FirstOrDefault(d => !before.Contains(d));
            if (_placed != null) _spawned.Add(_placed.gameObject);
        }

        private static void GiveCost(Player p, Piece piece)
        {
            foreach (var r in piece.m_resources)
            {
                int left = r.m_amount;
                // Resources are added in stacks no bigger than the item's stack size, so an amount
                // of 30 with a stack of 20 goes in as 20 then 10; the floor of 1 keeps a zero
                // stack size from looping forever.
                int perStack = Mathf.Max(1, r.m_resItem.m_itemData.m_shared.m_maxStackSize);
                while (left > 0)
                {
                    int row = Mathf.Min(left, perStack);
                    p.GetInventory().AddItem(r.m_resItem.gameObject, row);
                    left -= row;
                }
            }
        }

        private static string Cost(Player p, Piece piece)
        {
            // Gives each resource's prefab name with the inventory's count of that item, found by
            // its shared name.
            return string.Join(", ", piece.m_resources.Select(r =>
                r.m_resItem.name + " " + p.GetInventory().CountItems(r.m_resItem.m_itemData.m_shared.m_name)));
        }

        /// Removes the item drops lying within the radius.
        private static void ClearDrops(Vector3 at, float radius)
        {
            foreach (var d in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
                if (d != null && Vector3.Distance(d.transform.position, at) < radius) Remove(d.gameObject);
        }

        private static Dictionary<string, int> DropsNear(Vector3 at, float radius, Piece piece)
        {
            var counts = piece.m_resources.ToDictionary(r => r.m_resItem.name, r => 0);
            foreach (var d in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
            {
                // Counts only drops of this piece's own resources, summing stack sizes; a drop
                // exactly at the radius still counts, unlike in ClearDrops.
                if (d == null || Vector3.Distance(d.transform.position, at) > radius) continue;
                string n = Utils.GetPrefabName(d.gameObject);
                if (counts.ContainsKey(n)) counts[n] += d.m_itemData.m_stack;
            }
            return counts;
        }

        public static void TryStart(GameObject host)
        {
            // The variable's value is the report folder; unset or empty means the mod adds nothing
            // and patches nothing.
            string output = Environment.GetEnvironmentVariable("SUNDIAL_SELFTEST");
            if (string.IsNullOrEmpty(output)) return;
            Application.runInBackground = true; // keeps running when the window loses focus
            var argv = Environment.GetCommandLineArgs();
            // Stops one short of the end so argv[i + 1] always exists; if -savedir appears more
            // than once, the last one wins.
            for (int i = 0; i < argv.Length - 1; i++)
            {
                if (argv[i] == "-savedir" && !string.IsNullOrEmpty(argv[i + 1]))
                {
                    Directory.CreateDirectory(argv[i + 1]);
                    Utils.SetSaveDataPath(argv[i + 1]);
                    _saveDir = argv[i + 1];
                }
            }
            InstallHooks();
            // Unity calls Start after AddComponent returns, so _out is already set when Start
            // creates the folder.
            host.AddComponent<SelfTest>()._out = output;
        }

        private void Start()
        {
            // Creates the report folder, then listens for the log before Run begins, so errors
            // from the whole run are caught.
            Directory.CreateDirectory(_out);
            Application.logMessageReceived += OnLog;
            StartCoroutine(Run());
        }

        private void OnLog(string condition, string stackTrace, LogType type)
        {
            if (type != LogType.Exception && type != LogType.Error) return;
            _report.Add($"[{type}] {condition}\n{stackTrace}");
            // Only errors and exceptions are kept; those naming Sundial in message or stack count
            // against the mod and fail the final check.
            if ((condition + stackTrace).Contains("Sundial")) _ownErrors++;
        }

        private IEnumerator Run()
        {
            // Wait for the game's own start-up before touching anything.
            float timeout = Time.realtimeSinceStartup + 600f;
            // After ten minutes the run goes on even if start-up never finished.
            while ((FejdStartup.instance == null || ObjectDB.instance == null) && Time.realtimeSinceStartup < timeout)
                yield return null;
            yield return new WaitForSecondsRealtime(4f); // let the menu settle

            string joinTo = Environment.GetEnvironmentVariable("SUNDIAL_SELFTEST_JOIN");
            if (!string.IsNullOrEmpty(joinTo))
            {
                // Joining a server runs only the multiplayer scene, and only when a player exists
                // after joining.
                yield return StartCoroutine(Safe(EnterServer(joinTo)));
                if (Player.m_localPlayer != null) yield return StartCoroutine(Safe(MpScene()));
            }
            else
            {
              ResetConfig();
              yield return StartCoroutine(Safe(EnterWorld()));
              if (Player.m_localPlayer != null)
              {
                // RELOAD and the OLDLOAD pair each run alone; OLDLOAD2 runs the same OLDLOAD lane
                // with its argument set to true.
                if (Flag("RELOAD")) yield return Lane("RELOAD", ReloadScene());
                else if (Flag("OLDLOAD") || Flag("OLDLOAD2")) yield return Lane("OLDLOAD", OldLoadScene(Flag("OLDLOAD2")));
                else
                {
                // Otherwise every set flag runs, always in the order listed here.
                if (Flag("UNLOCK")) yield return Lane("UNLOCK", UnlockScene());
                if (Flag("RESEARCH")) yield return Lane("RESEARCH", Research());
                if (Flag("MATS")) yield return Lane("MATS", Materials());
                if (Flag("LANG")) yield return Lane("LANG", LangScene());
                if (Flag("SHADERS")) yield return Lane("SHADERS", ShaderScene());
                if (Flag("OPTICS")) yield return Lane("OPTICS", OpticsScene());
                if (Flag("SIDES")) yield return Lane("SIDES", SidesScene());
                if (Flag("CHALK")) yield return Lane("CHALK", ChalkScene());
                if (Flag("SHADOW")) yield return Lane("SHADOW", ShadowScene());
                if (Flag("BRONZE")) yield return Lane("BRONZE", BronzeScene());
                if (Flag("WORLD")) yield return Lane("WORLD", WorldTest());
                if (Flag("CIRCLE")) yield return Lane("CIRCLE", CircleTest());
                if (Flag("VARIANTS")) yield return Lane("VARIANTS", VariantsTest());
                if (Flag("RING")) yield return Lane("RING", RingTest());
                if (Flag("HAMMER")) yield return Lane("HAMMER", HammerScene());
                if (Flag("WALK")) yield return Lane("WALK", WalkScene());
                if (Flag("SNAP")) yield return Lane("SNAP", SnapScene());
                if (Flag("REMOVE")) yield return Lane("REMOVE", RemoveScene());
                if (Flag("WEAR")) yield return Lane("WEAR", WearScene());
                if (Flag("FLICKER")) yield return Lane("FLICKER", FlickerScene());
                if (Flag("INPUT")) yield return Lane("INPUT", InputScene());
                if (Flag("WARD")) yield return Lane("WARD", WardScene());
                if (Flag("ROTATE")) yield return Lane("ROTATE", RotateScene());
                }
              }
              else Check(false, "world: no player");
            }

            // The own-errors check and the result line are added last, after all lanes, so they
            // sum up the whole run.
            Check(_ownErrors == 0, $"no errors or exceptions from this mod ({_ownErrors})");
            _report.Add($"RESULT pass {_pass} fail {_fail}");
            // Overwrites any earlier Flush with the full report before unsubscribing and quitting
            // half a second later.
            File.WriteAllLines(Path.Combine(_out, "report.txt"), _report);
            Application.logMessageReceived -= OnLog;
            yield return new WaitForSecondsRealtime(0.5f);
            Application.Quit();
        }

        private void Flush()
        {
            // Rewrites the whole file, so the report on disk holds everything so far even if the
            // run never reaches its end.
            File.WriteAllLines(Path.Combine(_out, "report.txt"), _report);
        }

        // ------------------------------------------------------------------ lanes

        /// Finishes the menus by doing what the world button does, since the real one is out of reach
        /// from here: existing worlds are loaded untouched, new ones are created first.
        private IEnumerator EnterWorld()
        {
            var startup = FejdStartup.instance;
            if (startup == null) { _report.Add("world: no FejdStartup"); yield break; }
            // The reload lanes reuse the saved profile and world; every other run makes a fresh
            // profile and a new world.
            bool existing = Flag("RELOAD") || Flag("OLDLOAD") || Flag("OLDLOAD2");
            if (!existing)
            {
                var profile = new PlayerProfile("sundialtester", FileHelpers.FileSource.Local);
                profile.SetName("Gnomon");
                profile.m_firstSpawn = false;
                profile.Save();
            }
            Game.SetProfile("sundialtester", FileHelpers.FileSource.Local);
            // A new world gets a fixed seed name, so each fresh run gets the same terrain.
            var world = existing
                ? World.GetCreateWorld("SundialTest", FileHelpers.FileSource.Local)
                : new World("SundialTest", "5WiduRATPm") { m_fileSource = FileHelpers.FileSource.Local };
            if (!existing) world.SaveWorldFWLData(DateTime.Now);
            startup.m_world = world;
            startup.m_startingWorld = true;
            ZNet.SetServer(true, false, false, world.m_name, "", world);
            ZNet.ResetServerHost();
            startup.TransitionToMainScene();
            _report.Add("world: loading " + world.m_name + " seed " + world.m_seedName);
            float timeout = Time.realtimeSinceStartup + 300f;
            // Waits up to five minutes for a player and a scene, and for any teleport to end,
            // before the spawn is trusted.
            while ((Player.m_localPlayer == null || ZNetScene.instance == null ||
                    Player.m_localPlayer.IsTeleporting()) && Time.realtimeSinceStartup < timeout)
                yield return null;
            if (Player.m_localPlayer == null) { _report.Add("world: player never spawned"); yield break; }
            yield return new WaitForSecondsRealtime(6f);
            // The settled spawn becomes the centre that FindSpot searches out from.
            _home = Player.m_localPlayer.transform.position;
            _report.Add("world: spawned at " + _home);
        }

        /// Writes the game's light, weather and stone pillar setup into the report.
        private IEnumerator Research()
        {
            var env = EnvMan.instance;
            _report.Add($"env: dayLengthSec {env.m_dayLengthSec}, light {env.m_dirLight?.name} shadows {env.m_dirLight?.shadows} strength {env.m_dirLight?.shadowStrength}");
            _report.Add($"quality: shadowDistance {QualitySettings.shadowDistance} cascades {QualitySettings.shadowCascades} shadows {QualitySettings.shadows} res {QualitySettings.shadowResolution}");
            foreach (var e in env.m_environments)
                _report.Add($"envsetup '{e.m_name}': sunAngle {e.m_sunAngle} dayInt {e.m_lightIntensityDay} nightInt {e.m_lightIntensityNight} wet {e.m_isWet} fogDay {e.m_fogDensityDay} alwaysDark {e.m_alwaysDark}");
            foreach (var b in env.m_biomes)
                _report.Add($"biome '{b.m_name}' {b.m_biome}: " + string.Join(", ", b.m_environments.Select(x => x.m_environment + "×" + x.m_weight)));
            // the light direction the game gives at set times of day, beside the model's
            env.m_debugTimeOfDay = true;
            env.m_debugEnv = "Clear"; // clear weather throughout the survey
            // Each step sets the time of day, waits 0.6 s of real time, then logs the game's light
            // beside SunModel's; with no current environment the model uses a 60 degree sun angle.
            foreach (float frac in new[] { 0.2f, 0.3f, 0.4f, 0.5f, 0.6f, 0.7f, 0.8f, 0.95f })
            {
                env.m_debugTime = frac;
                yield return new WaitForSecondsRealtime(0.6f);
                var f = env.m_dirLight.transform.forward;
                var m = Sundial.Core.SunModel.LightForward(frac, env.GetCurrentEnvironment()?.m_sunAngle ?? 60f);
                _report.Add($"light f={frac:0.00}: game {f} model ({m.X:0.000}, {m.Y:0.000}, {m.Z:0.000}) intensity {env.m_dirLight.intensity:0.00} smooth {env.m_smoothDayFraction:0.000}");
            }
            // The pillar's details are written only when its prefab exists; afterwards the report
            // is flushed to disk.
            var pillar = ZNetScene.instance.GetPrefab("stone_pillar");
            if (pillar != null)
            {
                _report.Add("stone_pillar components: " + string.Join(", ", pillar.GetComponentsInChildren<Component>(true).Select(c => c.gameObject.name + ":" + c.GetType().Name)));
                var piece = pillar.GetComponent<Piece>();
                var wnt = pillar.GetComponent<WearNTear>();
                _report.Add($"stone_pillar piece: name {piece?.m_name} cat {piece?.m_category} station {piece?.m_craftingStation?.name} reqs " +
                    string.Join(",", (piece?.m_resources?.Select(r => r.m_resItem?.name + "×" + r.m_amount) ?? new string[0])) +
                    $" groundOnly {piece?.m_groundOnly} wnt material {wnt?.m_materialType} health {wnt?.m_health} new {wnt?.m_new?.name} worn {wnt?.m_worn?.name} broken {wnt?.m_broken?.name}");
                foreach (var r in pillar.GetComponentsInChildren<MeshRenderer>(true))
                    _report.Add($"  renderer {r.gameObject.name}: mats " + string.Join(",", r.sharedMaterials.Select(m => m?.name + "/" + m?.shader?.name)));
            }
            Flush();
        }
    }
}
