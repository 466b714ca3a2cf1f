/*
 * Builds a sundial model in code and keeps its moving parts in step with the game. Create scales
 * the root, BuildStatic makes the pedestal, plate, rim and the empty gnomon, shadow and chalk
 * children, and SetLatitude then fills the gnomon mesh and its outline from per-latitude caches.
 * Plate surface points are measured from the gnomon's foot at plate-local z −0.1125, so
 * PlateToWorld, OnPlate, SetChalk and the gnomon geometry all apply that same offset. DriveYaw
 * eases the shown yaw toward a target and turns the plate through SetPlateYaw. UpdateShadow
 * projects the cached outline along the light, hulls it, clips it to a 64-sided disc and rebuilds
 * a fan-triangulated shadow mesh at most ten times a second.
 */
using System.Collections.Generic;
using Sundial.Core;
using UnityEngine;

namespace Sundial.Visual;

/// <summary>
/// A sundial built in code. A bronze disc plate sits on a carved stone pedestal, with a pin gnomon at its centre canted
/// to the latitude and a ball nodus halfway along it. The gnomon's shadow is drawn across the plate from its outline.
/// </summary>
internal sealed class SundialModel : MonoBehaviour, IDialModel
{
    /// <summary>
    /// One knob for the sundial's size. It is applied to the root transform (localScale on "model"), so Plate and every
    /// descendant carry it together and SurfaceToWorld's `Plate.TransformPoint` stays exact.
    /// </summary>
    public const float Scale = 1.15f;

    /// <summary>Plate top face height above the model's origin.</summary>
    public const float PlateTop = 0.985f;

    /// <summary>Plate thickness (face at PlateTop, rim baked to PlateTop − PlateThickness).</summary>
    public const float PlateThickness = 0.016f;

    /// <summary>Plate radius in model metres.</summary>
    public const float FootRadius = 0.30f;

    private const float Reach = 0.19f;     // unscaled gnomon length cap along its tilt near the equator

    // The cap on the gnomon tip's height above the plate at high latitude.
    private const float MaxHeight = 0.30f;

    private const float NodusFraction = 0.5f;   // the nodus's place along the style
    /// <summary>
    /// GnomonHull samples the ball's outline at this radius, and GnomonMesh draws the ball with the
    /// same 0.0105, so the drawn shadow matches the visible ball.
    /// </summary>
    private const float NodusRadius = 0.0105f;  // the nodus ball's radius

    // The plate's minimum turn speed in degrees per second.
    private const float TurnSpeed = 18f;

    private MeshFilter _gnomon;
    private MeshFilter _shadowFilter;
    private MeshRenderer _shadowRenderer;
    private Mesh _shadowMesh;
    /// <summary>
    /// The array comes from HullCache and is shared by every model at the same tenth-of-a-degree
    /// latitude, so it must never be written to; it stays null until SetLatitude runs with a gnomon
    /// present, and UpdateShadow does nothing while it is null.
    /// </summary>
    private Vector3[] _hull;                   // the gnomon's outline points in plate-local space — the silhouette casts the shadow
    /// <summary>
    /// The plate-local light direction used for the last shadow rebuild; UpdateShadow compares each
    /// new direction against it to decide whether a rebuild is worth doing.
    /// </summary>
    private Vector3 _shadowDir;
    private Material _shadowMat;
    /// <summary>
    /// Game time before which UpdateShadow will not rebuild a visible shadow; each rebuild sets it
    /// 0.1 s ahead.
    /// </summary>
    private float _nextShadowBuild;
    private MeshRenderer _face;

    // The yaw the plate is showing, eased toward the target DriveYaw is given.
    private float _shownYaw = float.NaN;
    /// <summary>
    /// Starting far in the past makes Time.time − _lastGrind exceed 2.4 s on the first turn, so the
    /// first real rotation plays the grind at once.
    /// </summary>
    private float _lastGrind = -99f;

    /// <summary>
    /// Calls Bind first so a caller gets the renderer even when the component's fields have not
    /// been filled yet.
    /// </summary>
    internal MeshRenderer ShadowRenderer { get { Bind(); return _shadowRenderer; } }

    /// <summary>The shadow's current alpha; zero while the shadow is hidden.</summary>
    internal float ShadowAlpha => _shadowRenderer != null && _shadowRenderer.enabled ? Mathf.Max(0f, _shadowAlpha) : 0f;

    private Transform _chalk;
    /// <summary>
    /// Every chalk object made by SetChalk is tracked here so ClearChalk can destroy it and its
    /// mesh before the next draw and on destroy.
    /// </summary>
    private readonly List<GameObject> _chalkParts = new();
    /// <summary>
    /// Handed to WearLook together with the wear level; SetLatitude removes the face's entry
    /// whenever it swaps the plate material.
    /// </summary>
    private readonly Dictionary<Renderer, Material> _whole = new();

    public Transform Plate { get; private set; }
    public double Latitude { get; private set; } = double.NaN;

    /// <summary>
    /// The style length used — min(Reach/cos φ, MaxHeight/sin φ): a plate-fitting style near the equator, the height cap
    /// holding at high latitude.
    /// </summary>
    public float StyleLength { get; private set; }

    /// <summary>The nodus's distance from the gnomon's foot along the style — half the style length.</summary>
    public double NodusDistance => StyleLength * 0.5;

