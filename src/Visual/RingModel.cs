/*
 * The ring dial's model: a bronze band hanging upright, with the hole the sunlight comes through
 * and a loop for its cord at the top.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Sundial.Visual
{
    internal static class RingModel
    {
        public const float Radius = 0.045f;
        public const float Width = 0.012f;
        public const float Thickness = 0.0025f;

        public static GameObject Create()
        {
            Mats.Init();
            var root = new GameObject("Sundial_RingModel");

            // The band, lathed about its own axis and stood upright.
            var mb = new MeshBuilder();
            var band = new List<Vector2>
            {
                new Vector2(Radius - Thickness, -Width * 0.5f),
                new Vector2(Radius, -Width * 0.5f),
                new Vector2(Radius, Width * 0.5f),
                new Vector2(Radius - Thickness, Width * 0.5f),
                new Vector2(Radius - Thickness, -Width * 0.5f),
            };
            MeshKit.Lathe(mb, band, 48, 1f, 10f);
            var ring = MeshKit.Part(root.transform, "band", mb.ToMesh("Sundial_Ring"), Mats.Bronze);
            ring.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);

            // The hanger loop on top.
            mb = new MeshBuilder();
            MeshKit.Cylinder(mb, new Vector3(0f, Radius, 0f), new Vector3(0f, Radius + 0.006f, 0f), 0.004f, 0.004f, 12, false, true);
            MeshKit.Part(root.transform, "hanger", mb.ToMesh("Sundial_RingHanger"), Mats.Bronze);
            return root;
        }
    }
}
