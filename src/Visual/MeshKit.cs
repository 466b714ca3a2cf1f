/*
 * Shapes the models are made of, added to a MeshBuilder: solids of revolution from a profile
 * (Lathe), flat discs, spheres and tapered cylinders; and the child objects that carry a mesh
 * (Part) or only a place (Child).
 */
using System.Collections.Generic;
using UnityEngine;

namespace Sundial.Visual
{
    internal static class MeshKit
    {
        /// <summary>
        /// Turns a profile of (radius, height) points about the Y axis. The texture wraps uTiles
        /// times round and runs vPerMetre times per metre along the profile.
        /// </summary>
        public static void Lathe(MeshBuilder mb, IList<Vector2> profile, int segments, float uTiles, float vPerMetre)
        {
            int n = profile.Count;
            if (n < 2 || segments < 3) return;
            // Each profile point's normal in the (radius, height) plane, averaged over its two edges.
            var normals = new Vector2[n];
            var along = new float[n];
            for (int i = 0; i < n; i++)
            {
                Vector2 prev = profile[Mathf.Max(0, i - 1)], next = profile[Mathf.Min(n - 1, i + 1)];
                Vector2 d = (next - prev).normalized;
                normals[i] = new Vector2(d.y, -d.x);
                if (i > 0) along[i] = along[i - 1] + Vector2.Distance(profile[i - 1], profile[i]);
            }
            var rings = new int[n, segments + 1];
            for (int s = 0; s <= segments; s++)
            {
                float a = 2f * Mathf.PI * s / segments;
                float c = Mathf.Cos(a), sn = Mathf.Sin(a);
                for (int i = 0; i < n; i++)
                {
                    Vector2 p = profile[i];
                    var pos = new Vector3(p.x * c, p.y, p.x * sn);
                    var nor = new Vector3(normals[i].x * c, normals[i].y, normals[i].x * sn);
                    rings[i, s] = mb.Add(pos, nor, new Vector2(uTiles * s / segments, along[i] * vPerMetre));
                }
            }
            for (int i = 0; i < n - 1; i++)
                for (int s = 0; s < segments; s++)
                    Facing(mb, rings[i, s], rings[i + 1, s], rings[i + 1, s + 1], rings[i, s + 1]);
        }

        /// <summary>
        /// A flat disc facing up. Texture coordinates run uvRadius out from 0.5 at the centre; the
        /// first segment starts turnDeg round from +X.
        /// </summary>
        public static void Disc(MeshBuilder mb, Vector3 centre, float radius, int segments, float uvRadius, float turnDeg = 0f)
        {
            int mid = mb.Add(centre, Vector3.up, new Vector2(0.5f, 0.5f));
            var rim = new int[segments + 1];
            for (int s = 0; s <= segments; s++)
            {
                float a = (turnDeg + 360f * s / segments) * Mathf.Deg2Rad;
                float x = Mathf.Cos(a), z = Mathf.Sin(a);
                rim[s] = mb.Add(centre + new Vector3(x * radius, 0f, z * radius), Vector3.up,
                    new Vector2(0.5f + x * uvRadius, 0.5f + z * uvRadius));
            }
            for (int s = 0; s < segments; s++)
            {
                // Wound so the face looks up.
                mb.Tri(mid, rim[s + 1], rim[s]);
            }
        }

        public static void Sphere(MeshBuilder mb, Vector3 centre, float radius, int segments, int rings)
        {
            var idx = new int[rings + 1, segments + 1];
            for (int r = 0; r <= rings; r++)
            {
                float phi = Mathf.PI * r / rings;
                for (int s = 0; s <= segments; s++)
                {
                    float a = 2f * Mathf.PI * s / segments;
                    var n = new Vector3(Mathf.Sin(phi) * Mathf.Cos(a), Mathf.Cos(phi), Mathf.Sin(phi) * Mathf.Sin(a));
                    idx[r, s] = mb.Add(centre + n * radius, n, new Vector2((float)s / segments, 1f - (float)r / rings));
                }
            }
            for (int r = 0; r < rings; r++)
                for (int s = 0; s < segments; s++)
                    Facing(mb, idx[r, s], idx[r + 1, s], idx[r + 1, s + 1], idx[r, s + 1]);
        }

        /// <summary>A tube from one point to another, tapering from r0 to r1, closed where asked.</summary>
        public static void Cylinder(MeshBuilder mb, Vector3 from, Vector3 to, float r0, float r1, int segments, bool capFrom, bool capTo)
        {
            Vector3 axis = to - from;
            float length = axis.magnitude;
            if (length < 1e-6f) return;
            mb.Push(from, Quaternion.FromToRotation(Vector3.up, axis / length));
            Lathe(mb, new List<Vector2> { new Vector2(r0, 0f), new Vector2(r1, length) }, segments, 1f, 1f);
            if (capTo) Disc(mb, new Vector3(0f, length, 0f), r1, segments, 0.5f);
            if (capFrom)
            {
                mb.Push(Vector3.zero, Quaternion.Euler(180f, 0f, 0f));
                Disc(mb, Vector3.zero, r0, segments, 0.5f);
                mb.Pop();
            }
            mb.Pop();
        }

        /// <summary>How often a texture of tiles this size goes round a circle, at least once.</summary>
        public static float Tiles(float radius, float tileMetres)
        {
            return Mathf.Max(1f, Mathf.Round(2f * Mathf.PI * radius / tileMetres));
        }

        /// <summary>An empty child placed at a local position.</summary>
        public static Transform Child(Transform parent, string name, Vector3 localPosition = default)
        {
            var go = new GameObject(name) { layer = parent.gameObject.layer };
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPosition;
            return go.transform;
        }

        /// <summary>A child that shows a mesh in a material, casting shadows unless told not to.</summary>
        public static MeshRenderer Part(Transform parent, string name, Mesh mesh, Material material, bool castShadows = true)
        {
            Transform t = Child(parent, name);
            t.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = t.gameObject.AddComponent<MeshRenderer>();
            r.sharedMaterial = material;
            r.shadowCastingMode = castShadows ? UnityEngine.Rendering.ShadowCastingMode.On : UnityEngine.Rendering.ShadowCastingMode.Off;
            return r;
        }

        // A quad wound to face outward, along its corners' normals.
        private static void Facing(MeshBuilder mb, int a, int b, int c, int d)
        {
            Vector3 pa = mb.Vertices[a], pb = mb.Vertices[b], pc = mb.Vertices[c], pd = mb.Vertices[d];
            Vector3 n = mb.Normals[a] + mb.Normals[b] + mb.Normals[c] + mb.Normals[d];
            Vector3 face = Vector3.Cross(pb - pa, pc - pa) + Vector3.Cross(pc - pa, pd - pa);
            if (Vector3.Dot(face, n) >= 0f) mb.Quad(a, b, c, d);
            else mb.Quad(a, d, c, b);
        }
    }
}