    /// <summary>
    /// Reused on every shadow rebuild and cleared first, so a redraw builds the mesh without
    /// allocating new lists.
    /// </summary>
    private readonly List<Vector3> _shadowPts = new(64);
    private readonly List<Vector3> _shadowNormals = new(64);
    private readonly List<Color32> _shadowColours = new(64);
    private readonly List<int> _shadowTris = new(192);
    private readonly List<Vector2> _clip = new(96);
    /// <summary>
    /// −1 means the shadow is hidden or its colour must be rewritten; any value from 0 up is the
    /// alpha last written to the material.
    /// </summary>
    private float _shadowAlpha = -1f;
    /// <summary>
    /// NaN compares unequal to every yaw, so the first SetPlateYaw always turns the plate.
    /// </summary>
    private float _plateYaw = float.NaN;

    public static SundialModel Create(double latitudeDeg)
    {
        // The scale is set on the root before any child exists, so every part and
        // Plate.TransformPoint carry it without further work.
        var go = new GameObject("model") { transform = { localScale = Vector3.one * Scale } };
        var m = go.AddComponent<SundialModel>();
        // Order matters: BuildStatic creates the gnomon and face that SetLatitude fills, and
        // Latitude is still NaN here, so SetLatitude's early-out cannot skip the first build.
        m.BuildStatic();
        m.SetLatitude(latitudeDeg);
        return m;
    }

    /// <summary>
    /// Does nothing once Plate is set; otherwise it recovers every child reference by the names
    /// BuildStatic gives them, leaving a field null when its child is missing.
    /// </summary>
    public void Bind()
    {
        if (Plate != null) return;
        Plate = transform.Find("plate");

        _face = Plate != null ? Plate.Find("face")?.GetComponent<MeshRenderer>() : null;
        _gnomon = Plate != null ? Plate.Find("gnomon")?.GetComponent<MeshFilter>() : null;
        _chalk = Plate != null ? Plate.Find("chalk") : null;
        var sh = Plate != null ? Plate.Find("shadow") : null;
        _shadowFilter = sh != null ? sh.GetComponent<MeshFilter>() : null;
        _shadowRenderer = sh != null ? sh.GetComponent<MeshRenderer>() : null;
    }

    private void BuildStatic()
    {
        Mats.Init();
        // The pedestal silhouette in model metres, revolved about the axis (x=0): a carved stone base, a tall slim shaft,
        // a collar band and a rim cap under the plate.
        var silhouette = new List<Vector2>
        {
            new(0f, 0f), new(0.30f, 0f), new(0.30f, 0.055f), new(0.282f, 0.070f),   // carved base course
            new(0.270f, 0.070f), new(0.270f, 0.105f), new(0.240f, 0.120f),           // upper course, carved sides
            new(0.205f, 0.135f), new(0.175f, 0.165f), new(0.160f, 0.200f),           // lower shaft
            new(0.152f, 0.450f), new(0.146f, 0.700f), new(0.140f, 0.775f),           // tall slim shaft
            new(0.165f, 0.790f), new(0.165f, 0.815f), new(0.150f, 0.825f),            // upper collar
            new(0.175f, 0.850f), new(0.235f, 0.885f), new(0.300f, 0.915f),           // collar band
            new(0.330f, 0.930f), new(0.335f, 0.950f), new(0.330f, 0.968f),           // rim collar
            new(0.318f, 0.969f), new(0f, 0.969f),                                   // rim top inset
        };
        // The silhouette tops out at 0.969, which equals PlateTop − PlateThickness (0.985 −
        // 0.016), so the rim's bottom edge meets the pedestal top with no gap.
        var mb = new MeshBuilder();
        MeshKit.Lathe(mb, silhouette, 40, 3f, 1.6f);
        MeshKit.Part(transform, "pedestal", mb.ToMesh("Sundial_Pedestal"), Mats.Stone);

        // Plate: the bronze disc face at PlateTop, with its rim baked below it.
        Plate = MeshKit.Child(transform, "plate", new Vector3(0f, PlateTop, 0f));
        mb = new MeshBuilder();
        // The face disc has the full FootRadius of 0.30, while OnPlate accepts points only out to
        // 0.285 and the shadow is clipped near 0.2976, leaving a margin inside the rim.
        MeshKit.Disc(mb, Vector3.zero, FootRadius, 72, 0.5f, 0f);
        _face = MeshKit.Part(Plate, "face", mb.ToMesh("Sundial_Face"), Mats.Plate);
        _face.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;   // the shadow disc supplies the shadow
        mb = new MeshBuilder();
        var rimProfile = new List<Vector2> { new(FootRadius, -PlateThickness), new(FootRadius, 0f) };
        MeshKit.Lathe(mb, rimProfile, 72, 12f, 4f);
        MeshKit.Part(Plate, "rim", mb.ToMesh("Sundial_Rim"), Mats.Bronze);
        // Created with an empty mesh; SetLatitude swaps in the cached gnomon mesh for the
        // latitude.
        var ri = MeshKit.Part(Plate, "gnomon", new Mesh(), Mats.Bronze, false);
        _gnomon = ri.GetComponent<MeshFilter>();
        _chalk = MeshKit.Child(Plate, "chalk");
        // This mesh is replaced by the per-instance _shadowMesh on the first UpdateShadow that
        // draws a shadow.
        var sh = MeshKit.Part(Plate, "shadow", new Mesh(), Mats.Shadow, false);
        // The drawn shadow receives no shadows and stays hidden until the first UpdateShadow with light.
        sh.receiveShadows = false;
        sh.enabled = false;
        _shadowFilter = sh.GetComponent<MeshFilter>();
        _shadowRenderer = sh;
    }

