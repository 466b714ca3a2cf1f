/*
 * Builds the sundial circle as procedural Unity meshes and animates its seventeen stones, thirteen
 * hour stones and four low declination blocks, which sink below the paving and rise again whenever
 * the layout turns to a new yaw. Create runs BuildStatic, which lays out the kerb, paving, step,
 * gnomon, nodus, stones, spare pile and colliders, and then SetLatitude, which places the hour
 * stones on azimuths taken from the latitude. DriveYaw advances each stone's travel value.
 * ApplyHeights turns that value into height, collider state and visibility. DriveYaw also toggles
 * the pile and a chalk guide. The dial members answer shadow queries in a frame whose origin is
 * the gnomon foot at paving level, turned by the shown yaw.
 */
using Sundial.Core;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Sundial.Visual
{
    /// <summary>
    /// Geometry is generated once and cached in static fields. Runtime state lives in the Stone
    /// list, whose indices match Specs: 0 to 12 are the hours 6 to 18, and 13 to 16 are the
    /// declination blocks.
    /// </summary>
    internal sealed class SunCircleModel : MonoBehaviour, IDialModel
    {
        /// <summary>
        /// Paving surface height in model space. Stone heights, collider tops and chalk layers are
        /// all measured from it.
        /// </summary>
        public const float Top = 0.15f;
        public const float PavingRadius = 4.42f;
        public const float OuterRadius = 4.74f;
        /// <summary>
        /// Hour stones stand on this radius. The declination blocks use 3.95 instead, both in
        /// SetLatitude and in BuildGuide.
        /// </summary>
        public const float RingRadius = 4.0f;
        /// <summary>
        /// Outer edge of the annulus where OnSurface accepts marks. The inner edge is StepRadius
        /// plus 0.06.
        /// </summary>
        public const float MarkRadius = 4.34f;
        public const float StepRadius = 0.86f;
        public const float StepHeight = 0.12f;
        /// <summary>
        /// Nodus height above the paving in the dial frame. In model space the ball sits at this
        /// height plus Top.
        /// </summary>
        public const float NodusHeight = 2.68f;
        private const float BallRadius = 0.085f;
        private const float Bottom = -1.0f;
        private const float TileMeters = 3.2f;

        // 2.2 seconds to rise, 1.6 to sink.
        private const float RiseSeconds = 2.2f;
        /// <summary>
        /// Seconds of rise delay per stone step away from noon, used by StoneDelay.
        /// </summary>
        private const float RiseStagger = 0.32f;
        private const float SinkSeconds = 1.6f;

        /// <summary>
        /// NaN until the first SetLatitude. The NaN makes that first call always apply.
        /// </summary>
        public double Latitude { get; private set; } = double.NaN;
        /// <summary>
        /// Latitude the guide was last built for. NaN compares unequal to every value, so the first
        /// ShowGuide builds the guide.
        /// </summary>
        private double _guideLatitude = double.NaN;

        /// <summary>
        /// Built once and shared by all instances. Its order, hours 6 to 18 and then the four
        /// blocks, is relied on by StoneDelay, Bind's child names and every index loop.
        /// </summary>
        private static readonly StoneSpec[] Specs = BuildSpecs();

        // hour, or NaN for a declination line; position around the circle (true-north clock)
        private struct StoneSpec
        {
            public float Hours;
            public float Azimuth;
            public float W, D, H;      // footprint and height, metres
            /// <summary>
            /// Ratio of the top section to the foot section, fed to Section.
            /// </summary>
            public float Taper;
            /// <summary>
            /// Amplitude in metres of the noise displacement applied in Monolith.
            /// </summary>
            public float Rough;
            /// <summary>
            /// Seeds Jitter and Noise3, so each stone gets the same shape and tilt every time it is
            /// built.
            /// </summary>
            public int Seed;
        }

        private sealed class Stone
        {
            public Transform T;
            public BoxCollider Col;
            public Renderer[] Renderers;
            /// <summary>
            /// Travel from 0, sunk with renderers hidden, to 1, up with its collider allowed.
            /// ApplyHeights smooths it into a height.
            /// </summary>
            public float U;
            /// <summary>
            /// Seconds of the rise clock to wait before this stone starts rising.
            /// </summary>
            public float Delay;
            /// <summary>
            /// Last renderer state written, so ApplyHeights toggles renderers only when the state
            /// changes.
            /// </summary>
            public bool Shown = true;
        }

        private static StoneSpec[] BuildSpecs()
        {
            var list = new List<StoneSpec>();
            for (int h = 6; h <= 18; h++)
            {
                StoneSpec s;
                if (h == 12)
                {
                    // Noon is the tallest, heaviest stone.
                    s = new StoneSpec { W = 0.95f, D = 0.44f, H = 2.35f, Taper = 0.72f, Rough = 0.045f };
                }
                else if (h == 6 || h == 18)
                {
                    // The six and eighteen stones, each the tallest of the three lesser pairs.
                    s = new StoneSpec { W = 0.62f, D = 0.42f, H = 2.00f, Taper = 0.70f, Rough = 0.040f };
                }
                else if (h == 9 || h == 15)
                {
                    s = new StoneSpec { W = 0.74f, D = 0.42f, H = 1.85f, Taper = 0.70f, Rough = 0.040f };
                }
                else
                {
                    s = new StoneSpec { W = 0.44f, D = 0.34f, H = 1.38f, Taper = 0.74f, Rough = 0.032f };
                }
                // Hour stones are seeded 106 to 118. Azimuth is left at 0 here because SetLatitude
                // computes it from the hour.
                s.Hours = h; s.Seed = 100 + h;
                list.Add(s);
            }
            // the four declination stones: low blocks at fixed azimuths
            foreach (float az in new float[] { 118f, 146f, 214f, 242f })
            {
                // A NaN hour marks a declination block throughout the class, and its Azimuth is
                // used as given.
                list.Add(new StoneSpec { Hours = float.NaN, Azimuth = az,
                    W = 0.9f, D = 0.66f, H = 0.72f, Taper = 0.62f, Rough = 0.070f, Seed = (int)az });
            }
            return list.ToArray();
        }

        /// <summary>
        /// Stone meshes keyed by spec index, shared across every circle and the spare pile. An
        /// entry whose Unity mesh was destroyed compares equal to null and is rebuilt.
        /// </summary>
        private static readonly Dictionary<int, Mesh> MeshCache = new Dictionary<int, Mesh>();

        /// <summary>
        /// The order of steps matters. BuildStatic creates the stones, SetLatitude then places
        /// them, and the NaN yaw makes the first DriveYaw snap to its target. The model starts with
        /// every stone up and the pile hidden.
        /// </summary>
        public static SunCircleModel Create(double latitudeDeg)
        {
            var go = new GameObject("circle");
            var model = go.AddComponent<SunCircleModel>();
            model.BuildStatic();
            model.SetLatitude(latitudeDeg);
            model._shownYaw = float.NaN;
            model.SetAll(1f);
            model.ShowPile(false);
            return model;
        }

        /// <summary>
        /// Recovers references from the child hierarchy by name when _layout is unset. A model
        /// built by BuildStatic already has it and returns at once. Stones missing by name are
        /// skipped, so the list can be shorter than Specs, and the index loops guard against that.
        /// </summary>
        public void Bind()
        {
            if (_layout != null) return;
            _layout = transform.Find("layout");
            _chalk = transform.Find("chalk");
            _pile = transform.Find("pile");
            if (_layout == null) return;

            for (int i = 0; i < Specs.Length && i < _layout.childCount; i++)
            {
                var t = _layout.Find("stone" + i);
                if (t == null) continue;
                _stones.Add(new Stone {
                    T = t, Col = t.GetComponent<BoxCollider>(),
                    Renderers = t.GetComponentsInChildren<Renderer>(true), U = 1f,
                    Delay = StoneDelay(i) });
            }
        }

        // Stones rise outward from noon; the declination stones come last.
        private static float StoneDelay(int i)
        {
            // Worked: noon (index 6) starts at 0 s, the 9 and 15 stones at 0.96 s, and the 6 and
            // 18 stones at 1.92 s. The blocks follow at 2.24, 2.40, 2.56 and 2.72 s.
            if (i >= 13) return (7 + (i - 13) * 0.5f) * RiseStagger;   // the declination lines, last and low
            return Mathf.Abs(i - 6) * RiseStagger;
        }

        // Kerb outline, turned into the kerb mesh.
        internal static Vector2[] KerbProfile
        {
            get
            {
                // Each pair is (radius, height), running from the buried outer foot up and then
                // inward. The last point ends at 4.40, just inside PavingRadius, so the paving
                // disc overlaps the kerb's inner lip and no gap shows.
                return new[]
                {
                    new Vector2(OuterRadius, Bottom),
                    new Vector2(OuterRadius, 0.10f),   // socket
                    new Vector2(4.71f, 0.185f),        // chamfer
                    new Vector2(4.65f, 0.215f),        // channel depth
                    new Vector2(4.47f, 0.210f),        // drain
                    new Vector2(4.43f, 0.175f),
                    new Vector2(4.40f, Top)
                };
            }
        }

        // ---- Geometry ----------------------------------------------------------

        private void BuildStatic()
        {
            // Materials must exist before any Part call below reads them.
            Mats.Init();

            var kerbP = new List<Vector2>(KerbProfile);
            var kerb = new MeshBuilder();
            MeshKit.Lathe(kerb, kerbP, 96, MeshKit.Tiles(OuterRadius, 0.8f), 0.8f);
            // cap the bottom
            kerb.Push(new Vector3(0f, Bottom, 0f), Quaternion.Euler(180f, 0f, 0f));
            // The base disc sits at Bottom, turned to face down, and closes the underside of the
            // lathed kerb.
            MeshKit.Disc(kerb, Vector3.zero, OuterRadius, 96, OuterRadius * 0.8f);
            kerb.Pop();
            MeshKit.Part(transform, "kerb", kerb.ToMesh("SunCircle_Kerb"), Mats.Stone);

            // paving
            var pave = new MeshBuilder();
            MeshKit.Disc(pave, new Vector3(0f, Top, 0f), PavingRadius, 96, PavingRadius / TileMeters);
            // Falls back to the stone material when no paving material exists. receiveShadows
            // keeps the gnomon's shadow visible on the paving, which the dial is read against.
            MeshKit.Part(transform, "paving", pave.ToMesh("SunCircle_Paving"), Mats.Paving ?? Mats.Stone, false).receiveShadows = true;

            // step
            var stepP = new List<Vector2>
            {
                new Vector2(StepRadius, Top - 0.02f),
                new Vector2(StepRadius, Top + 0.09f),
                new Vector2(0.82f, Top + 0.12f),
                new Vector2(0f, Top + 0.12f)
            };
            // The step rises from just below the paving to Top plus 0.12, the height the gnomon is
            // placed at below.
            var stepMb = new MeshBuilder();
            MeshKit.Lathe(stepMb, stepP, 40, MeshKit.Tiles(StepRadius, 0.8f), 0.8f);
            MeshKit.Part(transform, "step", stepMb.ToMesh("SunCircle_Step"), Mats.Stone);

            // gnomon
            if (_menhir == null)
            {
                // The gnomon mesh is static and shared between circles, so only the first circle
                // builds it.
                const float gheight = 2.5005f;
                _menhir = Monolith(seed: 7, w: 0.70f, d: 0.52f, h: gheight, taper: 0.30f, rough: 0.022f,
                    flatFace: true, dome: 0.05f, name: "SunCircle_Gnomon");
            }
            var gn = MeshKit.Part(transform, "gnomon", _menhir, Mats.Stone);
            // The base sits on the step top. Monolith geometry reaches 0.30 m below its origin, so
            // the foot is buried in the step.
            gn.transform.localPosition = new Vector3(0f, Top + 0.12f, 0f);

            if (_menhirHull == null)
            {
                const float gheight = 2.5005f;
                // The convex hull collider is also shared. MonolithHull spans 0 to its height, so
                // it covers the visible shaft and not the buried foot.
                _menhirHull = MonolithHull(0.70f, 0.52f, gheight, taper: 0.30f, rough: 0.022f, "SunCircle_GnomonHull");
            }
            var hull = new GameObject("gnomon_hull_collider");
            hull.transform.SetParent(transform, false);
            hull.transform.localPosition = new Vector3(0f, Top + 0.12f, 0f);
            var hullCol = hull.AddComponent<MeshCollider>();
            hullCol.sharedMesh = _menhirHull;
            hullCol.convex = true;

            // nodus
            var nod = new MeshBuilder();
            // The ball centre is at NodusHeight plus Top in model space, matching NodusWorld. The
            // cylinder below is its short stem.
            MeshKit.Sphere(nod, new Vector3(0f, NodusHeight + 0.15f, 0f), BallRadius, 18, 12);
            MeshKit.Cylinder(nod, new Vector3(0f, NodusHeight - 0.005f, 0f),
                new Vector3(0f, NodusHeight + 0.1075f, 0f), 0.030f, 0.022f, 12, true, true);
            MeshKit.Part(transform, "nodus", nod.ToMesh("SunCircle_Nodus"), Mats.Bronze);

            // stones, under the layout that turns with the yaw
            _layout = MeshKit.Child(transform, "layout");
            for (int i = 0; i < Specs.Length; i++)
            {
                var s = Specs[i];
                var m = StoneMesh(i);
                var go = new GameObject("stone" + i);
                go.transform.SetParent(_layout, false);
                var r = MeshKit.Part(go.transform, "rock", m, Mats.Stone);
                // Tilts the rock by up to 1.6° on X and Z, fixed per seed, while the parent and
                // its collider stay upright.
                r.transform.localRotation = Quaternion.Euler(Jitter(s.Seed, 1) * 1.6f, 0f, Jitter(s.Seed, 2) * 1.6f);
                if (!float.IsNaN(s.Hours)) AddNumeral(r.transform, s, i);
                var col = go.AddComponent<BoxCollider>();
                col.center = new Vector3(0f, s.H * 0.5f, 0f);
                // The footprint is the spec footprint scaled by StepRadius (0.86). The height
                // spans the stone from its base to H.
                col.size = new Vector3(s.W * StepRadius, s.H, s.D * StepRadius);
                // Each stone starts fully up. Create leaves it so, or a later DriveYaw sinks it.
                _stones.Add(new Stone { T = go.transform, Col = col,
                    Renderers = go.GetComponentsInChildren<Renderer>(true), U = 1f, Delay = StoneDelay(i) });
            }

            // spare stones lying in a pile beside the gnomon
            _pile = MeshKit.Child(transform, "pile");
            // The pile reuses the cached shapes of spec stones 1, 4, 9 and 2.
            AddLying(_pile, 1, new Vector3(-0.30f, 0f, -1.98f), 90f);
            AddLying(_pile, 4, new Vector3(0.25f, 0f, -2.52f), 90f);
            AddLying(_pile, 9, new Vector3(-0.10f, 0f, -3.20f), 90f);
            AddLying(_pile, 2, new Vector3(-0.05f, 0f, -2.25f), yaw: 86f,
                lift: Specs[1].D + 0.01f);   // laid across the first

            _chalk = MeshKit.Child(transform, "chalk");

            AddColliders();
        }

        private void AddColliders()
        {
            // Collider meshes are static, built once and shared by every circle.
            if (_plinthCol == null)
                _plinthCol = Prism(OuterRadius, Bottom, Top, 24, "SunCircle_PlinthCollider");
            if (_stepCol == null)
                _stepCol = Prism(StepRadius, Top - 0.02f, Top + 0.12f, 16, "SunCircle_StepCollider");

            var p1 = new GameObject("plinth_collider");
            p1.transform.SetParent(transform, false);
            var pc = p1.AddComponent<MeshCollider>();
            pc.sharedMesh = _plinthCol;
            pc.convex = true;

            var p2 = new GameObject("step_collider");
            p2.transform.SetParent(transform, false);
            var sc = p2.AddComponent<MeshCollider>();
            sc.sharedMesh = _stepCol;
            sc.convex = true;

            var g = new GameObject("gnomon_collider");
            g.transform.SetParent(transform, false);
            var bc = g.AddComponent<BoxCollider>();
            // The box spans Top plus 0.12 to Top plus 2.68, that is 1.40 ± 1.28: from the step top
            // up to nodus height.
            bc.center = new Vector3(0f, Top + 1.40f, 0f);
            bc.size = new Vector3(0.60f, 2.56f, 0.44f);

            // kerb top with its channel and drain
            if (_kerbCol == null)
            {
                var kp = new List<Vector2>
                {
                    new Vector2(4.69f, Top),
                    new Vector2(4.62f, 0.213f),   // outer rim of the channel
                    new Vector2(4.47f, 0.210f),   // base of the channel
                    new Vector2(4.43f, 0.175f),   // drain
                    new Vector2(4.40f, Top - 0.005f),
                };
                var kmb = new MeshBuilder();
                MeshKit.Lathe(kmb, kp, 48, 1f, 1f);
                _kerbCol = kmb.ToMesh("SunCircle_KerbCollider");
            }
            var k = new GameObject("kerb_collider");
            k.transform.SetParent(transform, false);
            // Not marked convex, so the channel dip is kept in the collision shape.
            k.AddComponent<MeshCollider>().sharedMesh = _kerbCol;
        }

        /// <summary>
        /// Shared across every circle and built on first need. OnDestroy does not free them.
        /// </summary>
        private static Mesh _menhir, _menhirHull, _plinthCol, _stepCol, _kerbCol;

        /// <summary>
        /// Lays a copy of a spec stone on its side. The yaw is applied first, then a 90° tip about
        /// X so the long axis lies flat.
        /// </summary>
        private static void AddLying(Transform parent, int index, Vector3 at, float yaw, float lift = 0f)
        {
            var s = Specs[index];
            var m = StoneMesh(index);
            var mr = MeshKit.Part(parent, "lying" + index, m, Mats.Stone);
            mr.transform.localRotation = Quaternion.Euler(0f, yaw, 0f) * Quaternion.Euler(90f, 0f, 0f);
            // Lifts by half the depth so the stone rests on the paving, or on the lift height. It
            // then shifts back by half the height along the tipped axis so the stone's middle
            // lands on the given point.
            mr.transform.localPosition = at + new Vector3(0f, Top + lift + s.D * 0.5f - 0.01f, 0f)
                + mr.transform.localRotation * new Vector3(0f, -s.H * 0.5f, 0f);
            var col = mr.gameObject.AddComponent<BoxCollider>();
            // The collider spans local y from -0.30 to H. The centre (H-0.30)/2 minus half of
            // H+0.30 gives -0.30, the buried foot Monolith builds. The footprint is 90% of W and
            // D.
            col.center = new Vector3(0f, (s.H - 0.30f) * 0.5f, 0f);
            col.size = new Vector3(s.W * 0.9f, s.H + 0.30f, s.D * 0.9f);
        }

        // ---- numerals ----------------------------------------------------------
        private static void AddNumeral(Transform stone, StoneSpec s, int index)
        {
            // Without a carving material, no numeral is made at all.
            var mat = Mats.Carve;
            if (mat == null) return;
            // Hours are taken mod 12, so noon asks for 0, and 6 and 18 both ask for 6.
            string text = DialFace.NumeralFor((int)s.Hours % 12);
            // The wide stones are those with W over 0.6: the 6, 9, 12, 15 and 18 stones. They get
            // taller glyphs set higher.
            bool wide = s.W > 0.6f;
            float h = wide ? 0.20f : 0.145f;
            float width = 0f;
            foreach (char ch in text) width += LetterWidth(ch);
            width += StepHeight * (text.Length - 1);
            // Shrinks the glyphs so the whole text fits 74% of the stone width. For that text on a
            // 0.62 m stone the cap is 0.62 × 0.74 / 1.14 ≈ 0.40, so 0.20 stays.
            h = Mathf.Min(h, s.W * 0.74f / width);
            // gy is the glyph baseline: the centre height, 1.22 or 0.92, minus half the glyph
            // height.
            float gy = (wide ? 1.22f : 0.92f) - h * 0.5f;

            var mb = new MeshBuilder();
            // Pen position in glyph heights. It starts at minus half the text width so the text is
            // centred on the stone.
            float u = -width * 0.5f;
            foreach (char ch in text)
            {
                float w = LetterWidth(ch);
                float cx = u + w * 0.5f;
                switch (ch)
                {
                    case 'I':
                        // a stem with two serifs
                        Cut(mb, s, h, gy, cx, 0f, cx, 1f, 0.17f);
                        Cut(mb, s, h, gy, cx - 0.15f, 0.035f, cx + 0.15f, 0.035f, 0.070f);
                        Cut(mb, s, h, gy, cx - 0.15f, 0.965f, cx + 0.15f, 0.965f, 0.070f);
                        break;
                    case 'V':
                        Cut(mb, s, h, gy, cx - 0.30f, 1f, cx, 0f, 0.17f);
                        Cut(mb, s, h, gy, cx + 0.30f, 1f, cx, 0f, 0.085f);
                        Cut(mb, s, h, gy, cx - 0.44f, 0.965f, cx - 0.17f, 0.965f, 0.070f);
                        Cut(mb, s, h, gy, cx + 0.20f, 0.965f, cx + 0.42f, 0.965f, 0.060f);
                        break;
                    default:    // X
                        Cut(mb, s, h, gy, cx - 0.29f, 1f, cx + 0.29f, 0f, 0.17f);
                        Cut(mb, s, h, gy, cx + 0.29f, 1f, cx - 0.29f, 0f, 0.085f);
                        Cut(mb, s, h, gy, cx - 0.42f, 0.965f, cx - 0.16f, 0.965f, 0.065f);
                        Cut(mb, s, h, gy, cx + 0.16f, 0.965f, cx + 0.42f, 0.965f, 0.065f);
                        Cut(mb, s, h, gy, cx - 0.42f, 0.035f, cx - 0.16f, 0.035f, 0.065f);
                        Cut(mb, s, h, gy, cx + 0.16f, 0.035f, cx + 0.42f, 0.035f, 0.065f);
                        break;
                }
                u += w + StepHeight;
            }
            // The builder is empty when every stroke was degenerate, and no numeral part is made
            // then.
            if (mb.IsEmpty) return;
            var mr = MeshKit.Part(stone, "numeral", mb.ToMesh("SunCircle_Numeral_" + index), mat, false);
            mr.receiveShadows = true;
        }

        private static float LetterWidth(char ch) => ch == 'I' ? 0.32f : 0.7f;

        // A flat ribbon lying on the face, from (u0, v0) to (u1, v1) in fractions of
        // the glyph height, laid just proud of the stone.
        private static void Cut(MeshBuilder mb, StoneSpec s, float gh, float y0, float u0, float v0,
                                float u1, float v1, float thick)
        {
            // u is negated because the face looks along local +Z, where local +X appears on the
            // viewer's left. Negating it keeps the letters reading left to right.
            var a = new Vector2(-u0 * gh, y0 + v0 * gh);
            var b = new Vector2(-u1 * gh, y0 + v1 * gh);
            var dir = b - a;
            if (dir.sqrMagnitude < 1e-10f) return;
            // The offset is half the stroke thickness, scaled by glyph height, at right angles to
            // the stroke.
            var n = new Vector2(-dir.y, dir.x).normalized * (thick * gh * 0.5f);
            var c = new[] { a - n, a + n, b + n, b - n };
            var idx = new int[4];
            for (int i = 0; i < 4; i++)
            {
                // slightly proud of the local stone surface so it holds up to shadows
                idx[i] = mb.Add(new Vector3(c[i].x, c[i].y, FaceZ(s, c[i].y) + 0.011f),
                    Vector3.forward, c[i] * 0.8f);
            }
            // QuadFacing winds the ribbon to face +Z, the normal given to each corner.
            QuadFacing(mb, idx[0], idx[1], idx[2], idx[3]);
        }

        // Front face of the stone at height y, in stone-local coordinates.
        private static float FaceZ(StoneSpec s, float y)
        {
            // Uses the same Section as Monolith, so the ribbon follows the face's taper and bulge.
            // Flat-faced stones keep only 18% of the noise on the front, so the ribbon stays close
            // to the surface.
            return s.D * 0.5f * Section(y / s.H, s.Taper);
        }

        // 1 at the foot easing to taper at the top, with a slight bulge in between.
        private static float Section(float t, float taper)
        {
            // Worked, with taper 0.7: t 0 gives 1 and t 1 gives 0.7. t 0.5 gives (1 − 0.3 × 0.406)
            // × 1.04 ≈ 0.91. The lerp clamps t, but the bulge sine does not.
            return Mathf.Lerp(1f, taper, Mathf.Pow(Mathf.Clamp01(t), 1.3f))
                 * (1f + 0.04f * Mathf.Sin(t * Mathf.PI));
        }

        // Cached mesh for stone i; hour stones keep a flatter front face.
        static Mesh StoneMesh(int index)
        {
            Mesh m;
            if (MeshCache.TryGetValue(index, out m) && m != null) return m;
            var s = Specs[index];
            // Declination blocks (NaN hours) get a rough front and a higher dome. Hour stones get
            // a flat front for the numerals.
            bool step = float.IsNaN(s.Hours);
            m = Monolith(s.Seed, s.W, s.D, s.H, s.Taper, s.Rough, flatFace: !step,
                dome: step ? 0.25f : 0.1f, name: "SunCircle_Stone_" + index);
            MeshCache[index] = m;
            return m;
        }

        // A hewn monolith: a rounded-rectangle prism with a domed top and jittered vertices.
        private static Mesh Monolith(int seed, float w, float d, float h, float taper, float rough,
                                     bool flatFace, float dome, string name)
        {
            // 13 rings of 28 points. The ring heights run from Bottom + 0.70, which is 0.30 m
            // below the origin, up to h.
            const int rings = 12, segs = 28;
            var v = new Vector3[rings + 1, segs];

            for (int ring = 0; ring <= rings; ring++)
            {
                float t = ring / (float)rings;
                float y = Mathf.Lerp(Bottom + 0.70f, h, t);
                // Below the origin y is clamped to 0, so the buried part keeps the foot section.
                float r = Section(Mathf.Max(0f, y) / h, taper);
                for (int sg = 0; sg < segs; sg++)
                {
                    float ang = sg * Mathf.PI * 2f / segs;
                    float cx = Mathf.Cos(ang), sz = Mathf.Sin(ang);
                    // superellipse: rectangular in plan, like a cut block
                    float x = Mathf.Sign(cx) * Mathf.Pow(Mathf.Abs(cx), 0.45f) * w * 0.5f * r;
                    float z = Mathf.Sign(sz) * Mathf.Pow(Mathf.Abs(sz), 0.45f) * d * 0.5f * r;
                    var p = new Vector3(x, y, z);
                    var outward = new Vector3(cx, 0f, sz);
                    // Two octaves of value noise in [0, 1]. (wob − 0.5) × 2 maps this to ±1, so
                    // each point moves at most amp along its outward direction.
                    float wob = Noise3(p * 3.1f, seed) * 0.7f + Noise3(p * 7.3f, seed + 17) * 0.3f;
                    float amp = rough;
                    if (flatFace && sz > 0.55f) amp *= 0.18f;    // the front face stays true
                    v[ring, sg] = p + outward * ((wob - 0.5f) * 2f * amp);
                }
            }

            var mb = new MeshBuilder();
            // One extra column per ring repeats the first point with U at the end of the wrap, so
            // the texture closes without a strip running backward.
            var idx = new int[rings + 1, segs + 1];
            float totalU = (w + d) * 2f;

            for (int ring = 0; ring <= rings; ring++)
            {
                int rr = Mathf.Min(rings, ring);
                for (int sg = 0; sg <= segs; sg++)
                {
                    int s = sg % segs;
                    var p = v[rr, s];
                    var tu = v[rr, (s + 1) % segs] - v[rr, (s + segs - 1) % segs];
                    // The normal comes from central differences along the ring and up the column,
                    // clamped at the end rings.
                    var tv = Vector3.Cross(v[Mathf.Min(rings, rr + 1), s] - v[Mathf.Max(0, rr - 1), s], tu);
                    var nrm = tv.normalized;
                    if (Vector3.Dot(nrm, new Vector3(p.x, 0f, p.z)) < 0f) nrm = -nrm;   // normals point outward
                    idx[ring, sg] = mb.Add(p, nrm, new Vector2(sg / (float)segs * totalU * 0.8f, (p.y + 0.3f) * 0.8f));
                }
            }
            for (int ring = 0; ring < rings; ring++)
                for (int sg = 0; sg < segs; sg++)
                {
                    int a = idx[ring, sg], b = idx[ring, sg + 1], c = idx[ring + 1, sg + 1], d2 = idx[ring + 1, sg];
                    QuadFacing(mb, a, b, c, d2);
                }

            // Domed top end
            var top = new Vector3(Jitter(seed, 5) * w * 0.12f, h + dome * Mathf.Max(w, d)
                                 + Noise3(new Vector3(seed, 0, 0), seed) * 0.05f, Jitter(seed, 6) * d * 0.10f);
            // The apex is offset slightly from the axis by Jitter. It is raised by dome times the
            // larger footprint, plus up to 0.05 of noise. Four cap rings then climb from the rim
            // toward it.
            var cap = new int[4, segs + 1];
            for (int i = 0; i < 4; i++)
            {
                float tt = i / 4f;
                for (int sg = 0; sg <= segs; sg++)
                {
                    int s = sg % segs;
                    var rim = v[rings, s];
                    var p = Vector3.Lerp(rim, top, tt);
                    // Height is eased by a quarter sine, so the cap leaves the side steeply and
                    // flattens near the apex.
                    p.y = Mathf.Lerp(rim.y, top.y, Mathf.Sin(tt * Mathf.PI * 0.5f));
                    if (i > 0)
                    {
                        var r2 = new Vector3(p.x, 0f, p.z);
                        // Only the upper rings get noise. Ring 0 must match the top side ring
                        // exactly so no seam opens.
                        p += r2.normalized * ((Noise3(p * 5f, seed + 3) - 0.5f) * rough);
                    }
                    // the first ring keeps the side's normals; higher rings bend toward up
                    var n = i == 0 ? mb.Normals[idx[rings, sg]]
                          : Vector3.Lerp(new Vector3(rim.x, 0f, rim.z).normalized, Vector3.up, tt).normalized;
                    cap[i, sg] = mb.Add(p, n, new Vector2(p.x * 0.8f, p.z * 0.8f));
                }
            }
            for (int sg = 0; sg < segs; sg++)
                for (int i = 0; i < 3; i++)
                    QuadFacing(mb, cap[i, sg], cap[i, sg + 1], cap[i + 1, sg + 1], cap[i + 1, sg]);
            // The apex fan closes the cap, and TriFacingUp picks the winding whose normal points
            // up.
            int apex = mb.Add(top, Vector3.up, new Vector2(top.x * 0.8f, top.z * 0.8f));
            for (int sg = 0; sg < segs; sg++) TriFacingUp(mb, cap[3, sg], cap[3, sg + 1], apex);

            // Bottom end: a flat cap facing down.
            var foot = new Vector3(0f, Bottom + 0.70f, 0f);
            // The bottom fan uses its own vertices, so its down normal does not bend the side
            // shading.
            int centre = mb.Add(foot, Vector3.down, Vector2.zero);
            for (int sg = 0; sg < segs; sg++)
            {
                var pa = v[0, sg];
                var pb = v[0, (sg + 1) % segs];
                int a = mb.Add(pa, Vector3.down, new Vector2(pa.x * 0.8f, pa.z * 0.8f));
                int b = mb.Add(pb, Vector3.down, new Vector2(pb.x * 0.8f, pb.z * 0.8f));
                // The winding is chosen so that the triangle's normal points down.
                if (Vector3.Dot(Vector3.Cross(pa - foot, pb - foot), Vector3.down) >= 0f)
                    mb.Tri(centre, a, b);
                else
                    mb.Tri(centre, b, a);
            }
            return mb.ToMesh(name);
        }

        /// <summary>
        /// A collision-only shape: 5 sections of 12 sides from y 0 to h. It is pushed out by
        /// rough/2 so it wraps the noise of the render mesh, with fans closing the top and bottom.
        /// </summary>
        private static Mesh MonolithHull(float w, float d, float h, float taper, float rough, string name)
        {
            // Hull: a coarse 12-sided version of the same profile
            var secs = new[] { 0f, 0.25f, 0.5f, 0.75f, 1f };
            var mb = new MeshBuilder();
            var idx = new int[secs.Length, 12];
            for (int i=0;i<secs.Length;i++)
            {
                var r0 = Section(secs[i], taper);
                for (int sg=0; sg<12; sg++)
                {
                    float a = sg * (Mathf.PI*2f)/12f;
                    float cx = Mathf.Cos(a), sz = Mathf.Sin(a);
                    float x = (Mathf.Sign(cx)*Mathf.Pow(Mathf.Abs(cx),0.45f))*w*0.5f*r0 + cx*rough*0.5f;
                    float z = (Mathf.Sign(sz)*Mathf.Pow(Mathf.Abs(sz),0.45f))*d*0.5f*r0 + sz*rough*0.5f;
                    idx[i,sg] = mb.Add(new Vector3(x, secs[i]*h, z), new Vector3(cx,0f,sz), Vector2.zero);
                }
            }
            for (int i=0;i<secs.Length-1;i++) for (int sg=0; sg<12; sg++)
                    QuadFacing(mb, idx[i,sg], idx[i,(sg+1)%12], idx[i+1,(sg+1)%12], idx[i+1,sg]);
            for (int sg=1; sg<11; sg++)
            {
                TriFacingUp(mb, idx[secs.Length-1,0], idx[secs.Length-1,sg], idx[secs.Length-1,sg+1]);
                mb.Tri(idx[0,0], idx[0,sg], idx[0,sg+1]);
            }
            return mb.ToMesh(name);
        }

        // Quads wind to face along their corners' normals.
        private static void QuadFacing(MeshBuilder mb, int a, int b, int c, int d)
        {
            // Compares the winding's geometric normal with the sum of the corner normals. When
            // they disagree it reverses the order, so callers need not track orientation.
            var pa = mb.Vertices[a]; var pb = mb.Vertices[b]; var pc = mb.Vertices[c];
            var n = mb.Normals[a] + mb.Normals[b] + mb.Normals[c] + mb.Normals[d];
            if (Vector3.Dot(Vector3.Cross(pb - pa, pc - pa), n) >= 0f) mb.Quad(a, b, c, d);
            else mb.Quad(a, d, c, b);
        }

        private static void TriFacingUp(MeshBuilder mb, int a, int b, int c)
        {
            var pa = mb.Vertices[a]; var pb = mb.Vertices[b]; var pc = mb.Vertices[c];
            // Keeps the triangle order whose cross product has a non-negative Y.
            if (Vector3.Cross(pb - pa, pc - pa).y >= 0f) mb.Tri(a, b, c);
            else mb.Tri(a, c, b);
        }

        /// <summary>
        /// A closed, seg-sided prism from y0 to y1, used for collider meshes.
        /// </summary>
        private static Mesh Prism(float r, float y0, float y1, int seg, string name)
        {
            var mb = new MeshBuilder();
            int cb = mb.Add(new Vector3(0f, y0, 0f), Vector3.down, Vector2.zero);
            int ct = mb.Add(new Vector3(0f, y1, 0f), Vector3.up, Vector2.zero);
            var lo = new int[seg];
            var hi = new int[seg];
            for (int i = 0; i < seg; i++)
            {
                float ang = i * Mathf.PI * 2f / seg;
                var p = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
                lo[i] = mb.Add(p * r + Vector3.up * y0, p, Vector2.zero);
                hi[i] = mb.Add(p * r + Vector3.up * y1, p, Vector2.zero);
            }
            for (int i = 0; i < seg; i++)
            {
                int j = (i + 1) % seg;
                QuadFacing(mb, lo[i], lo[j], hi[j], hi[i]);
                // Top and bottom fans use a fixed order. The side quads are wound by QuadFacing.
                mb.Tri(ct, hi[j], hi[i]);
                mb.Tri(cb, lo[i], lo[j]);
            }
            return mb.ToMesh(name);
        }

        private static float Jitter(int seed, int k)
        {
            unchecked
            {
                // unchecked lets the multiplies wrap instead of throwing. The low 16 bits map to
                // [−1, 1]: 0 gives −1 and 65535 gives 1.
                uint h = (uint)(seed * 73856093 ^ k * 19349663);
                h = (h ^ (h >> 13)) * 1540483477u;
                return ((h ^ (h >> 15)) & 0xFFFF) / 32767.5f - 1f;
            }
        }

        private static float Noise3(Vector3 p, int seed)
        {
            // Value noise: smoothstepped weights blend the hashes of the 8 lattice corners around
            // p. The weights sum to 1 and each hash is in [0, 1], so the result is in [0, 1] too.
            int x0 = Mathf.FloorToInt(p.x), y0 = Mathf.FloorToInt(p.y), z0 = Mathf.FloorToInt(p.z);
            float fx = p.x - x0, fy = p.y - y0, fz = p.z - z0;
            fx = fx * fx * (3f - 2f * fx); fy = fy * fy * (3f - 2f * fy); fz = fz * fz * (3f - 2f * fz);
            float s = 0f;
            for (int dz = 0; dz <= 1; dz++)
                for (int dy = 0; dy <= 1; dy++)
                    for (int dx = 0; dx <= 1; dx++)
                    {
                        float w = (dx == 0 ? 1f - fx : fx) * (dy == 0 ? 1f - fy : fy) * (dz == 0 ? 1f - fz : fz);
                        s += w * Hash(x0 + dx, y0 + dy, z0 + dz, seed);
                    }
            return s;
        }

        private static float Hash(int x, int y, int z, int seed)
        {
            unchecked
            {
                // 24 bits of the mixed hash, divided by 2^24 − 1, give a value in [0, 1].
                uint a = (uint)(x * 374761393 + y * 668265263 + z * 2147483647 + seed * 144665);
                a = (a ^ (a >> 13)) * 1274126177u;
                return ((a ^ (a >> 16)) & 0xFFFFFF) / 16777215f;
            }
        }

        // ---- Runtime state -------------------------------------------------------

        public void SetLatitude(double latitudeDeg)
        {
            // Binding first covers an instance whose fields were never set.
            Bind();
            // Changes under 0.05° are ignored, so repeated calls do not move the stones again.
            if (!double.IsNaN(Latitude) && Math.Abs(latitudeDeg - Latitude) < 0.05) return;
            Latitude = latitudeDeg;
            for (int i = 0; i < _stones.Count && i < Specs.Length; i++)
            {
                var s = Specs[i];
                float az = float.IsNaN(s.Hours)
                    ? s.Azimuth
                    : (float)DialMath.HourAzimuth(s.Hours, latitudeDeg);
                // Azimuth runs from +Z toward +X: 0° gives (0, 0, 1) and 90° gives (1, 0, 0).
                var dir = new Vector3(Mathf.Sin(az * Mathf.Deg2Rad), 0f, Mathf.Cos(az * Mathf.Deg2Rad));
                var st = _stones[i].T;
                float r = float.IsNaN(s.Hours) ? 3.95f : RingRadius;
                // Keeps the current height, which ApplyHeights controls.
                st.localPosition = new Vector3(dir.x * r, st.localPosition.y, dir.z * r);
                // Turns stone +Z toward the centre so the numerals face the gnomon. A fixed yaw of
                // up to ±3° per seed roughens the line.
                st.localRotation = Quaternion.LookRotation(-dir, Vector3.up)
                                 * Quaternion.Euler(0f, Jitter(s.Seed, 3) * 3f, 0f);
            }
            // Reapplies heights and collider states for the moved stones.
            ApplyHeights();
        }

        private Transform _layout, _chalk, _pile;
        private readonly List<Stone> _stones = new List<Stone>();
        private EffectList _placeFx;
        private bool _fxLooked;
        /// <summary>
        /// False until the first DriveYaw. Until then, colliders switch on without checking for
        /// characters.
        /// </summary>
        private bool _checkClear;
        private int _wear;
        /// <summary>
        /// Holds the last mayRise argument, not the aligned argument.
        /// </summary>
        private bool _aligned;
        private float _riseClock;   // counts only while stones are actually moving
        /// <summary>
        /// −99 lets the first grind play at once.
        /// </summary>
        private float _lastGrind = -99f;
        /// <summary>
        /// NaN makes the first comparison in DriveYaw unequal, so the layout rotation is written on
        /// the first call.
        /// </summary>
        private float _layoutYaw = float.NaN;

        public float ShownYaw => _shownYaw;

        public bool ScaleReady
        {
            get
            {
                // True only after a DriveYaw that allowed rising, and once every stone has reached
                // 0.999 or more.
                if (!_aligned || float.IsNaN(_shownYaw)) return false;
                foreach (var st in _stones)
                    if (st.U < 0.999f) return false;
                return true;
            }
        }

        public bool Moving
        {
            get
            {
                // A stone counts as moving only strictly between the two ends, so a fully sunk
                // layout is not moving.
                foreach (var st in _stones)
                    if (st.U > 0.001f && st.U < 0.999f) return true;
                return false;
            }
        }

        private bool AllDown
        {
            get
            {
                // Sinking clamps travel to exactly 0, so this test needs no tolerance.
                foreach (var st in _stones)
                    if (st.U > 0f) return false;
                return true;
            }
        }

        /// <summary>
        /// Each call advances travel by Time.deltaTime. The first call and instant calls snap the
        /// yaw. Otherwise a yaw change or a refusal to rise sinks every stone, the yaw jumps only
        /// once all are down, and the stones then rise on their delays.
        /// </summary>
        public void DriveYaw(float target, bool aligned, bool mayRise, bool instant)
        {
            Bind();
            _checkClear = true;
            _aligned = mayRise;
            if (float.IsNaN(_shownYaw))
            {
                _shownYaw = target;
                // First call: stones jump up only when the call is instant and may rise. Otherwise
                // they start down and rise over later calls.
                SetAll(instant && mayRise ? 1f : 0f);
                _riseClock = 0f;
            }
            else if (instant)
            {
                _shownYaw = target;
                SetAll(mayRise ? 1f : 0f);
                _riseClock = 0f;
            }
            else
            {
                bool turning = Mathf.Abs(Mathf.DeltaAngle(_shownYaw, target)) > 0.01f;
                if (turning || !mayRise)
                {
                    // Turning, or not allowed to rise: the stones sink first.
                    bool falling = false;
                    foreach (var st in _stones)
                    {
                        if (st.U <= 0f) continue;
                        // A full sink from 1 takes 1.6 s.
                        st.U = Mathf.Max(0f, st.U - Time.deltaTime / SinkSeconds);
                        falling = true;
                    }
                    // Plays one throttled grind at the layout centre while any stone is still
                    // sinking.
                    if (falling) Grind(_layout.position, 0.55f);
                    // Resetting the clock restarts the staggered rise from noon.
                    _riseClock = 0f;
                    // Once all are down, the layout takes the new yaw.
                    if (!falling && turning) _shownYaw = target;
                }
                else
                {
                    // Worked: noon starts at once and is up after 2.2 s. The 6 and 18 stones start
                    // at 1.92 s and are up at 4.12 s. The last block is up at 4.92 s.
                    _riseClock += Time.deltaTime;
                    foreach (var st in _stones)
                    {
                        if (st.U >= 1f || _riseClock < st.Delay) continue;
                        // Effects play only on the call where a stone leaves 0.
                        if (st.U <= 0f) Rising(st);
                        st.U = Mathf.Min(1f, st.U + Time.deltaTime / RiseSeconds);
                    }
                }
            }
            if (_shownYaw != _layoutYaw)
            {
                _layoutYaw = _shownYaw;
                // The rotation is written only when the yaw changes.
                _layout.rotation = Quaternion.Euler(0f, _shownYaw, 0f);
            }
            ApplyHeights();
            // The spare pile shows only when aligned is false and every stone is fully down and
            // still.
            ShowPile(!aligned && !Moving && AllDown);
            // The guide, turned to the target yaw, stays while the stones are not all up at that
            // yaw.
            ShowGuide(!ScaleReady || Mathf.Abs(Mathf.DeltaAngle(_shownYaw, target)) > 0.01f, target);
        }

        // When a stone starts to rise: the piece's place effect and a grinding sound.
        private void Rising(Stone s)
        {
            var at = s.T.position + Vector3.up * SunCircleModel.Top;
            // The Piece lookup happens only once, even when no Piece is found.
            if (!_fxLooked)
            {
                _fxLooked = true;
                var p = GetComponentInParent<Piece>();
                _placeFx = p != null ? p.m_placeEffect : null;
            }
            // A failing effect is logged at debug level and swallowed, so the rise goes on.
            try { _placeFx?.Create(at, s.T.rotation); }
            catch (Exception e) { SundialPlugin.Log.LogDebug("rise effect: " + e.Message); }
            Grind(at, 0.9f);
        }

        private void Grind(Vector3 at, float volume)
        {
            // At most one grind every 1.1 seconds.
            if (Time.time - _lastGrind < 1.1f) return;
            // Time.time rather than deltaTime, so the throttle holds across frames and across
            // stones.
            _lastGrind = Time.time;
            Audio.Sounds.Play(Audio.Sounds.Id.Grind, at, volume);
        }

        public void SetWear(int level)
        {
            Bind();
            _wear = level;
            // _whole, this instance's map of renderers to materials, is handed to WearLook.
            WearLook.Apply(transform, _whole, level);
        }

        internal int Wear => _wear;

        /// <summary>
        /// Both accessors bind first, so they work on an instance that has not been bound yet.
        /// </summary>
        internal Transform Layout { get { Bind(); return _layout; } }
        internal Transform Pile { get { Bind(); return _pile; } }

        // whether stone i is up and its collider solid
        internal bool StoneSolid(int i)
        {
            // A collider is enabled only while its stone is fully up and no character blocked it,
            // so this reads as the stone's solidity.
            return i >= 0 && i < _stones.Count
                && _stones[i].Col != null && _stones[i].Col.enabled;
        }

        internal Vector3 StoneSpot(int i)
        {
            // An index out of range falls back to the circle's own position.
            return i >= 0 && i < _stones.Count ? _stones[i].T.position : transform.position;
        }

        private void SetAll(float u)
        {
            // Sets every stone's travel at once, with no animation, delay or effects.
            foreach (var s in _stones) s.U = u;
            ApplyHeights();
        }

        private void ApplyHeights()
        {
            for (int i = 0; i < _stones.Count && i < Specs.Length; i++)
            {
                var s = _stones[i];
                // smoothstep the travel; fully down sinks the stone below the paving
                float e = s.U * s.U * (3f - 2f * s.U);
                var p = s.T.localPosition;
                // At U 0 the top of the stone body sits 0.35 below Top. Worked for noon at U 0.5:
                // 0.15 − 0.5 × 2.70 = −1.20.
                float y = Top - (1f - e) * (Specs[i].H + 0.35f);
                // Skip writing an unchanged position.
                if (Mathf.Abs(p.y - y) > 0.00001f)
                    s.T.localPosition = new Vector3(p.x, y, p.z);
                if (s.Col != null)
                {
                    // The collider stays off while the stone moves, and turns on only
                    // once no character stands where it would go.
                    if (s.U < 0.999f) s.Col.enabled = false;
                    else if (!s.Col.enabled && (!_checkClear || Clear(s.Col)))
                        s.Col.enabled = true;
                }
                bool shown = s.U > 0f;
                if (shown != s.Shown)
                {
                    s.Shown = shown;
                    // Renderers hide only at exactly 0, when the stone is fully below the paving.
                    foreach (var r in s.Renderers) if (r != null) r.enabled = shown;
                }
            }
        }

        private static int _bodies = -1;

        private static bool Clear(BoxCollider col)
        {
            // The mask is built once on first use, and −1 marks it as unset.
            if (_bodies < 0) _bodies = LayerMask.GetMask("character", "character_net", "character_noenv");
            var t = col.transform;
            var center = t.TransformPoint(col.center);
            // Half extents in world units, including the object's scale, as Physics.CheckBox takes
            // them.
            var half = Vector3.Scale(col.size, t.lossyScale) * 0.5f;
            // Triggers are ignored, so only solid colliders on the character layers block the
            // stone.
            return !Physics.CheckBox(center, half, t.rotation, _bodies, QueryTriggerInteraction.Ignore);
        }

        private void ShowPile(bool show)
        {
            // Toggles only when the state differs.
            if (_pile != null && _pile.gameObject.activeSelf != show)
                _pile.gameObject.SetActive(show);
        }

        public double NodusDistance => NodusHeight;
        /// <summary>
        /// In model space the nodus height is NodusHeight plus Top, because the dial frame's origin
        /// is the paving surface.
        /// </summary>
        public Vector3 NodusWorld => transform.position + Vector3.up * (NodusHeight + 0.15f);
        /// <summary>
        /// The gnomon's foot is the dial frame's origin.
        /// </summary>
        public Vec3 TipFoot => Vec3.Zero;

        public bool LineHours(Vec3 towardLightLocal, out double hours)
        {
            hours = 0;
            // A false result from the shadow azimuth means no reading. Otherwise the hours come
            // from that azimuth at the current latitude.
            if (!DialMath.ShadowAzimuth(towardLightLocal, out var az)) return false;
            hours = DialMath.HoursAtAzimuth(az, Latitude);
            return true;
        }

        // Shadow of the nodus on the ground plane.
        public bool TipShadow(Vec3 towardLightLocal, out Vec3 tip) =>
            DialMath.PointShadow(towardLightLocal, new Vec3(0, NodusHeight, 0), out tip);

        // Marks may go on the paving between the step and the mark ring.
        public bool OnSurface(Vec3 p)
        {
            // Worked: r 1.0 passes, being over 0.92 and under 4.34. r 4.4 lies on the kerb side
            // and fails.
            double r = System.Math.Sqrt(p.X * p.X + p.Z * p.Z);
            return r > StepRadius + 0.06 && r < MarkRadius;
        }

        // The same points, back out: just above the paving, with the layout's rotation.
        public Vector3 SurfaceToWorld(Vec3 p) =>
            transform.position + Quaternion.Euler(0f, _shownYaw, 0f) * new Vector3((float)p.X, Top + 0.004f, (float)p.Z);

        // Chalk colour follows the kerb's stone style.
        private Material _chalkMaterial;

        private Material ChalkMaterial
        {
            get
            {
                // Cached after the first success. The fallback is not cached, so the kerb lookup
                // is tried again later.
                if (_chalkMaterial != null) return _chalkMaterial;
                var kerb = transform.Find("kerb");
                var r = kerb != null ? kerb.GetComponent<Renderer>() : null;
                if (r == null) return Mats.Chalk;
                _chalkMaterial = StoneStyle.Of(r.sharedMaterial).Chalk;
                return _chalkMaterial != null ? _chalkMaterial : Mats.Chalk;
            }
        }

        private readonly List<GameObject> _chalkParts = new List<GameObject>();
        private Transform _guide;
        private float _shownYaw = float.NaN;   // angle applied to the layout so far
        private float _guideYaw = float.NaN;
        private readonly Dictionary<Renderer, Material> _whole = new Dictionary<Renderer, Material>();

        // Chalk crosses at the given marks, optionally with a dashed ring through the first.
        public void SetChalk(IList<Vec3> marks, bool circle, float frameYaw)
        {
            Bind();
            ClearChalk();
            if (_chalk == null || marks == null || marks.Count == 0) return;
            // Each call replaces all marks. The chalk node turns by frameYaw, which is separate
            // from the stone layout's yaw.
            _chalk.rotation = Quaternion.Euler(0f, frameYaw, 0f);
            var mb = new MeshBuilder();
            foreach (var p in marks)
            {
                // Crosses are drawn at 0.160, above the dashed ring at 0.158 and the guide at
                // 0.156. All sit a little over Top, so overlapping layers do not flicker against
                // each other.
                var c = new Vector3((float)p.X, 0.160f, (float)p.Z);
                // Each arm runs 0.08 each way in X and Z, about 0.23 m from end to end.
                Stroke(mb, c + new Vector3(-0.08f, 0, -0.08f), c + new Vector3(0.08f, 0, 0.08f), 0.034f);
                Stroke(mb, c + new Vector3(-0.08f, 0, 0.08f), c + new Vector3(0.08f, 0, -0.08f), 0.034f);
            }
            if (circle)
            {
                // a dashed ring through the first mark
                float r = (float)Math.Sqrt(marks[0].X * marks[0].X + marks[0].Z * marks[0].Z);
                // The segment count follows the radius. Worked: r 4 gives 160 segments; every
                // fifth is dropped, leaving 128 dashes. A first mark at the centre gives
                // degenerate strokes that Stroke skips.
                int seg = Mathf.Clamp(Mathf.RoundToInt(r * 40f), 48, 200);
                for (int i = 0; i < seg; i++)
                {
                    if (i % 5 == 4) continue;
                    float a0 = i * Mathf.PI * 2f / seg, a1 = (i + 1) * Mathf.PI * 2f / seg;
                    var p0 = new Vector3(Mathf.Sin(a0) * r, 0.158f, Mathf.Cos(a0) * r);
                    var p1 = new Vector3(Mathf.Sin(a1) * r, 0.158f, Mathf.Cos(a1) * r);
                    Stroke(mb, p0, p1, 0.026f);
                }
            }
            if (mb.IsEmpty) return;
            // One mesh is made per call, and ClearChalk destroys it on the next call.
            var left = MeshKit.Part(_chalk, "marks", mb.ToMesh("SunCircle_Chalk"), ChalkMaterial, false);
            _chalkParts.Add(left.gameObject);
        }

        // A line between two points, as a flat quad on the paving.
        private static void Stroke(MeshBuilder mb, Vector3 a, Vector3 b, float width)
        {
            var dir = b - a;
            if (dir.sqrMagnitude < 1e-10f) return;
            // Up × direction gives a horizontal sideways offset, so the ribbon lies flat at the
            // height of the line.
            var side = Vector3.Cross(Vector3.up, dir.normalized) * (width * 0.5f);
            int i0 = mb.Add(a - side, Vector3.up, new Vector2(0f, 0f));
            int i1 = mb.Add(a + side, Vector3.up, new Vector2(1f, 0f));
            int i2 = mb.Add(b + side, Vector3.up, new Vector2(1f, 1f));
            int i3 = mb.Add(b - side, Vector3.up, new Vector2(0f, 1f));
            // The winding is fixed, since every stroke lies on a horizontal plane with an up
            // normal.
            mb.Quad(i0, i3, i2, i1);
        }

        private void ClearChalk()
        {
            foreach (var go in _chalkParts)
            {
                if (go == null) continue;
                var f = go.GetComponent<MeshFilter>();
                // Each chalk mesh is made per call and is not shared, so it is destroyed with its
                // object.
                if (f != null && f.sharedMesh != null) Destroy(f.sharedMesh);
                Destroy(go);
            }
            _chalkParts.Clear();
        }

        public void UpdateShadow(Vector3 towardLightWorld, float alpha) { }

        private void OnDestroy()
        {
            // Frees the per-instance chalk and guide meshes. The static caches stay for other
            // circles.
            ClearChalk();
            ClearGuide();
        }

        // ---- Guide -------------------------------------------------------------
        // Chalk lines on the paving: a dashed arrow along the layout's axis and a
        // broken ring where each stone stands. Rebuilt only when the latitude changes.

        internal bool GuideShown => _guide != null && _guide.gameObject.activeSelf;

        // Shown while the stones are not yet up at the target yaw.
        private void ShowGuide(bool show, float yaw)
        {
            if (!show)
            {
                if (_guide != null && _guide.gameObject.activeSelf) _guide.gameObject.SetActive(false);
                return;
            }
            // Rebuilt when the latitude has moved since the last build.
            if (_guide == null || _guideLatitude != Latitude) BuildGuide();
            // BuildGuide leaves _guide unset when there is no chalk material or no latitude.
            if (_guide == null) return;
            // Turned to the target yaw, not the shown yaw, so the guide marks where the stones
            // will stand.
            if (yaw != _guideYaw) { _guideYaw = yaw; _guide.rotation = Quaternion.Euler(0f, yaw, 0f); }
            if (!_guide.gameObject.activeSelf) _guide.gameObject.SetActive(true);
        }

        private void BuildGuide()
        {
            if (ChalkMaterial == null || double.IsNaN(Latitude)) return;
            if (_guide == null) _guide = MeshKit.Child(transform, "guide");
            ClearGuide();
            // Recorded even if the mesh ends up empty, so the guide is not rebuilt on every call.
            _guideLatitude = Latitude;
            var mb = new MeshBuilder();
            const float y = 0.156f;

            const float r1 = 1f;
            const float r2 = 3.38f;
            // A dashed line along the axis, ending in an arrowhead.
            for (float x = r1; x < r2 - 0.05f; x += 0.34f)
            {
                // Dashes are 0.21 long, one every 0.34 from 1.00. That makes seven of them, the
                // last running from 3.04 to 3.25.
                float x1 = Mathf.Min(x + 0.21f, r2);
                Stroke(mb, new Vector3(0f, y, x), new Vector3(0f, y, x1), 0.055f);
            }
            // The arrowhead apex is at 3.46, with arms reaching back to 3.16 at ±0.24.
            Stroke(mb, new Vector3(0f, y, r2 + 0.08f), new Vector3(-0.24f, y, r2 - 0.22f), 0.055f);
            Stroke(mb, new Vector3(0f, y, r2 + 0.08f), new Vector3( 0.24f, y, r2 - 0.22f), 0.055f);

            // A broken ring round the spot of each stone.
            for (int i = 0; i < Specs.Length; i++)
            {
                var s = Specs[i];
                float az = float.IsNaN(s.Hours) ? s.Azimuth : (float)DialMath.HourAzimuth(s.Hours, Latitude);
                float rr = float.IsNaN(s.Hours) ? 3.95f : RingRadius;
                var cen = new Vector3(Mathf.Sin(az * Mathf.Deg2Rad) * rr, y, Mathf.Cos(az * Mathf.Deg2Rad) * rr);
                // The ring radius is 0.24 for wide hour stones, 0.16 for narrow ones and 0.12 for
                // the blocks.
                float radius = float.IsNaN(s.Hours) ? 0.12f : s.W > 0.6f ? 0.24f : 0.16f;
                const int seg = 18;
                for (int k = 0; k < seg; k++)
                {
                    if (k % 6 == 5) continue;   // a gap every third of a ring
                    float a0 = k * Mathf.PI * 2f / seg, a1 = (k + 1) * Mathf.PI * 2f / seg;
                    Stroke(mb,
                        cen + new Vector3(Mathf.Sin(a0), 0, Mathf.Cos(a0)) * radius,
                        cen + new Vector3(Mathf.Sin(a1), 0, Mathf.Cos(a1)) * radius, 0.042f);
                }
            }
            if (mb.IsEmpty) return;
            MeshKit.Part(_guide, "lines", mb.ToMesh("SunCircle_Guide"), ChalkMaterial, false);
        }

        private void ClearGuide()
        {
            if (_guide == null) return;
            // Guide meshes belong to this instance, so each is destroyed with its child object.
            for (int i = _guide.childCount - 1; i >= 0; i--)
            {
                var go = _guide.GetChild(i).gameObject;
                var f = go.GetComponent<MeshFilter>();
                if (f != null && f.sharedMesh != null) Destroy(f.sharedMesh);
                Destroy(go);
            }
        }
    }
}
