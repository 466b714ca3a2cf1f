// Does the loader's and the game's part, no more: creates the plug-in as BepInEx would, opens the
// game's menu (vanilla prefabs, item database), loads a world, places a sundial and a sun circle
// through the player's placement, reads the dial at two times of day, and unloads the plug-in.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using Jotunn.Managers;
using Sundial;
using Sundial.Gameplay;
using UnityEngine;

Paths.ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
var host = new GameObject("BepInEx_Manager");
host.AddComponent<SundialPlugin>();                 // Awake: settings, texts, pieces, ring, patches
System.Console.WriteLine("settings: " + SundialPlugin.Instance.Config.ConfigFilePath);

var menu = new GameObject("FejdStartup").AddComponent<FejdStartup>();   // vanilla prefabs, ObjectDB
Engine.Step();
if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("SUNDIAL_SELFTEST")))
{
    // The self-test loads its own world; the game runs until it quits.
    for (int frame = 0; frame < 100000 && !Application.quitting; frame++) Engine.Step(0.05f);
    System.Console.WriteLine("self-test finished: " + Application.quitting);
    return;
}
menu.TransitionToMainScene();
Engine.Step();                                      // Game.Start runs, with the plug-in's postfix

foreach (var piece in PieceManager.Instance.Pieces)
{
    var p = piece.Piece;
    System.Console.WriteLine($"piece {piece.PiecePrefab.name}: {Localization.instance.Localize(p.m_name)}, " +
        $"recipe {string.Join(",", p.m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount))}, " +
        $"station {p.m_craftingStation?.name ?? "none"}, enabled {p.m_enabled}");
}
var ring = ObjectDB.instance.GetRecipe(ObjectDB.instance.GetItemPrefab(RingDial.Prefab).GetComponent<ItemDrop>().m_itemData);
System.Console.WriteLine($"item {RingDial.Prefab}: recipe {string.Join(",", ring.m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount))}, station {ring.m_craftingStation?.name}");

Player player = Player.m_localPlayer;
Vector3 at = player.transform.position + new Vector3(3f, 0f, 3f);
at.y = ZoneSystem.instance.GetGroundHeight(at);
var dial = player.PlacePiece(ZNetScene.instance.GetPrefab(Pieces.SundialPrefab).GetComponent<Piece>(), at, Quaternion.identity);
Vector3 circleAt = player.transform.position + new Vector3(-20f, 0f, 0f);
circleAt.y = ZoneSystem.instance.GetGroundHeight(circleAt);
Vector3 rim = circleAt + new Vector3(4f, 0f, 0f);
float before = ZoneSystem.instance.GetGroundHeight(rim);
player.PlacePiece(ZNetScene.instance.GetPrefab(Pieces.CirclePrefab).GetComponent<Piece>(), circleAt, Quaternion.identity);
Engine.Run(4f);
System.Console.WriteLine($"sun circle at {circleAt}: ground 4 m out {before:0.00} -> {ZoneSystem.instance.GetGroundHeight(rim):0.00} m");

var sundial = dial.GetComponent<SundialPiece>();
// Turned by hand, as a player does: look at it, hold AltPlace and roll the wheel a notch each way.
player.SetHover(dial);
ZInput.SetButton("AltPlace", true);
foreach (float notch in new[] { 0.1f, -0.1f })
{
    ZInput.SetMouseScrollWheel(notch);
    Engine.Step();
    ZInput.SetMouseScrollWheel(0f);
    Engine.Run(0.5f);
}
ZInput.SetButton("AltPlace", false);
Engine.Run(3f);
foreach (float hour in new[] { 9.5f, 15f })
{
    ZNet.instance.SetNetTime(EnvMan.instance.m_dayLengthSec * hour / 24.0);
    Engine.Step();
    System.Console.WriteLine($"at {hour:00.00} h, hover text:\n  " + sundial.GetHoverText().Replace("\n", "\n  "));
}
foreach (var language in new[] { "English", "German" })
{
    Localization.instance.SetLanguage(language);
    System.Console.WriteLine($"{language}: {Lang.T("piece_sundial")} / {Lang.T("item_sundial_ring")}");
}

UnityEngine.Object.Destroy(host);                   // OnDestroy: patches removed
System.Console.WriteLine("unloaded");