    /// <summary>Sizes the canted gnomon, reads the plate material for this latitude, and records the hull.</summary>
    public void SetLatitude(double latitudeDeg)
    {
        Bind();
        // Changes under 0.05° are ignored, so small latitude jitter does not re-key the caches or
        // reapply the material and wear.
        if (!double.IsNaN(Latitude) && System.Math.Abs(latitudeDeg - Latitude) < 0.05) return;
        Latitude = latitudeDeg;

        float phi = (float)latitudeDeg * Mathf.Deg2Rad;
        // At 0° sin φ is 0, the height term is +∞ and the style is 0.19; at 45° min(0.2687,
        // 0.4243) gives 0.2687; at 60° min(0.38, 0.3464) gives 0.3464, where the height cap takes
        // over.
        StyleLength = Mathf.Min(Reach / Mathf.Cos(phi), MaxHeight / Mathf.Sin(phi));
        if (_gnomon != null)
        {
            // Cached per tenth of a degree. The cached Mesh is shared by every
            // sundial at that latitude, so every consumer must treat it as
            // read-only; one that mutates it must clone it first.
            int key = (int)System.Math.Round(latitudeDeg * 10.0);
            // The key is the latitude in tenths, so 51.23° and 51.18° both use key 512; a cache
            // entry whose mesh has been destroyed tests equal to null and is rebuilt.
            if (!GnomonCache.TryGetValue(key, out var m) || m == null)
                GnomonCache[key] = m = GnomonMesh(phi, StyleLength);
            _gnomon.sharedMesh = m;
            // The shadow's caster: the gnomon's outline points, cached with the mesh on the same latitude key.
            if (!HullCache.TryGetValue(key, out _hull))
                HullCache[key] = _hull = GnomonHull(phi, StyleLength);
        }
        if (_face != null)
        {
            // When PlateFor returns null the face keeps its current material and the wear is not
            // reapplied.
            var baked = Mats.PlateFor(latitudeDeg); if (baked != null)
            {
                // The face's entry in _whole is removed before the wear is
                // re-applied, so the new plate material picks up the wear
                // overlay instead of being skipped by the stale entry.
                _face.sharedMaterial = baked;              // the plate material for this latitude
                _whole.Remove(_face);
                // Wear is reapplied only above level 0, using the level stored by the last
                // SetWear.
                if (_wear > 0) WearLook.Apply(transform, _whole, _wear);
            } 
        }
    }

    /// <summary>Sets the wear level and applies its look to the model's parts.</summary>
    public void SetWear(int level)
    {
        Bind();
        // Stored so that a later SetLatitude can put the wear back on after replacing the plate
        // material.
        _wear = level;
        WearLook.Apply(transform, _whole, level);
    }
    private int _wear;

    /// <summary>The pedestal, rim and gnomon roots that break apart on collapse (descendants ride along).</summary>
    internal GameObject[] FragmentRoots()
    {
        Bind();
        var roots = new List<GameObject>();
        // The face, chalk and shadow are left out of the returned roots; any path that is not
        // found is skipped, so the array may be shorter than three.
        foreach (var n in new[] { "pedestal", "plate/rim", "plate/gnomon" })
        {
            var t = transform.Find(n);
            if (t != null) roots.Add(t.gameObject);
        }
        return roots.ToArray();
    }

    /// <summary>Turns the plate to the given compass yaw in world space.</summary>
    public void SetPlateYaw(float worldYaw)
    {
        Bind();
        // Skips the transform write when the yaw has not changed, which is the common case while
        // DriveYaw holds on its target.
        if (Plate == null || worldYaw == _plateYaw) return;
        _plateYaw = worldYaw;
        // The model scale is on the transform ("model" is scaled where it's built), so Plate rides
        // with it and nothing here touches the scale.
        Plate.rotation = Quaternion.Euler(0f, worldYaw, 0f);
    }

    public float PlateYaw
    {
        // Falls back to the model's own yaw when no plate exists.
        get { if (Plate == null) return transform.eulerAngles.y; return Plate.eulerAngles.y; }
    }

    /// <summary>The yaw the plate is currently showing.</summary>
    public float ShownYaw => _shownYaw;

    /// <summary>The scale is set when the model is built, so it is always ready.</summary>
    public bool ScaleReady => true;

