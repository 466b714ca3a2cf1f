// Stand-in for more of the Unity engine: matrices, primitives, particle systems, render textures,
// shader property lists and system facts, as the plug-in's self-test touches them. Nothing is drawn.
using System;
using System.Linq;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }

    public struct Matrix4x4
    {
        // Column-major 4x4, as the engine keeps it.
        float[] _m;
        float M(int r, int c) => _m == null ? (r == c ? 1f : 0f) : _m[c * 4 + r];
        public static Matrix4x4 identity => TRS(Vector3.zero, Quaternion.identity, Vector3.one);
        public static Matrix4x4 TRS(Vector3 t, Quaternion q, Vector3 s)
        {
            var m = new Matrix4x4 { _m = new float[16] };
            Vector3 x = q * new Vector3(s.x, 0, 0), y = q * new Vector3(0, s.y, 0), z = q * new Vector3(0, 0, s.z);
            m._m[0] = x.x; m._m[1] = x.y; m._m[2] = x.z;
            m._m[4] = y.x; m._m[5] = y.y; m._m[6] = y.z;
            m._m[8] = z.x; m._m[9] = z.y; m._m[10] = z.z;
            m._m[12] = t.x; m._m[13] = t.y; m._m[14] = t.z; m._m[15] = 1f;
            return m;
        }
        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            var m = new Matrix4x4 { _m = new float[16] };
            for (int r = 0; r < 4; r++)
                for (int c = 0; c < 4; c++)
                {
                    float v = 0f;
                    for (int k = 0; k < 4; k++) v += a.M(r, k) * b.M(k, c);
                    m._m[c * 4 + r] = v;
                }
            return m;
        }
        public Vector3 MultiplyPoint3x4(Vector3 p) => new Vector3(
            M(0, 0) * p.x + M(0, 1) * p.y + M(0, 2) * p.z + M(0, 3),
            M(1, 0) * p.x + M(1, 1) * p.y + M(1, 2) * p.z + M(1, 3),
            M(2, 0) * p.x + M(2, 1) * p.y + M(2, 2) * p.z + M(2, 3));
        /// <summary>
        /// Returns the 3x4 result with no divide by w, unlike Unity's MultiplyPoint, which divides
        /// by the projected w.
        /// </summary>
        public Vector3 MultiplyPoint(Vector3 p) => MultiplyPoint3x4(p);
        public Vector3 MultiplyVector(Vector3 v) => new Vector3(
            M(0, 0) * v.x + M(0, 1) * v.y + M(0, 2) * v.z,
            M(1, 0) * v.x + M(1, 1) * v.y + M(1, 2) * v.z,
            M(2, 0) * v.x + M(2, 1) * v.y + M(2, 2) * v.z);
    }

    public class ParticleSystem : Component
    {
        public struct TrailModule { public bool enabled { get; set; } }
        /// <summary>
        /// Setting enabled on the returned copy changes nothing here, unlike Unity, where the
        /// module struct writes through to its particle system.
        /// </summary>
        public TrailModule trails { get; } = new TrailModule();
    }
    public class ParticleSystemRenderer : Renderer { }

    public static class Graphics
    {
        /// <summary>
        /// Empty: nothing is copied into dest, unlike Unity, which renders source into it.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest) { }
    }

    public static class RenderSettings
    {
        public static Color ambientLight { get; set; } = new Color(0.4f, 0.4f, 0.4f);
        public static float ambientIntensity { get; set; } = 1f;
        public static bool fog { get; set; } = true;
        public static float fogDensity { get; set; } = 0.01f;
        public static Light sun { get; set; }
    }

    public static class SystemInfo
    {
        public static string graphicsDeviceType => "Null";
        public static string graphicsDeviceName => "stand-in (nothing is drawn)";
    }
}

namespace UnityEngine.Rendering
{
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture, Int }
}
