/*
 * Runs the chalk part of the self-test as a coroutine. For each stone style it places a sun circle
 * and a dial, writes one chalk mark into each piece's ZDO and records three camera poses. At noon
 * and then at dusk it shoots every pose with the chalk hidden, then (at noon only) in magenta to
 * build a mask, then in its live colour and any candidate tones. Measure compares each shot with
 * the bare one inside that mask. Results are grouped by tone name and only the live chalk is
 * asserted; Check and Note append to the shared report and flush it on every line.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using Sundial.Gameplay;
using Sundial.Visual;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Sundial.Dev
{
    public partial class SelfTest : MonoBehaviour
    {
        /// <summary>
        /// Measures how readable the chalk marks are at noon and at dusk on every
        /// stone, rather than eyeballing it: the marks are drawn in a saturated test
        /// colour and masked against the bare framebuffer, so the chalk's own pixels
        /// can be measured off the shots. Grass is cleared for the duration, so
        /// nothing hides the ground.
        /// </summary>
        private IEnumerator ChalkScene()
        {
            Player p = Player.m_localPlayer;

            // A still sky: the marks are compared frame against frame, so a drifting
            // lighting cycle would look like the chalk. Noon first, flat ground, and
            // levelling off while the stones are placed.
            yield return Run(SetSky(12f, "Clear"));
            // FindSpot leaves its result in _spot, so it has to be awaited before _spot is read on
            // the next line.
            yield return Run(FindSpot(26f, 45f));
            Vector3 c = _spot;
            // The setting is saved here and written back once every stone is placed, so the test
            // leaves it as it found it.
            bool level = Cfg.LevelGround.Value;
            Cfg.LevelGround.Value = false;

            List<(string stone, string view, SundialPiece piece, Pose cam)> views = new List<(string, string, SundialPiece, Pose)>();
            for (int i = 0; i < StoneStyle.All.Length; i++)
            {
                StoneStyle style = StoneStyle.All[i];
                // A style with an empty Id is reported under the name "granite".
                string stone = style.Id.Length == 0 ? "granite" : style.Id;
                // Circles sit 12 m apart across x and 6 m ahead of the spot: for i = 0, 1, 2 the
                // offsets are -12, 0 and 12. Each circle is raised 0.8 m above the ground height.
                Vector3 cl = Ground(c + new Vector3((i - 1) * 12f, 0f, 6f));
                cl.y += 0.8f;
                GameObject circle = Spawn(style.Suffixed("piece_suncircle"), cl, 0f);
                GameObject dial = Spawn(style.Suffixed("piece_sundial"), Ground(c + new Vector3((i - 1) * 3f, 0f, -4f)), 0f);
                // If either piece fails to spawn, that stone adds no views at all, so it is
                // missing from the later counts rather than failing them.
                if (circle == null || dial == null) continue;
                foreach (GameObject go in new[] { circle, dial }) go.GetComponent<WearNTear>().enabled = false;
                // The pause comes before the marks are written through each piece's ZDO.
                yield return Wait(0.8f);
                Chalked(circle.GetComponent<SundialPiece>(), new Vector3(1.5f, 0f, 1.7f));
                Chalked(dial.GetComponent<SundialPiece>(), new Vector3(0.07f, 0f, 0.1f));

                // Three views per stone: the circle from above, the circle up close,
                // and the dial across its top.
                Vector3 o = cl + Vector3.up * 0.15f;
                // The top view sits 5.2 m up and 2.4 m back, aimed at a point 1.6 m beyond the
                // circle's centre.
                Vector3 d = o + new Vector3(0f, 0f, 1.6f);
                Vector3 eye = o + new Vector3(0f, 5.2f, -2.4f);
                views.Add((stone, "circle", circle.GetComponent<SundialPiece>(), new Pose(eye, Quaternion.LookRotation(d - eye))));
                // The point 4 m from the centre, turned 40° about the vertical, is about (2.57, 0,
                // 3.06) from o. The close view looks at it from slightly left, above and behind.
                Vector3 e = o + Quaternion.Euler(0f, 40f, 0f) * new Vector3(0f, 0f, 4f);
                eye = e + new Vector3(-0.7f, 1.4f, -1.5f);
                views.Add((stone, "near", circle.GetComponent<SundialPiece>(), new Pose(eye, Quaternion.LookRotation(e - eye))));
                // The dial is viewed from 0.9 m above and 0.35 m behind a point 0.985 × 1.15 ≈
                // 1.13 m above its base.
                Vector3 u = dial.transform.position + Vector3.up * 0.985f * 1.15f;
                eye = u + new Vector3(0f, 0.9f, -0.35f);
                views.Add((stone, "dial", dial.GetComponent<SundialPiece>(), new Pose(eye, Quaternion.LookRotation(u - eye))));
            }
            Cfg.LevelGround.Value = level;

            // The player is moved 18 m behind the spot, 0.3 m above the ground.
            Warp(p, Ground(c + new Vector3(0f, 0f, -18f)) + Vector3.up * 0.3f);

            // Grass is switched off for the whole chalk part rather than per shot,
            // so nothing re-grows between views, and restored after the last shot.
            ClutterSystem grass = ClutterSystem.instance;
            // Existing grass is cleared, and the system is disabled so it stays off until the last
            // shot.
            if (grass != null) { grass.enabled = false; grass.ClearAll(); }
            yield return Wait(3f);

            // SUNDIAL_SELFTEST_CHALK_TRY=R,G,B/R,G,B/... adds a shot per candidate
            // tone to every view; a single value is taken as a warm white of that
            // brightness.
            List<(string name, Color tone)> tries = new List<(string, Color)>();
            string tryEnv = System.Environment.GetEnvironmentVariable("SUNDIAL_SELFTEST_CHALK_TRY");
            if (!string.IsNullOrEmpty(tryEnv))
            {
                foreach (string part in tryEnv.Split('/'))
                {
                    // float.Parse uses the invariant culture, so "0.9" always reads with a dot.
                    // Malformed input throws and ends this coroutine.
                    float[] v = part.Split(',').Select(x => float.Parse(x, CultureInfo.InvariantCulture)).ToArray();
                    // Any count other than three uses only the first value. For example, "0.9"
                    // gives (0.9, 0.891, 0.8325).
                    Color tone = v.Length == 3 ? new Color(v[0], v[1], v[2]) : new Color(v[0], v[0] * 0.99f, v[0] * 0.925f);
                    // The shot name drops dots and turns commas into dashes, so "1,0.5,0.5"
                    // becomes "1-05-05".
                    tries.Add((part.Replace(".", "").Replace(',', '-'), tone));
                }
            }

            List<(string stone, string view, float hour, string name, ChalkShot shot)> results = new List<(string, string, float, string, ChalkShot)>();
            // Masks are keyed by stone and view. They are built in the noon pass and reused
            // unchanged at dusk.
            Dictionary<string, bool[]> masks = new Dictionary<string, bool[]>();
            // Noon must come first: the dusk shots look up the masks that only the noon pass
            // creates.
            foreach (float hour in new[] { 12f, 17.75f })
            {
                yield return Run(SetSky(hour, "Clear"));
                yield return Wait(4f);
                foreach (var (stone, view, piece, cam) in views)
                {
                    if (piece == null) continue;
                    // Inactive children are included. Only renderers whose parent is named "chalk"
                    // or "guide" count as drawn chalk.
                    List<Renderer> drawn = piece.GetComponentsInChildren<Renderer>(true)
                        .Where(r => r.transform.parent != null && (r.transform.parent.name == "chalk" || r.transform.parent.name == "guide")).ToList();
                    if (drawn.Count == 0) { Check(false, "chalk: nothing drawn on the " + stone + " " + view); continue; }

                    // The renderers' own materials as found, with their colours, so
                    // they can be recoloured for the test shots and put back after;
                    // the binding is listed at noon so a reported pass can be traced
                    // to the material it tinted.
                    Dictionary<Material, Color> own = drawn.Select(r => r.sharedMaterial).Distinct().ToDictionary(m => m, m => m.color);
                    if (hour < 13f)
                        Note("chalk " + stone + " " + view + ": " + string.Join(", ", own.Select(m => string.Format("{0} {1} ({2})", m.Key.name, m.Value, m.Key.shader.name))));

                    GameCamera gc = GameCamera.instance;
                    Camera camera = Utils.GetMainCamera();
                    // The game camera is disabled so it does not move the main camera off the
                    // pose. The field of view is fixed at 50° and restored afterwards.
                    gc.enabled = false;
                    Hud.instance.m_userHidden = true;
                    float fov = camera.fieldOfView;
                    camera.fieldOfView = 50f;
                    camera.transform.SetPositionAndRotation(cam.position, cam.rotation);
                    yield return Wait(2.5f);

                    Color32[] off = null; int w = 0, h = 0;
                    string key = stone + "_" + view;
                    // The hour is truncated for file names: 17.75 becomes 17, giving e.g.
                    // "ch_granite_dial_17".
                    string stem = string.Format("ch_{0}_{1}", key, (int)hour);
                    // The stone's own colour, with the chalk off: a photograph cannot
                    // ask itself which pixels are the chalk.
                    foreach (Renderer r in drawn) r.enabled = false;
                    // Only the bare shot records the width and height. Measure uses these sizes
                    // for every other shot of this view.
                    yield return Run(Grab(stem + "_off", (px, x, y) => { off = px; w = x; h = y; }));
                    foreach (Renderer r in drawn) r.enabled = true;
                    if (hour < 13f)
                    {
                        // The chalk in the test colour, masked: magenta is not what
                        // lighting puts on stone, so the pixels that gained a strong
                        // magenta over the bare shot are the chalk - whatever the
                        // stone is like.
                        foreach (Material m in own.Keys) m.color = new Color(0.65f, 0f, 0.65f);
                        Color32[] mark = null;
                        yield return Run(Grab(stem + "_mark", (px, x, y) => mark = px));
                        // Only the noon pass writes masks, so the dusk shots are measured against
                        // the noon chalk pixels from the same pose.
                        masks[key] = Mask(mark, off);
                    }
                    // "now" carries no tone, so each material gets back its own stored colour. The
                    // candidate tones follow it.
                    List<(string name, Color? tone)> runs = new List<(string, Color?)>();
                    runs.Add(("now", null));
                    runs.AddRange(tries.Select(t => (t.name, (Color?)t.tone)));
                    foreach ((string name, Color? tone) in runs)
                    {
                        foreach (var kv in own) kv.Key.color = tone ?? kv.Value;
                        Color32[] now = null;
                        yield return Run(Grab(stem + "_" + name, (px, x, y) => now = px));
                        // Without a mask Measure returns an empty shot with zero pixels, which
                        // makes the completeness check below fail.
                        ChalkShot shot = Measure(w, h, now, off, masks.TryGetValue(key, out bool[] mk) ? mk : null);
                        results.Add((stone, view, hour, name, shot));
                        Note(string.Format(
                            "chalk {0} {1} {2:00.00}h {3}: {4} chalk pixels, blown out {5:0.00} %, chalk {6:0} on {7:0} of 255, ",
                            stone, view, hour, name, shot.Pixels, shot.Over, shot.Chalk, shot.Under) +
                            string.Format("colour distance {0:0.0}, light round it {1:0.0}", shot.Differs, shot.Halo));
                    }
                    // The materials' original colours are written back before the next view.
                    foreach (var kv in own) kv.Key.color = kv.Value;

                    camera.fieldOfView = fov;
                    gc.enabled = true;
                    Hud.instance.m_userHidden = false;
                }
            }
            if (grass != null) grass.enabled = true;

            foreach (string name in results.Select(r => r.name).Distinct())
            {
                var s = results.Where(r => r.name == name).ToList();
                // Noon and dusk are read apart, each with its own worst case; only
                // the live chalk ('now') is asserted, candidate tones are reported.
                var night = s.Where(r => r.hour < 13f).ToList();
                var warm = s.Where(r => r.hour > 13f).ToList();
                if (night.Count == 0 || warm.Count == 0) continue;
                string summary = string.Format("chalk '{0}': noon blown out at most {1:0.00} %, colour distance at least {2:0.0}, ",
                    name, night.Max(r => r.shot.Over), night.Min(r => r.shot.Differs)) +
                    string.Format("light round it at most {0:0.0}; dusk colour distance at least {1:0.0}, ",
                        night.Max(r => r.shot.Halo), warm.Min(r => r.shot.Differs)) +
                    string.Format("blown out at most {0:0.00} %, light round it at most {1:0.0}",
                        warm.Max(r => r.shot.Over), warm.Max(r => r.shot.Halo));
                if (name != "now") { Note(summary); continue; }
                // The set counts as complete only if every view was measured at both hours and
                // every shot has more than 200 chalk pixels.
                bool complete = night.Count == views.Count && warm.Count == views.Count
                    && s.All(r => r.shot.Pixels > 200);
                // Matt means at most 0.5 % of the chalk pixels blown out and at most 10 units of
                // average luma gain in the ring around the chalk, in every shot.
                Check(complete && s.All(r => r.shot.Over <= 0.5 && r.shot.Halo <= 10),
                    summary + string.Format(" (matt: at most {0} % blown out and {1} light round it)", 0.5, 10));
                Check(complete && night.All(r => r.shot.Differs >= ChalkNoonDiffers) && warm.All(r => r.shot.Differs >= 6),
                    string.Format("chalk: readable on every stone and on the plate, at noon (colour distance at least {0}) and in the dusk (at least {1})", ChalkNoonDiffers, 6));
            }
        }

        /// <summary>
        /// Captures the screen to PNG and reads the pixels back. The saved file is the
        /// evidence - the decisive frames have to be seen, not just measured - and the
        /// pixels drive the measurements beside them.
        /// </summary>
        private IEnumerator Grab(string name, Action<Color32[], int, int> done)
        {
            // The real-time pause lets the new pose settle. Waiting for end of frame then ensures
            // the frame is fully rendered before capture.
            yield return Wait(0.7f);
            yield return new WaitForEndOfFrame();
            Texture2D tex = ScreenCapture.CaptureScreenshotAsTexture();
            File.WriteAllBytes(Path.Combine(_out, name + ".png"), EncodePng(tex));
            // The callback gets the pixels before the texture is destroyed.
            done(tex.GetPixels32(), tex.width, tex.height);
            Object.Destroy(tex);
        }

        /// <summary>
        /// The chalk is where the test colour is: pixels whose red and blue both
        /// stand clearly above green, and further above it than in the bare shot.
        /// Lighting puts no magenta on the stone, whatever its albedo.
        /// </summary>
        private static bool[] Mask(Color32[] mark, Color32[] off)
        {
            // Pixels beyond the shorter of the two arrays stay false.
            bool[] m = new bool[off.Length];
            for (int i = 0; i < m.Length && i < mark.Length; i++)
            {
                // Example: mark (180, 60, 170) gives min(120, 110) = 110. Bare (120, 110, 100)
                // gives min(10, -10) = -10. The gain is 120 > 40, so the pixel is chalk.
                int mm = Math.Min(mark[i].r - mark[i].g, mark[i].b - mark[i].g);
                int oo = Math.Min(off[i].r - off[i].g, off[i].b - off[i].g);
                m[i] = mm > 40 && mm - oo > 40;
            }
            return m;
        }

        /// <summary>
        /// Rec. 709 luma, for summaries and for the halo: brightness is what is read,
        /// colour is rated by the colour difference below.
        /// </summary>
        private static double Light(Color32 c) { return 0.2126 * c.r + 0.7152 * c.g + 0.0722 * c.b; }

        /// <summary>
        /// Decodes an 8-bit sRGB channel to linear light in 0..1.
        /// </summary>
        private static double Lin(double v)
        {
            v /= 255.0;
            return v <= 0.04045 ? v / 12.92 : Math.Pow((v + 0.055) / 1.055, 2.4);
        }

        /// <summary>
        /// CIE Lab of an 8-bit sRGB colour against the D65 white, for the comparison
        /// of the chalk and the stone.
        /// </summary>
        private static void Lab(double r, double g, double b, out double l, out double a, out double bb)
        {
            // F is the Lab companding: a cube root above 0.008856, and a straight line below it so
            // it stays finite near black.
            double F(double t) { return t > 0.008856 ? Math.Pow(t, 1.0 / 3.0) : 7.787 * t + 16.0 / 116.0; }
            double R = Lin(r), G = Lin(g), B = Lin(b);
            // X and Z are divided by the D65 white's values, so pure white (255, 255, 255) comes
            // out at L = 100, a ≈ 0, b ≈ 0.
            double X = (0.4124 * R + 0.3576 * G + 0.1805 * B) / 0.95047;
            double Y = 0.2126 * R + 0.7152 * G + 0.0722 * B;
            double Z = (0.0193 * R + 0.1192 * G + 0.9505 * B) / 1.08883;
            l = 116 * F(Y) - 16;
            a = 500 * (F(X) - F(Y));
            bb = 200 * (F(Y) - F(Z));
        }

        /// <summary>The mask grown by one pixel per step, to its four neighbours.</summary>
        private static bool[] Grow(bool[] m, int w, int h, int steps)
        {
            bool[] cur = m;
            for (int s = 0; s < steps; s++)
            {
                // Each step reads from cur and writes into a copy, so one step grows exactly one
                // pixel. After n steps the mask reaches every pixel within n four-neighbour moves.
                bool[] next = (bool[])cur.Clone();
                // The outer rows and columns are skipped, so the border never grows; this also
                // keeps i ± 1 and i ± w in range.
                for (int y = 1; y < h - 1; y++)
                {
                    int i = y * w + 1;
                    for (int x = 1; x < w - 1; x++, i++)
                        if (!cur[i] && (cur[i - 1] || cur[i + 1] || cur[i - w] || cur[i + w]))
                            next[i] = true;
                }
                cur = next;
            }
            return cur;
        }

        /// <summary>
        /// What the chalk looks like in a shot: how many of its pixels are blown out,
        /// its brightness beside the bare stone's, its colour distance from the bare
        /// stone, and how much it brightens a band of stone around it.
        /// </summary>
        private static ChalkShot Measure(int w, int h, Color32[] now, Color32[] off, bool[] chalk)
        {
            ChalkShot shot = new ChalkShot();
            // Missing or size-mismatched inputs yield an all-zero shot, which the completeness
            // check treats as fewer than 200 pixels.
            if (now == null || off == null || chalk == null || now.Length != off.Length || chalk.Length != off.Length)
                return shot;

            // The halo band starts three steps out from the chalk, so its soft edge
            // is not counted, and reaches nine steps further.
            bool[] near = Grow(chalk, w, h, 3);
            // The band covers up to 12 steps from the chalk. The ring is the part of it beyond the
            // first 3 steps.
            bool[] band = Grow(near, w, h, 9);
            int pixels = 0, blown = 0, ring = 0;
            double lit = 0, bare = 0, halo = 0, differs = 0;
            for (int i = 0; i < chalk.Length; i++)
            {
                if (chalk[i])
                {
                    pixels++;
                    // A pixel counts as blown out when any channel reaches 250.
                    if (Math.Max(now[i].r, Math.Max(now[i].g, now[i].b)) >= 250) blown++;
                    lit += Light(now[i]);
                    bare += Light(off[i]);
                    Lab(now[i].r, now[i].g, now[i].b, out double l1, out double a1, out double b1);
                    Lab(off[i].r, off[i].g, off[i].b, out double l0, out double a0, out double b0);
                    // Differs is the CIE76 distance between the lit and bare Lab colours, averaged
                    // over the chalk pixels.
                    differs += Math.Sqrt((l1 - l0) * (l1 - l0) + (a1 - a0) * (a1 - a0) + (b1 - b0) * (b1 - b0));
                }
                else if (band[i] && !near[i])
                {
                    ring++;
                    // The halo is the average luma the lit shot adds to the ring; it can be
                    // negative.
                    halo += Light(now[i]) - Light(off[i]);
                }
            }
            shot.Pixels = pixels;
            if (pixels > 0)
            {
                // Example: 2 blown pixels out of 400 gives 0.5 %, exactly the matt limit.
                shot.Over = 100.0 * blown / pixels;
                shot.Chalk = lit / pixels;
                shot.Under = bare / pixels;
                shot.Differs = differs / pixels;
            }
            if (ring > 0) shot.Halo = halo / ring;
            return shot;
        }

        /// <summary>Writes one chalk mark at the given point onto the piece's ZDO.</summary>
        private static void Chalked(SundialPiece piece, Vector3 mark)
        {
            // Writes one mark with zero yaw and sets the mark count to 1.
            ZDO zdo = piece.View.GetZDO();
            zdo.Set("sundial_mark1".GetStableHashCode(), mark);
            zdo.Set("sundial_mark_yaw".GetStableHashCode(), 0f);
            zdo.Set("sundial_marks".GetStableHashCode(), 1, false);
        }

        private void Check(bool ok, string what)
        {
            // Every check updates the tallies and is flushed at once, so the report is current
            // even if a later step fails.
            if (ok) _pass++; else _fail++;
            _report.Add((ok ? "PASS " : "FAIL ") + what);
            Flush();
        }

        private void Note(string what)
        {
            _report.Add(what);
            Flush();
        }

        private IEnumerator Lane(string name, IEnumerator body)
        {
            Note("== " + name);
            // Waits up to 40 real seconds for a living local player. After that the lane runs
            // anyway, and god mode is only set if a player exists.
            float limit = Time.realtimeSinceStartup + 40f;
            while (Time.realtimeSinceStartup < limit
                && (Player.m_localPlayer == null || Player.m_localPlayer.IsDead()))
                yield return null;

            if (Player.m_localPlayer != null) Player.m_localPlayer.SetGodMode(true);

            // The body runs under Safe, and AfterLane runs once it has finished.
            yield return StartCoroutine(Safe(body));
            AfterLane();
        }

        /// <summary>
        /// Starts the body under Safe; the returned coroutine can be yielded on to
        /// wait for its completion before starting the next one.
        /// </summary>
        private Coroutine Run(IEnumerator body)
        {
            // Yielding on the returned Coroutine holds the caller until the body is done, which
            // keeps the steps above in order.
            return StartCoroutine(Safe(body));
        }

        /// <summary>
        /// A wait in real seconds.
        /// </summary>
        private static WaitForSecondsRealtime Wait(float seconds)
        {
            // Real time ignores Time.timeScale, so waits keep their length whatever the game's
            // time scale.
            return new WaitForSecondsRealtime(seconds);
        }

        private void ResetConfig()
        {
            // These three values are recorded before every entry is reset to its default.
            _configAtStart = string.Format("Station={0}, CircleStation={1}, ConfigVersion={2}",
                Cfg.Station.Value, Cfg.CircleStation.Value, Cfg.ConfigVersion.Value);
            _report.Add("config at start: " + _configAtStart);
            ConfigFile f = SundialPlugin.Instance.Config;
            foreach (ConfigDefinition k in f.Keys.ToList()) f[k].BoxedValue = f[k].DefaultValue;
            // ConfigVersion is set after the reset, so it ends at 2 rather than at its default.
            Cfg.ConfigVersion.Value = 2;
        }

        private static string[] AllPieces
        {
            get
            {
                // Gives every dial variant first, then every circle variant, twice as many names
                // as there are styles.
                return new[] { "piece_sundial", "piece_suncircle" }
                    .SelectMany(b => StoneStyle.All.Select(s => s.Suffixed(b))).ToArray();
            }
        }

        private static bool Flag(string name)
        {
            // Only the exact value "1" turns a flag on.
            return System.Environment.GetEnvironmentVariable("SUNDIAL_SELFTEST_" + name) == "1";
        }
    }
}
