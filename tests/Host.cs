/*
 * Brings the plug-in up once per test process in the way the loader does, then the start menu and
 * a world, so every test class shares one booted game. Tests run one at a time because they share
 * that world. Place and SetHour then act on it through the local player and the net time.
 */
using System;
using System.IO;
using BepInEx;
using Sundial;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Sundial.Tests
{
    /// <summary>Starts the plug-in once as the loader does, then the game's menu and a world.</summary>
    internal static class Host
    {
        internal static GameObject PluginObject;
        static bool _booted;

        internal static void Boot()
        {
            // Boot is called from each test class constructor, so this guard keeps the plug-in and
            // world from being built twice.
            if (_booted) return;
            _booted = true;
            // A new temp folder each run means no settings file from an earlier run is picked up.
            Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "sundial-tests-" + Guid.NewGuid().ToString("N"));
            PluginObject = new GameObject("BepInEx_Manager");
            PluginObject.AddComponent<SundialPlugin>();
            var menu = new GameObject("FejdStartup").AddComponent<FejdStartup>();
            Engine.Step();
            menu.TransitionToMainScene();
            Engine.Step();
        }

        internal static Player Player => Player.m_localPlayer;

        internal static GameObject Place(string prefab, Vector3 offset, float yaw = 0f)
        {
            Vector3 at = Player.transform.position + offset;
            // The offset's height is replaced by the ground height, so a piece is always put on
            // the terrain.
            at.y = ZoneSystem.instance.GetGroundHeight(at);
            var piece = ZNetScene.instance.GetPrefab(prefab).GetComponent<Piece>();
            var go = Player.PlacePiece(piece, at, Quaternion.Euler(0f, yaw, 0f));
            Engine.Run(3f);
            return go;
        }

        internal static void SetHour(double hours)
        {
            // Hours become seconds of the day: with a 1200 s day, 9.5 hours gives 1200 * 9.5 / 24
            // = 475 s.
            ZNet.instance.SetNetTime(EnvMan.instance.m_dayLengthSec * hours / 24.0);
            Engine.Step();
        }
    }
}