    /// <summary>
    /// Drives one yaw step: eases the shown plate toward the target, playing the
    /// grind sound while it turns, or drops straight onto the target when
    /// `instant` is set or nothing has been shown yet.
    /// </summary>
    public void DriveYaw(float target, bool aligned, bool mayRise, bool instant)
    {
        // NaN shown-yaw (first show / restored sundial) and an instant step both
        // jump straight onto the target.
        if (float.IsNaN(_shownYaw) | instant) _shownYaw = target;
        else if (Mathf.Abs(Mathf.DeltaAngle(_shownYaw, target)) > 0.001f)
        {
            // A real rotation (the 0.001° guard keeps this off the idle-hold
            // path): play the grind cue at most every 2.4 s while the plate
            // turns more than a degree.
            if (Time.time - _lastGrind > 2.4f &&
                Mathf.Abs(Mathf.DeltaAngle(_shownYaw, target)) > 1f)
            {
                // The grind plays at the gnomon's foot, since PlateToWorld maps the surface origin
                // there.
                _lastGrind = Time.time;
                Sundial.Audio.Sounds.Play(Sundial.Audio.Sounds.Id.Grind,
                    PlateToWorld(Vec3.Zero), 0.8f);
            }
            // Glide toward the target yaw: a constant minimum rate, plus a
            // distance-scaled rate so a large turn still lands quickly.
            float rateEase = Mathf.Max(TurnSpeed,
                Mathf.Abs(Mathf.DeltaAngle(_shownYaw, target)) * 3f);
            // From 0° toward 90° the rate is max(18, 270) = 270°/s, so a 0.02 s frame moves 5.4°;
            // with 3° left the rate falls to the 18°/s floor, moving 0.36° a frame, so the plate
            // slows to a steady crawl and settles on the target.
            _shownYaw = Mathf.MoveTowardsAngle(_shownYaw, target,
                rateEase * Time.deltaTime);
        }
        // Runs on every call, including the instant and idle cases; SetPlateYaw's own equality
        // check keeps the idle case cheap.
        SetPlateYaw(_shownYaw);
    }

    /// <summary>The nodus's foot on the plate, from the latitude and the nodus distance.</summary>
    public Vec3 TipFoot => DialMath.TipFoot(Latitude, NodusDistance);

    /// <summary>Hours read from the shadow's angle on the plate.</summary>
    public bool LineHours(Vec3 towardLightLocal, out double hours)
    {
        hours = 0;
        // hours stays 0 and the method returns false when DialMath finds no shadow angle for the
        // light direction.
        if (!DialMath.ShadowAngle(towardLightLocal, Latitude, out var angle)) return false;
        hours = DialMath.HoursAt(angle, Latitude);
        return true;
    }

    /// <summary>The nodus's shadow tip on the plate.</summary>
    public bool TipShadow(Vec3 towardLightLocal, out Vec3 tip) =>
        DialMath.TipShadow(towardLightLocal, Latitude, NodusDistance, out tip);

    /// <summary>The gnomon tip's world position.</summary>
    public Vector3 NodusWorld
    {
        get
        {
            Bind();
            float phi = (float)Latitude * Mathf.Deg2Rad;
            // The returned point lies at the full StyleLength along the tilt from the foot, the
            // same point GnomonMesh uses for the tip, not at NodusDistance.
            return Plate.TransformPoint(new Vector3(0f, Mathf.Sin(phi) * StyleLength, DialFace.FootZ + Mathf.Cos(phi) * StyleLength));
        }
    }

    public bool OnSurface(Vec3 p) => OnPlate(p);
    public Vector3 SurfaceToWorld(Vec3 p) => PlateToWorld(p);
    public Vector3 PlateToWorld(Vec3 p)
    {
        Bind();
        // Surface points are lifted 0.0025 above the face, the same height the shadow vertices
        // use, and shifted by the foot's z so the surface origin is the gnomon foot.
        return Plate.TransformPoint(new Vector3((float)p.X, (float)p.Y + 0.0025f, (float)p.Z + DialFace.FootZ));   // Plate-local world
    }

    /// <summary>Whether a surface point lies on the plate's usable disc.</summary>
    public static bool OnPlate(Vec3 p)
    {
        // Undoes the foot offset to measure from the plate centre: a point at X 0.2, Z 0.3 gives z
        // 0.1875 and 0.0752 ≤ 0.0812 (0.285²), so it is on the plate; at X 0.25 the sum is 0.0977
        // and it is not.
        double z = p.Z + DialFace.FootZ;
        double r = 0.285f;
        return p.X * p.X + z * z <= r * r;
    }

