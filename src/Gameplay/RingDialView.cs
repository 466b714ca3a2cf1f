/*
 * Draws the ring dial as a panel on Jotunn's front GUI layer. One persistent view object is
 * created on the first Toggle, its panel is built on the first Open, and Close hides the panel
 * rather than destroying it. While open, Update swings the plate with a decaying oscillation,
 * rereads the sun from Sky five times a second, and moves the light spot and beams every frame.
 * ShowReading picks a message from the shadow state, waits for the swing to settle, then turns the
 * sun's altitude into an hour mark and a time phrase through RingMath and TimeWords. The view
 * closes itself on death, the menu, a timeout, stepping off a ship or walking away.
 */
using System;
using Jotunn.Managers;
using Sundial.Audio;
using Sundial.Core;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Sundial.Gameplay
{
    // The pocket ring's reading: a plate hanging from its cord that swings and settles, a spot
    // of light where the sun falls on it, and the time read from the sun's altitude.
    public class RingDialView : MonoBehaviour
    {
        /// <summary>
        /// The single view, created by Toggle and cleared in OnDestroy.
        /// </summary>
        public static RingDialView Instance { get; private set; }

        public bool IsOpen { get; private set; }

        /// <summary>The three lines as shown, for tests rather than for anything that changes them.</summary>
        internal string Line1 => _line1 != null ? _line1.text : "";
        internal string Line2 => _line2 != null ? _line2.text : "";
        internal string Line3 => _line3 != null ? _line3.text : "";

        /// <summary>True once the swing has gone quiet enough to quote a time.</summary>
        internal bool Settled => IsOpen && Time.time - _openedAt >= SettleSeconds;

        /// <summary>The spot's angle as reported for tests; NaN while no spot is shown.</summary>
        internal float SpotRingAngle { get; private set; } = float.NaN;

        // The face artwork, in art pixels: a 640 px square, the ring's centre, radii and hanger.
        private const float ArtSize = 640f, ArtCx = 320f, ArtCy = 336f;
        /// <summary>
        /// ArtOuter plus ArtHanger is 201 art pixels, the distance from the ring's centre up to its
        /// hanging point. Both the plate's pivot and PlaceLight rely on it.
        /// </summary>
        private const float ArtOuter = 190f, ArtInner = 158f, ArtSurface = 136f, ArtHanger = 11f;

        // On screen sizes.
        private const float PanelW = 540f, PanelH = 660f;
        /// <summary>
        /// The scale from art to screen is 500 / 640 = 0.78125 screen pixels per art pixel.
        /// </summary>
        private const float RingShown = 500f;
        private const float HangerY = 236f;          // the plate's pivot, above the panel's middle

        private const float SwingDeg = 10f;          // initial throw, each way from the rest
        /// <summary>
        /// The time, in seconds, for the throw to fall by a factor of e. At SettleSeconds (4.2) the
        /// envelope is 10 × e^-3, about 0.5°.
        /// </summary>
        private const float SwingDecay = 1.4f;
        /// <summary>
        /// Seconds for one full swing there and back.
        /// </summary>
        private const float SwingPeriod = 1.15f;
        private const float SettleSeconds = 4.2f;
        private const float MaxSeconds = 45f;        // the view lets go of a forgotten ring

        GameObject _panel;
        RectTransform _ring;           // the plate, swinging about its pivot
        RectTransform _spot, _beamIn, _beamOut;
        Text _title, _line1, _line2, _line3, _hint;
        Sprite _face, _glow;

        float _openedAt;
        /// <summary>
        /// Time of the next sun reading. A value of 0 forces a reading on the first Update after
        /// Open.
        /// </summary>
        float _nextRead;
        /// <summary>
        /// The start position, kept in the ship's local space when aboard, so a moving ship does
        /// not count as walking away.
        /// </summary>
        Vector3 _origin;
        Ship _ship;
        /// <summary>
        /// Starts as Dark, so no light is drawn before the first reading.
        /// </summary>
        Sky.ShadowState _state = Sky.ShadowState.Dark;
        Vector3 _toward = Vector3.up;
        bool _night;
        /// <summary>
        /// Whether the time has been said aloud during the current opening; Open resets it.
        /// </summary>
        bool _spoke;

        // --------------------------------------------------------------------- lifecycle

        public static void Toggle(Player p)
        {
            // The host object survives scene loads and is made only once. Open builds its panel
            // later.
            if (Instance == null)
            {
                GameObject o = new GameObject("Sundial_RingDialView");
                Object.DontDestroyOnLoad(o);
                Instance = o.AddComponent<RingDialView>();
            }
            // If the panel has gone missing while the view is marked open, this branch opens
            // again, which rebuilds it.
            if (Instance.IsOpen && Instance._panel != null)
            {
                Instance.Close();
            }
            else
            {
                Instance.Open(p);
            }
        }

        private void Open(Player p)
        {
            if (p == null || GUIManager.CustomGUIFront == null)
            {
                return;
            }
            // A failed Build leaves _panel null, so the next Open tries again.
            if (_panel == null && !Build())
            {
                return;
            }

            IsOpen = true;
            _panel.SetActive(true);
            _openedAt = Time.time;
            _nextRead = 0f;
            // Prefers the local ship, then the ship the player stands on, then the one the player
            // steers.
            _ship = Ship.GetLocalShip() ?? p.GetStandingOnShip() ?? p.GetControlledShip();
            _origin = Where(p);
            _spoke = false;

            Sounds.Play(Sounds.Id.Ring, p.GetHeadPoint(), 0.55f);
            // Called directly so the panel shows a pose and a reading on the frame it opens, not
            // the text left from the last opening.
            Update();
        }

        public void Close()
        {
            IsOpen = false;
            if (_panel != null)
            {
                _panel.SetActive(false);
            }
        }

        private void OnDestroy()
        {
            if (_panel != null)
            {
                Object.Destroy(_panel);
            }
            if (Instance == this)
            {
                Instance = null;
            }
        }

        // --------------------------------------------------------------------- building

        private bool Build()
        {
            try
            {
                _face = LoadSprite("ring_face.png");
                _glow = LoadSprite("ring_glow.png");

                // A wooden panel right of the screen's centre, not draggable.
                _panel = GUIManager.Instance.CreateWoodpanel(
                    GUIManager.CustomGUIFront.transform,
                    new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                    new Vector2(430f, SwingDeg), PanelW, PanelH, false);
                _panel.name = "Sundial_RingDial";

                // Everything inside the panel is cut at its edge, so the plate swings only as far
                // as its thread and never into the corners of the frame.
                GameObject clip = new GameObject("clip", typeof(RectTransform));
                // The clip is inset 14 px from each panel edge, and RectMask2D cuts drawing at
                // that rectangle.
                RectTransform clipR = clip.GetComponent<RectTransform>();
                clipR.SetParent(_panel.transform, false);
                clipR.anchorMin = Vector2.zero; clipR.anchorMax = Vector2.one;
                clipR.offsetMin = new Vector2(14f, 14f); clipR.offsetMax = new Vector2(-14f, -14f);
                clip.AddComponent<RectMask2D>();

                // The cord, then the plate, the beams and the spot.
                RectTransform cord = Plain(clipR, "cord", new Color(0.30f, 0.22f, 0.13f, 1f));
                // With its pivot at the bottom, the cord runs from y 230 up to 430, past the
                // clip's top edge near 316, so it seems to leave the frame and is cut there.
                cord.pivot = new Vector2(0.5f, 0f);
                cord.anchoredPosition = new Vector2(0f, 230f);
                cord.sizeDelta = new Vector2(3f, 200f);

                const float scale = RingShown / ArtSize;
                _ring = new GameObject("ring", typeof(RectTransform)).GetComponent<RectTransform>();
                _ring.SetParent(clipR, false);
                Image img = _ring.gameObject.AddComponent<Image>();
                img.sprite = _face;
                img.raycastTarget = false;
                _ring.sizeDelta = new Vector2(RingShown, RingShown);
                // 0.7890625 × 640 = 505 art pixels from the bottom. That is 201 above the centre
                // drawn 336 from the top, so the plate swings about its hanger.
                _ring.pivot = new Vector2(0.5f, 0.7890625f);
                _ring.anchoredPosition = new Vector2(0f, HangerY);

                _beamOut = Plain(clipR, "beam_out", new Color(1f, 0.93f, 0.70f, 0.20f));
                _beamIn = Plain(clipR, "beam_in", new Color(1f, 0.95f, 0.78f, 0.34f));
                foreach (RectTransform b in new[] { _beamOut, _beamIn })
                {
                    b.pivot = new Vector2(0f, 0.5f);
                }
                _spot = new GameObject("spot", typeof(RectTransform)).GetComponent<RectTransform>();
                _spot.SetParent(clipR, false);
                Image dot = _spot.gameObject.AddComponent<Image>();
                dot.sprite = _glow;
                dot.raycastTarget = false;
                // 60 art-sized pixels times 0.78125 / 0.78, about 60.1 on screen.
                _spot.sizeDelta = new Vector2(60f, 60f) * (scale / 0.78f);

                // Text is added after the plate so it draws over it.
                _title = MakeText("title", 288f, 26, new Color(1f, 0.8f, 0.45f), 40f);
                _title.text = Lang.T("item_sundial_ring");
                _line1 = MakeText("line1", -128f, 20, new Color(1f, 0.9f, 0.7f), 34f);
                _line2 = MakeText("line2", -176f, 22, new Color(1f, 0.63f, 0.24f), 60f);
                _line3 = MakeText("line3", -230f, 15, new Color(1f, 0.9f, 0.7f, 0.7f), 40f);
                _hint = MakeText("hint", -300f, 14, new Color(1f, 0.9f, 0.7f, 0.55f), 26f);
                _hint.text = Lang.T("ring_put_away");
                return true;
            }
            catch (Exception e)
            {
                SundialPlugin.Log.LogWarning("Could not build the ring dial view: " + e);
                // Removes the half-built panel so no partial view remains and Open can retry.
                if (_panel != null)
                {
                    Object.Destroy(_panel);
                }
                _panel = null;
                return false;
            }
        }

        private static Sprite LoadSprite(string file)
        {
            // A missing texture gives a null sprite rather than an exception.
            Texture2D t = Visual.Mats.LoadTex(file, false, TextureWrapMode.Clamp);
            if (t == null)
            {
                return null;
            }
            return Sprite.Create(t, new Rect(0f, 0f, t.width, t.height), new Vector2(0.5f, 0.5f), 100f);
        }

        private static RectTransform Plain(Transform parent, string name, Color c)
        {
            RectTransform r = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            r.SetParent(parent, false);
            Image img = r.gameObject.AddComponent<Image>();
            img.color = c;
            img.raycastTarget = false;
            return r;
        }

        /// <summary>
        /// Needs _panel to exist already. Each line is 496 px wide (PanelW less 44) and centred at
        /// y on the panel.
        /// </summary>
        private Text MakeText(string name, float y, int size, Color color, float height)
        {
            GameObject go = GUIManager.Instance.CreateText(
                "", _panel.transform,
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2(0f, y),
                GUIManager.Instance.AveriaSerifBold, size, color,
                true, new Color(0f, 0f, 0f, 0.85f), PanelW - 44f, height, false);
            go.name = name;
            Text t = go.GetComponent<Text>();
            t.alignment = TextAnchor.MiddleCenter;
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            t.supportRichText = true;
            t.raycastTarget = false;
            return t;
        }

        // --------------------------------------------------------------------- reading

        /// <summary>Where the player is, measured from the deck when standing on one.</summary>
        private Vector3 Where(Player p)
        {
            return _ship != null ? _ship.transform.InverseTransformPoint(p.transform.position) : p.transform.position;
        }

        private void Update()
        {
            if (!IsOpen)
            {
                return;
            }
            if (_panel == null) { IsOpen = false; return; }

            Player p = Player.m_localPlayer;
            // True when a ship was recorded but the player is neither in it nor steering it,
            // meaning the player has stepped off.
            bool aboard = _ship != null && p != null && !_ship.IsPlayerInBoat(p) && p.GetControlledShip() != _ship;
            // Closes on death, the game menu, 45 seconds open, leaving the ship, or moving more
            // than 3 m from the start (compared as squared distances against 9).
            if (p == null || p.IsDead() || Menu.IsVisible() || Time.time - _openedAt > MaxSeconds || aboard
                || (Where(p) - _origin).sqrMagnitude > 3f * 3f)
            {
                Close();
                return;
            }

            // Swing: a decaying sine plus a small steady tremor.
            float t = Time.time - _openedAt;
            // At t = 0 the throw is 0. The envelope 10·e^(-t/1.4) is about 4.9° at t = 1 and 0.5°
            // at 4.2, while the tremor adds at most 0.48° and never stops.
            float angle = SwingDeg * Mathf.Exp(-t / SwingDecay) * Mathf.Sin(2f * Mathf.PI * t / SwingPeriod)
                          + 0.30f * Mathf.Sin(t * 1.7f) + 0.18f * Mathf.Sin(t * 2.9f + 1f);
            // Negated so that a positive angle tips the plate clockwise on screen.
            _ring.localEulerAngles = new Vector3(0f, 0f, -angle);

            if (Time.time >= _nextRead)
            {
                _nextRead = Time.time + 0.2f;
                // Sampled 0.15 m above the head point. It fills the sun direction and the night
                // flag that Altitude and ShowReading use.
                _state = Sky.SunAt(p.GetHeadPoint() + Vector3.up * 0.15f, out _toward, out _night);
                ShowReading(p, t);
            }

            // Runs every frame, outside the 0.2 s throttle, so the light follows the swing
            // smoothly.
            PlaceLight(angle);
        }

        /// <summary>Degrees above the horizon of the line to the sun; needs the shadow state to be Shadow.</summary>
        private float Altitude => Mathf.Asin(Mathf.Clamp(_toward.y, -1f, 1f)) * Mathf.Rad2Deg;

        private void PlaceLight(float swing)
        {
            // The spot and both beams appear only in the Shadow state. Any other state hides them
            // and reports NaN.
            bool any = _state == Sky.ShadowState.Shadow;
            _spot.gameObject.SetActive(any);
            _beamIn.gameObject.SetActive(any);
            _beamOut.gameObject.SetActive(any);
            if (!any)
            {
                SpotRingAngle = float.NaN;
            }
            else
            {
                // With scale 0.78125, the centre sits 201 × 0.78125 ≈ 157 px below the pivot,
                // turned with the plate.
                const float scale = RingShown / 640f;
                // The ring's centre, below the pivot, carried round by the swing.
                Vector2 centre = _ring.anchoredPosition
                    + (Vector2)(Quaternion.Euler(0f, 0f, -swing) * new Vector3(0f, -201f * scale, 0f));

                float alt = Altitude;
                float mouthDeg = 40f + swing;                 // the opening's place on the ring
                // RingMath.SpotAngle turns the altitude into a place on the ring, in degrees from
                // the top. The swing shifts it the opposite way from the opening.
                float theDeg = (float)RingMath.SpotAngle(alt) - swing;
                SpotRingAngle = theDeg - swing;
                const float mouth = 174f;                     // the opening's radius in art pixels
                Vector2 mouthPoint = centre + Dir(mouthDeg) * (mouth * scale);
                // The spot sits 147 art pixels from the centre, between the surface radius (136)
                // and the inner radius (158).
                Vector2 spotAt = centre + Dir(theDeg) * (147f * scale);
                _spot.anchoredPosition = spotAt;

                // The outer beam comes in at the sun's altitude to the opening; the inner one runs
                // from the opening to the spot.
                float a = alt * Mathf.Deg2Rad;
                // The outer beam is 420 px long and points right and up at the altitude; for
                // example, 30° gives the direction (0.87, 0.5).
                Beam(_beamOut, mouthPoint, mouthPoint + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * 420f, 5f);
                Beam(_beamIn, mouthPoint, spotAt, 3f);
            }
        }

        /// <summary>The unit vector for an angle measured clockwise from straight up.</summary>
        private static Vector2 Dir(float degFromTop)
        {
            float r = degFromTop * Mathf.Deg2Rad;
            // For example, 90° gives (1, 0), pointing right, and 0° gives (0, 1).
            return new Vector2(Mathf.Sin(r), Mathf.Cos(r));
        }

        private static void Beam(RectTransform b, Vector2 from, Vector2 to, float width)
        {
            Vector2 d = to - from;
            // The beam's pivot is its left middle, so once rotated to the direction's angle its
            // width spans from 'from' to 'to'.
            b.anchoredPosition = from;
            b.sizeDelta = new Vector2(d.magnitude, width);
            b.localEulerAngles = new Vector3(0f, 0f, Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg);
        }

        private void ShowReading(Player p, float t)
        {
            double lat = Sky.LatitudeAt(p.transform.position);
            // A latitude more than 1.5° from 45 shows the third line. The reading below assumes
            // 45° throughout.
            _line3.text = Math.Abs(lat - 45.0) > 1.5
                ? Lang.T("ring_wrong_sky", 45) : "";

            // The four no-light states end the reading here, with one message and an empty second
            // line.
            switch (_state)
            {
                case Sky.ShadowState.Clouded: Say(Lang.T("ring_nolight_cloud"), ""); return;
                case Sky.ShadowState.Low: Say(Lang.T("ring_nolight_low"), ""); return;
                case Sky.ShadowState.Dark: Say(Lang.T(_night ? "ring_nolight_dark" : "ring_nolight_dim"), ""); return;
                case Sky.ShadowState.Shaded: Say(Lang.T("ring_nolight_shade"), ""); return;
            }

            // The light may show during the swing, but no time is quoted until 4.2 s after
            // opening.
            if (t < SettleSeconds)
            {
                Say(Lang.T("ring_swinging"), "");
                return;
            }

            double alt = Altitude;
            double noon = RingMath.NoonAltitude(45.0);
            double hours = RingMath.HoursAt(alt, 45.0, false);

            // The spot's place on the scale: on an hour, between two, or beyond noon's height.
            string place;
            // More than 0.6° above the noon height, the spot is off the hour scale.
            if (alt > noon + 0.6)
            {
                place = Lang.T("ring_beyond");
            }
            else
            {
                // For example, hours 8.1 rounds to 8 and is within 0.17, giving 'at VIII · IIII'.
                // Hours 8.4 is 0.4 away, giving 'between VIII · IIII and IX · III'.
                int nearest = Mathf.Clamp(Mathf.RoundToInt((float)hours), 6, 12);
                if (Math.Abs(hours - nearest) <= 0.17)   // within ~10 minutes: on the hour itself
                {
                    place = Lang.T("ring_spot_at", Labels[nearest - 6]);
                }
                else
                {
                    int a = Mathf.Clamp((int)Math.Floor(hours), 6, 11);
                    place = Lang.T("ring_spot_between", Labels[a - 6], Labels[a + 1 - 6]);
                }
            }

            // Afternoon when the sun stands in the west.
            bool pm = _toward.x < 0f;
            // Within 1° of the noon height, the second line just says noon, with no time phrase.
            if (alt >= noon - 1.0)
            {
                Say(place, Lang.T("ring_noon"));
                return;
            }
            // When the sun is in the west, 24 - hours mirrors the time about noon; for example, 9
            // becomes 15.
            double standard = pm ? 24.0 - hours : hours;
            string time = TimeWords.Phrase(standard, Lang.Current);
            // A missing setting counts as on here, while the exact time below needs the setting to
            // be present and on.
            if (Cfg.ShowEykt == null || Cfg.ShowEykt.Value)
            {
                string eykt = TimeWords.Eykt(standard);
                if (eykt != null)
                {
                    time += " · <i>" + eykt + "</i>";
                }
            }
            string from = Lang.T(pm ? "ring_sun_west" : "ring_sun_east");
            if (from.Length > 0)
            {
                // Capitalises the first letter of the direction phrase unless the phrase is empty.
                from = char.ToUpper(from[0]) + from.Substring(1);
            }
            Say(place, from + " – " + time);
            if (Cfg.ShowExactTime != null && Cfg.ShowExactTime.Value)
            {
                // Appended after Say, so the 24-hour clock follows the time on the second line.
                _line2.text += " (" + TimeWords.Clock24(standard) + ")";
            }

            // Say it once, above the player's head.
            if (_spoke || (Cfg.SpeakReading != null && !Cfg.SpeakReading.Value) || Chat.instance == null)
            {
                return;
            }
            // Marked before speaking, so later readings in this opening stay silent. A disabled
            // setting or missing chat skips speaking entirely.
            _spoke = true;
            // Shown 2.2 m above the player, with a cull distance of 20 and a life of 3 seconds.
            Chat.instance.SetNpcText(p.gameObject, Vector3.up * 2.2f, 20f, 3f,
                "", Lang.T("sundial_say", TimeWords.Phrase(standard, Lang.Current)), false);
        }

        /// <summary>Sets the first two lines.</summary>
        private void Say(string one, string two)
        {
            _line1.text = one;
            _line2.text = two;
        }

        // Hour labels from 6 to 12; morning and afternoon hours share a mark.
        private static readonly string[] Labels =
        {
            "VI", "VII · V", "VIII · IIII", "IX · III",
            "X · II", "XI · I", "XII"
        };
    }
}