    /// <summary>Draws the chalk marks: an × at each mark and, when `circle` is set, a dashed ring around the
    /// nodus's foot through the first mark.</summary>
    /// <param name="marks">Plate-surface chalk marks to draw; null or empty clears the chalk.</param>
    /// <param name="circle">True to draw the dashed ring through the first mark.</param>
    /// <param name="frameYaw">Unused here (kept for the interface).</param>
    public void SetChalk(IList<Vec3> marks, bool circle, float frameYaw)
    {
        Bind();
        ClearChalk();
        // Old chalk is always cleared first, so a null or empty list simply leaves the plate bare.
        if (_chalk == null || marks == null || marks.Count == 0) return;
        Vec3 centre = TipFoot;             // the ring's centre
        var mb = new MeshBuilder();
        foreach (var m in marks)           // an × at each mark
        {
            // The × arms reach 0.009 each way from the mark, drawn at 0.0058 so they sit above the
            // ring at 0.0042 and the shadow at 0.0025.
            var c = new Vector3((float)m.X, 0.0058f, (float)m.Z + DialFace.FootZ);
            Stroke(mb, c + new Vector3(-0.009f, 0f, -0.009f), c + new Vector3(0.009f, 0f, 0.009f), 0.0026f);
            Stroke(mb, c + new Vector3(-0.009f, 0f, 0.009f), c + new Vector3(0.009f, 0f, -0.009f), 0.0026f);
        }
        if (circle)                        // and the ring at that distance
        {
            // The ring's radius is only the horizontal distance from the foot of the nodus to the
            // first mark; the height difference is dropped.
            var toMark = marks[0] - centre;
            float r = (float)new Vec3(toMark.X, 0, toMark.Z).Length;
            var c = new Vector3((float)centre.X, 0.0042f, (float)centre.Z + DialFace.FootZ);
            const int segs = 96;
            for (int i = 0; i < segs; i++)
            {
                // Skipping every fourth of the 96 segments leaves 72 drawn, in dashes of three
                // segments with one-segment gaps.
                if (i % 4 == 3) continue;  // dashes, not a solid line
                float a = i * Mathf.PI * 2f / segs, b2 = (i + 1) * Mathf.PI * 2f / segs;
                var p = c + new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a)) * r;
                var q = c + new Vector3(Mathf.Sin(b2), 0f, Mathf.Cos(b2)) * r;
                // Only each segment's start point is tested against 0.2955, so a segment that
                // starts inside but ends just past it is still drawn.
                if (new Vector2(p.x, p.z).magnitude > 0.2955f) continue;   // keep the ring on the plate
                Stroke(mb, p, q, 0.0018f);
            }
        }
        // When every stroke was degenerate nothing was added and no empty object is created.
        if (mb.IsEmpty) return;
        // All marks and the ring share one MeshBuilder, so each call adds a single object and a
        // single mesh to _chalkParts.
        var ch = MeshKit.Part(_chalk, "marks", mb.ToMesh("Sundial_Chalk"), Mats.Chalk, false);
        _chalkParts.Add(ch.gameObject);
    }

    private void ClearChalk()
    {
        foreach (var go in _chalkParts)
        {
            if (go == null) continue;
            var mf = go.GetComponent<MeshFilter>();
            // Each chalk draw makes a fresh mesh with ToMesh, and Unity does not free a mesh when
            // its object is destroyed, so it is destroyed here explicitly.
            if (mf != null && mf.sharedMesh != null) Destroy(mf.sharedMesh);
            Destroy(go);
        }
        _chalkParts.Clear();
    }

    private void OnDestroy()
    {
        ClearChalk();
        // Only the shadow mesh and the shadow material copy belong to this model; the gnomon mesh
        // and hull are shared through the static caches and are left alone.
        if (_shadowMesh != null) Destroy(_shadowMesh);
        if (_shadowMat != null) Destroy(_shadowMat);
    }

    private void LateUpdate()
    {
        // Strip any property block stamped on the shadow renderer so the
        // tint authority is the instance material alone.
        if (_shadowRenderer != null && _shadowRenderer.HasPropertyBlock())
            _shadowRenderer.SetPropertyBlock(null);
    }

    /// <summary>A flat chalk stroke of the given width from a to b, facing up.</summary>
    private static void Stroke(MeshBuilder mb, Vector3 a, Vector3 b, float width)
    {
        // Strokes shorter than 1e-5 have no direction to build a width from and are dropped.
        var d = b - a; if (d.sqrMagnitude < 1e-10f) return;
        // Crossing up with the stroke direction gives a horizontal vector at right angles to it,
        // scaled to half the width for each side.
        var perp = Vector3.Cross(Vector3.up, d.normalized) * (width * 0.5f);
        int v0 = mb.Add(a - perp, Vector3.up, new Vector2(0f, 0f));
        int v1 = mb.Add(a + perp, Vector3.up, new Vector2(1f, 0f));
        int v2 = mb.Add(b + perp, Vector3.up, new Vector2(1f, 1f));
        int v3 = mb.Add(b - perp, Vector3.up, new Vector2(0f, 1f));
        mb.Quad(v0, v3, v2, v1);
    }
    /// <summary>
    /// Both caches are static and keyed by latitude in tenths of a degree, so every sundial at the
    /// same latitude shares one gnomon mesh and one hull array.
    /// </summary>
    private static readonly Dictionary<int, Mesh> GnomonCache = new Dictionary<int, Mesh>();
    private static readonly Dictionary<int, Vector3[]> HullCache = new Dictionary<int, Vector3[]>();
    /// <summary>
    /// Ping-pong buffers shared by ConvexHull and ClipToDisc; the polygon they return lives in one
    /// of these and must be copied out before the next shadow rebuild.
    /// </summary>
    private static readonly List<Vector2> ScratchA = new List<Vector2>(128);
    private static readonly List<Vector2> ScratchB = new List<Vector2>(128);
    /// <summary>
    /// Orders by x and then by y, the order the monotone-chain hull needs.
    /// </summary>
    private static readonly System.Comparison<Vector2> ByX = (a, b) => a.x != b.x ? a.x.CompareTo(b.x) : a.y.CompareTo(b.y);

    private static Mesh GnomonMesh(float phi, float length)
    {
        float cap = DialFace.FootZ;            // plate-local Z of the gnomon foot
        Vector3 foot = new(0f, 0f, cap);
        Vector3 nodus = new(0f, Mathf.Sin(phi) * length, cap + Mathf.Cos(phi) * length);
        // The plate point straight below the tip, where the gnomon's lower edge closes.
        Vector3 degen = new(0f, 0f, nodus.z);
        // The gnomon's side profile: from the foot up the style to the tip, then down toward the plate
        // below the tip along an inward-bowed edge, closing on the plate.
        var nodusProfile = new List<Vector3> { foot, nodus };
        // Nine points are placed between tip and plate; the bow is sin(tπ)·0.18·tip height, so at
        // 60° (tip height 0.3464) the midpoint bows 0.0624, moving it 0.0218 down and 0.0343
        // toward the foot.
        for (int i = 1; i < 10; i++)
        {
            float t = i / 10f; var ring = Vector3.Lerp(nodus, degen, t);
            float bulge = Mathf.Sin(t * Mathf.PI) * 0.18f * nodus.y;   // the bow of the lower edge
            nodusProfile.Add(ring + new Vector3(0f, -bulge * 0.35f, -bulge * 0.55f));
        }
        // The profile ends at 12 points: foot, tip, nine bowed points and the plate point, and the
        // panel loop closes it back to the foot along the plate.
        nodusProfile.Add(degen);
        
        var mb = new MeshBuilder();

        // Each profile point gets one vertex on each flank, 0.0055 out in x, making the blade
        // 0.011 thick.
        int ringCount = nodusProfile.Count; var right = new int[ringCount]; var left = new int[ringCount];
        for (int i = 0; i < ringCount; i++) left[i] = mb.Add(nodusProfile[i] + new Vector3(-0.0055f, 0f, 0f), Vector3.left, new Vector2(nodusProfile[i].z * 4f, nodusProfile[i].y * 4f));
        for (int i = 0; i < ringCount; i++) right[i] = mb.Add(nodusProfile[i] + new Vector3(0.0055f, 0f, 0f), Vector3.right, new Vector2(nodusProfile[i].z * 4f, nodusProfile[i].y * 4f));
        // Both flanks are filled as a fan from the foot, and TriFacing turns each triangle so its
        // winding agrees with that flank's outward normal.
        for (int i = 1; i < ringCount - 1; i++) { TriFacing(mb, left[0], left[i], left[i + 1], nodusProfile[0], nodusProfile[i], nodusProfile[i + 1], Vector3.left); TriFacing(mb, right[0], right[i], right[i + 1], nodusProfile[0], nodusProfile[i], nodusProfile[i + 1], Vector3.right); }

        // The profile's edge panels, faceted (no shared verts): each edge gets 4 verts (the ±half-thickness corners at
        // both ends) and 2 tris aimed outward from the profile's centroid.
        Vector3 centroid = Centroid(nodusProfile); float halfThickness = 0.0055f; 
        // The modulo index gives the closing edge from the plate point back to the foot, so the
        // blade's underside is panelled too.
        for (int slabI = 0; slabI < nodusProfile.Count; slabI++)
        {
            var pointA = nodusProfile[slabI]; var pointB = nodusProfile[(slabI + 1) % nodusProfile.Count];
            var edge = pointB - pointA; if (edge.sqrMagnitude < 1e-10f) continue;   // degenerate edge
            // Crossing the edge with the x axis gives a normal in the profile's plane; its sign is
            // arbitrary, so the next line flips it away from the centroid.
            var panelN = Vector3.Cross(edge.normalized, Vector3.right).normalized;
            if (Vector3.Dot(panelN, (pointA + pointB) * 0.5f - centroid) < 0f) panelN = -panelN;   // orient outward
            var corner0 = pointA + new Vector3(-halfThickness, 0f, 0f); var corner1 = pointA + new Vector3(halfThickness, 0f, 0f);
            var corner2 = pointB + new Vector3(halfThickness, 0f, 0f); var corner3 = pointB + new Vector3(-halfThickness, 0f, 0f);
            int i0 = mb.Add(corner0, panelN, new Vector2(0f, 0f)); int i1 = mb.Add(corner1, panelN, new Vector2(1f, 0f));
            int i2 = mb.Add(corner2, panelN, new Vector2(1f, 1f)); int i3 = mb.Add(corner3, panelN, new Vector2(0f, 1f));
            TriFacing(mb, i0, i3, i2, corner0, corner3, corner2, panelN); TriFacing(mb, i0, i2, i1, corner0, corner2, corner1, panelN);   // (p0,p3,p2) and (p0,p2,p1) — facing panelN
        }

        // The nodus ball sits at half the style length, the same point NodusDistance and
        // GnomonHull use.
        float shaftLength = length * 0.5f; var nodusPosition = new Vector3(0f, Mathf.Sin(phi) * shaftLength, cap + Mathf.Cos(phi) * shaftLength);
        MeshKit.Sphere(mb, nodusPosition, 0.0105f, 14, 10);
        MeshKit.Sphere(mb, nodus, 0.00605f, 10, 8);
        // A slightly larger ball at the foot, nudged up and along z.
        MeshKit.Sphere(mb, foot + new Vector3(0f, 0.004f, 0.006f), 0.012f, 12, 8);
        
        // The name carries the latitude to one decimal, matching the cache key's tenth-of-a-degree
        // step.
        return mb.ToMesh("Sundial_Gnomon_" + (phi * Mathf.Rad2Deg).ToString("0.0"));
    }

    /// <summary>Emits the triangle wound so its winding normal agrees with the normal `n`
    /// supplied, swapping the second and third indices when the winding reads the other way.</summary>
    private static void TriFacing(MeshBuilder mb, int i0, int i1, int i2, Vector3 p0, Vector3 p1, Vector3 p2, Vector3 n)
    {
        // A triangle whose cross product is at right angles to n is kept in the given order.
        if (Vector3.Dot(Vector3.Cross(p1 - p0, p2 - p0), n) >= 0f) mb.Tri(i0, i1, i2);
        else mb.Tri(i0, i2, i1);
    }
    /// <summary>
    /// Used only for the gnomon profile, which always has 12 points, so the division is never by
    /// zero.
    /// </summary>
    private static Vector3 Centroid(List<Vector3> pts)         // vertex centroid — the outward-normal reference for the profile's edge panels
    {
        Vector3 sum = Vector3.zero;
        foreach (var p in pts) sum += p;
        return sum / pts.Count;
    }

    public void UpdateShadow(Vector3 towardLightWorld, float alpha)
    {
        Bind();
        // Nothing is drawn until both a shadow renderer and a hull exist.
        if (_shadowRenderer == null || _hull == null) return;
        var dir = Plate.InverseTransformDirection(towardLightWorld);
        // For a unit light vector, a y under 0.03 means the light is less than about 1.7° above
        // the plate, where the projected shadow would stretch far off the plate.
        if (alpha <= 0.01f || dir.y < 0.03f)
        {
            _shadowRenderer.enabled = false;
            _shadowAlpha = -1f;
            return;
        }
        // The copy is made once, on the first lit call, and kept until OnDestroy.
        if (_shadowMat == null && Mats.Shadow != null)
        {
            // Instance copy: the cached Mats.Shadow stays pristine, and the
            // alpha write below goes to this instance directly.
            _shadowMat = new Material(Mats.Shadow) { name = "Sundial_Shadow_Instance" };
            _shadowRenderer.sharedMaterial = _shadowMat;
            _shadowAlpha = -1f;
        }
        // The colour is rewritten only after a reset or an alpha change of at least 0.004, so
        // small flicker in alpha costs no material write.
        if (_shadowMat != null && (_shadowAlpha < 0f || Mathf.Abs(alpha - _shadowAlpha) >= 0.004f))
        {
            _shadowMat.color = new Color(0.02f, 0.015f, 0.01f, alpha);
            _shadowAlpha = alpha;
        }
        // A visible shadow is kept when the direction has moved less than about 0.00087 (the
        // square root of 7.6e-7) or when the 0.1 s interval has not passed; a hidden shadow is
        // always rebuilt.
        if (_shadowRenderer.enabled && ((dir - _shadowDir).sqrMagnitude < 7.6e-7f || Time.time < _nextShadowBuild)) return;
        _nextShadowBuild = Time.time + 0.1f;   // 10 Hz redraw cap
        _shadowDir = dir;
        // The gnomon's shadow: its outline points projected along the light onto the plate, hulled and clipped to the plate.
        _clip.Clear();
        
        foreach (var p in _hull)
        {
            // Each outline point slides along the light until y reaches 0: a point at y 0.3 with
            // light (0, 0.5, 0.866) lands 0.3/0.5 × 0.866 = 0.52 further along −z.
            var ground = p - dir * (p.y / dir.y); _clip.Add(new Vector2(ground.x, ground.z));
        }
        // ConvexHull sorts _clip in place and returns a static scratch list, so poly is only valid
        // until the next rebuild.
        var poly = ConvexHull(_clip);

        // A radius of 0.2976 keeps the drawn shadow just inside the 0.30 face radius.
        poly = ClipToDisc(poly, 0.2976f);   // the wedge is shade ON the plate — keep it off the rim
        if (poly.Count < 3) { _shadowRenderer.enabled = false; _shadowAlpha = -1f; return; }
        // The mesh is created once per model and marked dynamic, since its vertices are rewritten
        // on each rebuild.
        if (_shadowMesh == null) { _shadowMesh = new Mesh { name = "Sundial_Shadow" }; _shadowMesh.MarkDynamic(); _shadowFilter.sharedMesh = _shadowMesh; }
        _shadowPts.Clear(); _shadowNormals.Clear(); _shadowColours.Clear(); var tris = _shadowTris; tris.Clear();
        foreach (var p in poly)
        {
            _shadowPts.Add(new Vector3(p.x, 0.0025f, p.y));
            _shadowNormals.Add(Vector3.up);
            _shadowColours.Add(new Color32(255, 255, 255, 255));
        }
        // A fan from vertex 0 fills the convex polygon with Count − 2 triangles; testing the sign
        // of each cross product's y winds every triangle the same way whichever direction the hull
        // runs.
        for (int i = 1; i < poly.Count - 1; i++)
        {
            var p0 = _shadowPts[0];
            var pA = _shadowPts[i];
            var pB = _shadowPts[i + 1];
            if (Vector3.Cross(pA - p0, pB - p0).y >= 0f) { tris.Add(0); tris.Add(i); tris.Add(i + 1); }
            else { tris.Add(0); tris.Add(i + 1); tris.Add(i); }
        }
        // Clearing first drops the old triangles, so setting a shorter vertex list cannot leave
        // indices pointing past its end.
        _shadowMesh.Clear();
        _shadowMesh.SetVertices(_shadowPts);
        _shadowMesh.SetNormals(_shadowNormals);
        _shadowMesh.SetColors(_shadowColours);
        // The final true recomputes the bounds, so culling follows the shadow as it moves.
        _shadowMesh.SetTriangles(tris, 0, true);
        _shadowRenderer.enabled = true;
    }

    private static Vector3[] GnomonHull(float phi, float length)
    {
        float cap = DialFace.FootZ;
        Vector3 nodus = new(0f, Mathf.Sin(phi) * length, cap + Mathf.Cos(phi) * length);
        // The centre of the nodus ball, at half the style length.
        float shaftLength = length * 0.5f; var shaftCap = new Vector3(0f, Mathf.Sin(phi) * shaftLength, cap + Mathf.Cos(phi) * shaftLength);
        var pts = new List<Vector3>();
        // The gnomon's corners on both flanks: foot, tip, and the plate point below the tip.
        foreach (var x in new[] { -0.0055f, 0.0055f }) { pts.Add(new Vector3(x, 0f, cap)); pts.Add(new Vector3(x, nodus.y, nodus.z)); pts.Add(new Vector3(x, 0f, nodus.z)); }
        // The nodus ball: 13 samples round each of two vertical great circles.
        const int ringCount = 13;
        // The first 13 samples circle the ball in the x-y plane and the next 13 in the y-z plane;
        // with the six flank corners and the 13-point equator below, the hull holds 45 points.
        for (int i = 0; i < ringCount * 2; i++) { float a = i * Mathf.PI * 2f / ringCount; var offNodus = i < ringCount ? new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f) : new Vector3(0f, Mathf.Sin(a), Mathf.Cos(a)); pts.Add(shaftCap + offNodus * NodusRadius); }
        // And its equator.
        for (int i = 0; i < ringCount; i++) { float a = i * Mathf.PI * 2f / ringCount; pts.Add(shaftCap + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * NodusRadius); }
        // This array is cached and shared, so it is built once per latitude key.
        return pts.ToArray();
    }

    // Monotone-chain convex hull: sorts pts in place and returns the shared scratch list.
    private static List<Vector2> ConvexHull(List<Vector2> pts)
    {
        // Sorting mutates the caller's list, which is why UpdateShadow passes its own _clip
        // buffer.
        pts.Sort(ByX);
        // With fewer than three points the points are copied back unchanged, and ClipToDisc and
        // UpdateShadow then deal with the short polygon.
        var H = ScratchA; H.Clear(); if (pts.Count < 3) { H.AddRange(pts); return H; }
        // Pass 0 walks left to right for the lower chain, pass 1 right to left for the upper
        // chain; points with a cross product ≤ 0 are popped, so collinear points are dropped.
        for (int pass = 0; pass < 2; pass++)
        {
            int start = H.Count;
            for (int i = 0; i < pts.Count; i++)
            {
                var p = pass == 0 ? pts[i] : pts[pts.Count - 1 - i];
                while (H.Count >= start + 2 && Cross(H[H.Count - 2], H[H.Count - 1], p) <= 0f)
                    H.RemoveAt(H.Count - 1);
                H.Add(p);
            }
            // The last point of each chain is removed because it is the first point of the other
            // chain, so no vertex appears twice.
            H.RemoveAt(H.Count - 1);
        }
        return H;
    }

    /// <summary>
    /// Twice the signed area of triangle o, a, b: positive when b lies to the left of the line from
    /// o through a.
    /// </summary>
    private static float Cross(Vector2 o, Vector2 a, Vector2 b) => (a.x - o.x) * (b.y - o.y) - (a.y - o.y) * (b.x - o.x);

    private static List<Vector2> ClipToDisc(List<Vector2> poly, float r)
    {
        // Fast path: when every vertex lies inside the 64-gon's inner radius
        // the polygon needs no clipping.
        float wall = r * Mathf.Cos(0.049087387f);   // the 64-gon's inner radius
        // 0.049087387 is π/64, half of one wall's angle, so the wall distance is the 64-gon's
        // apothem: for r 0.2976 it is about 0.2972.
        bool inside = true;
        foreach (var p in poly) inside &= p.sqrMagnitude <= wall * wall;
        if (inside) return poly;
        List<Vector2> cur = poly;
        // Each wall runs counter-clockwise from angle a0 to a1, so a point on the origin's side
        // gets a cross product ≥ 0 and counts as inside.
        for (int i = 0; i < 64 && cur.Count > 0; i++)   // clip against each of the 64 walls in turn
        {
            float a0 = i * Mathf.PI * 2f / 64, a1 = (i + 1) * Mathf.PI * 2f / 64;
            Vector2 c0 = new Vector2(Mathf.Cos(a0), Mathf.Sin(a0)) * r, c1 = new Vector2(Mathf.Cos(a1), Mathf.Sin(a1)) * r;
            var src = cur;
            // Writes always go to the buffer that is not being read: the hull arrives in ScratchA,
            // so the first wall writes ScratchB, the next ScratchA, and so on.
            cur = ReferenceEquals(src, ScratchB) ? ScratchA : ScratchB; cur.Clear();
            for (int j = 0; j < src.Count; j++)
            {
                var cur_vertex = src[j];
                var previous_vertex = src[(j + src.Count - 1) % src.Count];
                // An edge that crosses the wall adds the crossing point, and a vertex on the
                // inside is kept, the usual Sutherland–Hodgman step.
                bool inside_current = Cross(c0, c1, cur_vertex) >= 0f;
                bool inside_previous = Cross(c0, c1, previous_vertex) >= 0f;
                if (inside_current)
                {
                    if (!inside_previous) cur.Add(Intersect(previous_vertex, cur_vertex, c0, c1));
                    cur.Add(cur_vertex);
                }
                else if (inside_previous)
                {
                    cur.Add(Intersect(previous_vertex, cur_vertex, c0, c1));
                }
            }
        }
        return cur;
    }

    private static Vector2 Intersect(Vector2 p, Vector2 q, Vector2 a, Vector2 b)
    {
        var r = q - p; var s = b - a; float d = r.x * s.y - r.y * s.x;
        // When the edge runs parallel to the wall there is no crossing, and its start point is
        // returned in its place.
        if (Mathf.Abs(d) < 1e-9f) return p; float t = ((a.x - p.x) * s.y - (a.y - p.y) * s.x) / d;
        return p + r * t;
    }
}
