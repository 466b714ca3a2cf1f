/*
 * Keeps each dial's state (latitude, target yaw, alignment flag and error, chalk marks, and the
 * settle and clear deadlines) in the networked ZDO. Every frame, Refresh pushes that state into
 * the child IDialModel and UpdateShadow sets the shadow strength on it. Start writes the initial
 * latitude and yaw once, on the owner, when no latitude is stored yet. Hover text and Interact
 * read the disc through Sky.ReadDial. Alt-use chalks the shadow tip twice, and a second mark at
 * matching distance from the tip foot feeds DialMath.AlignmentFromMarks to correct the yaw.
 * Turning with AltPlace and the wheel sets the yaw directly, and a Harmony postfix hides the wheel
 * from the game while that turning is held.
 */
using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using Sundial.Audio;
using Sundial.Core;
using Sundial.Visual;
using UnityEngine;

namespace Sundial.Gameplay
{
    /// <summary>
    /// The shared brain of the sundial and the sun circle: what the disc's axis points at, what the
    /// stand marks say, and the act of telling the time. Which model is loaded is cosmetic.
    /// </summary>
    public class SundialPiece : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Each instance adds itself in Awake and removes itself in OnDestroy, so the list holds
        /// only pieces that have not been destroyed.
        /// </summary>
        public static readonly List<SundialPiece> All = new List<SundialPiece>();

        /// <summary>
        /// Every persistent value lives in the ZDO under these hashed keys, so all peers read the
        /// same state. A missing latitude reads as -1, and Start and Awake treat that as "not yet
        /// initialised".
        /// </summary>
        private static readonly int KeyLat = "sundial_lat".GetStableHashCode();
        private static readonly int KeyYaw = "sundial_yaw".GetStableHashCode();
        private static readonly int KeyAligned = "sundial_aligned".GetStableHashCode();
        private static readonly int KeyAlignError = "sundial_align_err".GetStableHashCode();
        private static readonly int KeyByEye = "sundial_by_eye".GetStableHashCode();
        private static readonly int KeySettleAt = "sundial_settle_at".GetStableHashCode();
        private static readonly int KeyMarks = "sundial_marks".GetStableHashCode();
        private static readonly int KeyMark1 = "sundial_mark1".GetStableHashCode();
        private static readonly int KeyMark2 = "sundial_mark2".GetStableHashCode();
        private static readonly int KeyMarkYaw = "sundial_mark_yaw".GetStableHashCode();
        private static readonly int KeyClearAt = "sundial_clear_at".GetStableHashCode();

        /// <summary>
        /// After a wheel turn, KeySettleAt is set to now plus this many milliseconds; Settled stays
        /// false until then and MarkShadow refuses to chalk.
        /// </summary>
        private const long SettleMs = 2500;
        /// <summary>
        /// Used when wheel steps come more than 0.18 s apart; FastStep replaces it when they come
        /// quicker.
        /// </summary>
        private const float FineStep = 1.5f;   // degrees per notch
        private const float FastStep = 6f;     // when turning repeatedly
        /// <summary>
        /// Accumulated wheel input needed for one step; UpdateShadow also uses it as the low end of
        /// the sun-height range.
        /// </summary>
        private const float ScrollNotch = 0.1f;
        /// <summary>
        /// After a successful second mark, the owner's Refresh clears both marks once this many
        /// milliseconds have passed.
        /// </summary>
        private const long ClearAfterMs = 8000;
        /// <summary>
        /// Use must be held continuously this long, with gaps no longer than 0.5 s, before the
        /// marks are wiped.
        /// </summary>
        private const float WipeHoldSeconds = 1.4f;
        /// <summary>
        /// A relative tip length within ±1.5% of the first mark shows the "spot on" tip status.
        /// </summary>
        private const double SpotOn = 0.015;
        /// <summary>
        /// The chime sounds once a lengthening shadow gets within 4% of the first mark's length. It
        /// only rearms after the shadow falls back below -6.4% (ChimeAt plus 0.024).
        /// </summary>
        private const double ChimeAt = 0.04;

        private ZNetView _nview;
        private IDialModel _model;
        /// <summary>
        /// Cache of what was last passed to SetChalk. The -1 count and the NaN yaw differ from any
        /// stored value, so the first Refresh always pushes the chalk.
        /// </summary>
        private int _shownMarks = -1;
        private Vector3 _shownM1;
        private Vector3 _shownM2;
        private float _shownMarkYaw = float.NaN;
        /// <summary>
        /// Hold-to-wipe state: _wiped blocks repeat wipes during one hold, and the two times detect
        /// when a new hold starts.
        /// </summary>
        private bool _wiped = false;
        private float _holdStart = -1f;
        private float _lastHold = -1f;

        /// <summary>
        /// The filter is sampled every 0.25 s; _shadeFade then eases each frame toward 0 when
        /// shaded and toward 1 otherwise.
        /// </summary>
        private readonly ShadeFilter _shade = new ShadeFilter();
        private float _nextShadeCheck = 0f;
        private float _shadeFade = 0f;

        private string _name;
        /// <summary>
        /// Finds the model even on inactive children and binds it before registering.
        /// Grandfather.Judge receives whether the ZDO already held a latitude at load.
        /// </summary>
        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _model = GetComponentInChildren<IDialModel>(true);
            _model?.Bind();
            All.Add(this);
            // A stone that already carries a latitude was raised before this load.
            bool legacy = _nview != null && _nview.IsValid()
                && _nview.GetZDO().GetFloat(KeyLat, -1f) >= 0f;
            Grandfather.Judge(_nview, legacy, GetComponent<WearNTear>());
        }

        private void OnDestroy() { All.Remove(this); }


        /// <summary>
        /// WatchCircle state: the last relative tip length and when it was taken, whether the
        /// shadow grew between samples, and whether the chime has already sounded for this
        /// approach.
        /// </summary>
        private double _lastRel = double.NaN;
        private float _lastRelTime = 0f;
        private bool _lengthening = false;
        private bool _chimed = false;

        /// <summary>
        /// Time of the previous wheel step. It starts far in the past so the first step always uses
        /// FineStep.
        /// </summary>
        private float _lastStep = -9f;

        /// <summary>
        /// Only the owner of a ZDO with no stored latitude initialises it. Every other case just
        /// refreshes, which snaps the model to its stored yaw.
        /// </summary>
        private void Start()
        {
            if (_nview == null || !_nview.IsValid()) return;
            ZDO zdo = _nview.GetZDO();
            bool built = _nview.IsOwner() && zdo.GetFloat(KeyLat, -1f) < 0f;
            if (built)
            {
                zdo.Set(KeyLat, (float)Sky.LatitudeAt(transform.position));
                bool auto = Cfg.AutoAlign != null && Cfg.AutoAlign.Value;
                // With AutoAlign on, the dial starts at yaw 0 and already aligned. Otherwise it
                // keeps its placed rotation, wrapped into [0, 360), and starts unaligned.
                zdo.Set(KeyYaw, auto ? 0f : Mathf.Repeat(transform.eulerAngles.y, 360f));
                zdo.Set(KeyAligned, auto);
                zdo.Set(KeyAlignError, 0f);
                if (IsCircle && Cfg.LevelGround != null && Cfg.LevelGround.Value)
                {
                    Pieces.LevelGround(this);
                }
            }
            // A freshly built dial animates toward its yaw, while one loaded with existing data
            // snaps there at once.
            Refresh(instant: !built);
        }

        private void Update()
        {
            // Refreshing every frame lets changes written by other peers show up. Only the hovered
            // piece polls the wheel, so a single dial consumes the scroll.
            Refresh();
            UpdateShadow();
            if (Hovered == this) PollTurn();
        }

        private void UpdateShadow()
        {
            if (!IsValid) return;
            EnvMan env = EnvMan.instance;
            Camera cam = Utils.GetMainCamera();
            // 900 is 30 m squared. Beyond that distance, or without a camera or sun light, the
            // filter resets and the model gets zero shadow strength.
            if (cam == null || (cam.transform.position - transform.position).sqrMagnitude >= 900f
                || env == null || env.m_dirLight == null)
            {
                _shade.Reset();
                _nextShadeCheck = 0f;
                _model.UpdateShadow(Vector3.up, 0f);
                return;
            }
            // Full readings are throttled to four per second, and the same sample also drives
            // WatchCircle.
            if (Time.time >= _nextShadeCheck)
            {
                _nextShadeCheck = Time.time + 0.25f;
                Sky.Reading sample = Read();
                bool first = !_shade.Known;
                _shade.Sample(!sample.HasShadow);
                // On the first sample after a reset, the fade jumps straight to the filtered state
                // instead of easing in.
                if (first) _shadeFade = _shade.Shaded ? 0f : 1f;
                WatchCircle(sample);
            }
            _shadeFade = ShadeFilter.Fade(_shadeFade, _shade.Shaded ? 0f : 1f, Time.deltaTime);
            Vector3 toSun = -env.m_dirLight.transform.forward;
            // Strength is light intensity normalised to 1.2, times the light's shadow strength,
            // times an angle factor running from 0.45 at sun height 0.1 to 1 at 0.55. Rain uses
            // 0.55 instead of 0.8. For example, intensity 1.2, strength 1, sun height 0.55, dry
            // and unshaded gives 0.8.
            float fade = Mathf.Clamp01(env.m_dirLight.intensity / 1.2f) * env.m_dirLight.shadowStrength;
            Sky.SkyLight(out _, out bool raining);
            float atAngle = Mathf.Lerp(0.45f, 1f, Mathf.InverseLerp(ScrollNotch, 0.55f, toSun.y));
            _model.UpdateShadow(toSun, (raining ? 0.55f : 0.8f) * fade * atAngle * _shadeFade);
        }

        public bool IsValid => _nview != null && _nview.IsValid() && _model != null;
        /// <summary>Whether this is the sun circle rather than the sundial. Decided by the
        /// model on the prefab.</summary>
        public bool IsCircle => _model is SunCircleModel;
        /// <summary>
        /// These fall back to 45° latitude and the transform's yaw when the piece is invalid or the
        /// ZDO lacks the value.
        /// </summary>
        public double Latitude => IsValid ? _nview.GetZDO().GetFloat(KeyLat, 45f) : 45.0;
        public float TargetYaw => IsValid ? _nview.GetZDO().GetFloat(KeyYaw, transform.eulerAngles.y) : transform.eulerAngles.y;
        public bool Aligned => IsValid && _nview.GetZDO().GetBool(KeyAligned, false);
        public float AlignError => IsValid ? _nview.GetZDO().GetFloat(KeyAlignError, 0f) : 0f;
        public bool ByEye => IsValid && _nview.GetZDO().GetBool(KeyByEye, false);
        /// <summary>
        /// Compares network time in milliseconds with KeySettleAt; a stored 0 or an invalid piece
        /// counts as settled.
        /// </summary>
        public bool Settled
        {
            get
            {
                if (!IsValid || ZNet.instance == null) return true;
                return (long)(ZNet.instance.GetTimeSeconds() * 1000d) >= _nview.GetZDO().GetLong(KeySettleAt, 0);
            }
        }
        public int MarkCount => IsValid ? _nview.GetZDO().GetInt(KeyMarks, 0) : 0;
        /// <summary>
        /// The model's displayed yaw can lag TargetYaw while it turns, and readings are taken from
        /// the displayed yaw.
        /// </summary>
        public float ShownYaw => _model != null ? _model.ShownYaw : float.NaN;
        public bool ScaleReady => _model != null && _model.ScaleReady;
        internal IDialModel Model => _model;

        /// <summary>
        /// Cached on first use: the piece's m_name with any leading '$' removed, or a fixed key
        /// chosen by model type.
        /// </summary>
        private string Name
        {
            get
            {
                if (_name != null) return _name;
                Piece piece = GetComponent<Piece>();
                _name = piece != null && !string.IsNullOrEmpty(piece.m_name)
                    ? piece.m_name.TrimStart('$')
                    : (IsCircle ? "piece_suncircle" : "piece_sundial");
                return _name;
            }
        }

        /// <summary>
        /// Index 0 selects the first mark and any other index the second; a missing value reads as
        /// the origin.
        /// </summary>
        private Vec3 Mark(int i)
        {
            var v = _nview.GetZDO().GetVec3(i == 0 ? KeyMark1 : KeyMark2, Vector3.zero);
            return new Vec3(v.x, v.y, v.z);
        }

        private void Refresh(bool instant = false)
        {
            if (!IsValid) return;
            _model.SetLatitude(Latitude);
            // The model is told settled only when the dial is also aligned.
            _model.DriveYaw(TargetYaw, Aligned, Aligned && Settled, instant);

            int marks = MarkCount;
            var zdo = _nview.GetZDO();
            // Only the owner clears marks: once two exist and the clear time has passed or was
            // never set (0), the count drops to 0. This is how both marks vanish ClearAfterMs
            // after alignment.
            if (marks == 2 && _nview.IsOwner() && ZNet.instance != null)
            {
                long at = zdo.GetLong(KeyClearAt, 0);
                long now = (long)(ZNet.instance.GetTimeSeconds() * 1000d);
                if (at == 0 || now >= at)
                {
                    zdo.Set(KeyMarks, 0);
                    zdo.Set(KeyClearAt, 0L);
                    marks = 0;
                }
            }
            Vector3 rawM1 = zdo.GetVec3(KeyMark1, Vector3.zero);
            Vector3 rawM2 = zdo.GetVec3(KeyMark2, Vector3.zero);
            float markYaw = zdo.GetFloat(KeyMarkYaw, TargetYaw);
            // SetChalk runs only when the count, either position or the mark yaw changed. Its flag
            // is true while a single mark waits for its partner.
            if (marks != _shownMarks || rawM1 != _shownM1 || rawM2 != _shownM2 || markYaw != _shownMarkYaw)
            {
                _shownMarks = marks; _shownM1 = rawM1; _shownM2 = rawM2; _shownMarkYaw = markYaw;
                var marksList = new List<Vec3>();
                if (marks >= 1) marksList.Add(Mark(0));
                if (marks >= 2) marksList.Add(Mark(1));
                _model.SetChalk(marksList, marks == 1, markYaw);
            }
        }

        /// <summary>Reads the disc as it stands right now, which is what every display needs.</summary>
        internal Sky.Reading Read() => Sky.ReadDial(_model, ShownYaw);


        // ---------------- Hover ----------------

        public string GetHoverName() => Lang.T(Name);
        public float GetHoverOffset() => 0f;

        /// <summary>
        /// Builds the text in this order: name; a full reading once the scale is ready, otherwise
        /// "raising" if aligned, or north-finding hints unless one mark is pending. Next comes a
        /// small line explaining a missing shadow, then the pending-mark wait and tip status. Last
        /// come latitude and precision, then key hints.
        /// </summary>
        public string GetHoverText()
        {
            if (!IsValid) return "";
            var sb = new StringBuilder();
            sb.Append(Lang.T(Name));
            Sky.Reading reading = Read();
            if (ScaleReady)
                sb.Append('\n').Append(ReadingLine(reading, rich: true));
            else if (Aligned)
                sb.Append("\n<color=#FFFFFFCC>").Append(Lang.T("suncircle_raising")).Append("</color>");
            else if (MarkCount != 1)
            {
                sb.Append("\n<color=#FFFFFFCC><size=90%>").Append(Lang.T("suncircle_find_north"))
                  .Append("</size></color>");
                if (TurningAllowed) sb.Append("\n<color=#FFFFFFAA><size=85%>")
                    .Append(Lang.T("suncircle_find_north_eye")).Append("</size></color>");
            }

            if (!ScaleReady && !reading.HasShadow)
                sb.Append("\n<color=#FFFFFF99><size=85%>").Append(ReadingLine(reading, rich: true))
                  .Append("</size></color>");

            if (MarkCount == 1)
            {
                sb.Append("\n<color=#FFFFFF99><size=85%>")
                  .Append(Lang.T("sundial_wait_circle"))
                  .Append("</size></color>");
                string tip = TipStatus(reading);
                if (tip != null) sb.Append('\n').Append(tip);
            }

            // Latitude is rounded for display, so 47.6 shows as 48.
            string cal = Lang.T("sundial_built_for", Mathf.RoundToInt((float)Latitude));
            if (Aligned)
                cal += " · " + (ByEye ? Lang.T("sundial_by_eye")
                                      : Lang.T("sundial_aligned") + ", " + Precision(AlignError));
            sb.Append("\n<color=#FFFFFF88><size=80%>").Append(cal).Append("</size></color>");
            sb.Append("\n[<color=yellow><b>$KEY_Use</b></color>] ").Append(Lang.T("sundial_read"));
            if (MarkCount > 0) sb.Append(" · ").Append(Lang.T("sundial_wipe"));
            sb.Append("\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] ")
              .Append(Lang.T(MarkCount == 1 ? "sundial_mark2" : "sundial_mark"));
            if (TurningAllowed)
                sb.Append("\n[<color=yellow><b>$KEY_AltPlace + ")
                  .Append(Lang.T("sundial_wheel"))
                  .Append("</b></color>] ").Append(Lang.T("sundial_turn"));
            // Localize resolves the $KEY_ tokens into bound keys; without a Localization instance
            // the raw text is returned.
            return Localization.instance == null ? sb.ToString() : Localization.instance.Localize(sb.ToString());
        }

        /// <summary>
        /// Each non-shadow state returns a fixed message. Otherwise the line joins the shadow
        /// numeral, the time phrase, the eykt (on unless configured off) and the 24-hour time (off
        /// unless configured on).
        /// </summary>
        public static string ReadingLine(Sky.Reading r, bool rich = false)
        {
            switch (r.State)
            {
                case Sky.ShadowState.Clouded: return Lang.T("sundial_noshadow_cloud");
                case Sky.ShadowState.Low: return Lang.T("sundial_noshadow_low");
                case Sky.ShadowState.Dark: return Lang.T("sundial_noshadow_dark");
                case Sky.ShadowState.Shaded: return Lang.T("sundial_shaded");
                default:
                    var lang = Lang.Current;
                    string numeral = TimeWords.Numeral(r.LineHours);
                    string shadow = Lang.T(r.ByMoon ? "sundial_moonshadow" : "sundial_shadow", numeral);
                    string phrase = TimeWords.Phrase(r.Hours, lang);
                    var sb = new StringBuilder();
                    sb.Append(shadow).Append(" – ").Append(rich ? "<color=orange>" + phrase + "</color>" : phrase);
                    if (Cfg.ShowEykt == null || Cfg.ShowEykt.Value)
                    {
                        string eykt = TimeWords.Eykt(r.Hours);
                        if (eykt != null) sb.Append(" · ").Append(rich ? "<i>" + eykt + "</i>" : eykt);
                    }
                    if (Cfg.ShowExactTime != null && Cfg.ShowExactTime.Value)
                        sb.Append(" (").Append(TimeWords.Clock24(r.Hours)).Append(')');
                    return sb.ToString();
            }
        }

        /// <summary>
        /// Bands on absolute degrees: up to 0.35 is exact, up to 1 fine, up to 2.5 good, beyond
        /// that rough. For example, -1.8 gives good.
        /// </summary>
        public static string Precision(float errorDeg)
        {
            float abs = Mathf.Abs(errorDeg);
            if (abs <= 0.35f) return Lang.T("sundial_prec_exact");
            if (abs <= 1f) return Lang.T("sundial_prec_fine");
            if (abs <= 2.5f) return Lang.T("sundial_prec_good");
            return Lang.T("sundial_prec_rough");
        }

        /// <summary>
        /// Returns NaN unless there is a shadow, exactly one mark, and a tip on the surface. It
        /// also returns NaN when either distance from TipFoot is near zero or the tip lies within
        /// 10° of the first mark around the foot. The result is (current − first) / first: a mark
        /// at 2.0 and a tip at 1.9 give -0.05.
        /// </summary>
        private double RelativeLength(Sky.Reading r)
        {
            if (!r.HasShadow || MarkCount != 1 || !_model.OnSurface(r.Tip)) return double.NaN;
            Vec3 foot = _model.TipFoot;
            Vec3 a = Mark(0) - foot;
            Vec3 b = r.Tip - foot;
            double la = a.Length, lb = b.Length;
            if (la < 1e-6 || lb < 1e-6) return double.NaN;
            double cos = Vec3.Dot(a, b) / (la * lb);
            if (Math.Acos(Math.Max(-1.0, Math.Min(1.0, cos))) * (180.0 / Math.PI) < 10.0)
                return double.NaN;
            return (lb - la) / la;
        }

        /// <summary>
        /// With the default tolerance of 0.06: 0.01 is spot on, -0.05 is near, and -0.1 while
        /// lengthening is "coming". A longer shadow past 0.06, or one that is shrinking, shows
        /// nothing.
        /// </summary>
        private string TipStatus(Sky.Reading r)
        {
            double rel = RelativeLength(r);
            if (double.IsNaN(rel)) return null;
            if (Math.Abs(rel) <= SpotOn)
                return "<color=yellow>" + Lang.T("sundial_tip_spot") + "</color>";
            if (Math.Abs(rel) <= Tolerance)
                return "<color=yellow>" + Lang.T("sundial_tip_near") + "</color>";
            if (rel < 0 && rel > -0.15 && _lengthening)
                return "<color=#FFFFFFCC>" + Lang.T("sundial_tip_coming") + "</color>";
            return null;
        }

        /// <summary>
        /// A fraction of the first mark's length; it defaults to 0.06 when no config entry exists.
        /// </summary>
        private static double Tolerance => Cfg.MarkTolerance == null ? 0.06 : Cfg.MarkTolerance.Value;

        private void WatchCircle(Sky.Reading r)
        {
            double rel = RelativeLength(r);
            // With no valid measure, the trend resets; the chime flag survives only while one mark
            // is still pending.
            if (double.IsNaN(rel))
            {
                _lastRel = double.NaN; _lengthening = false;
                if (MarkCount != 1) _chimed = false;
                return;
            }
            if (double.IsNaN(_lastRel)) { _lastRel = rel; _lastRelTime = Time.time; return; }
            // Samples arrive every 0.25 s, but the trend is judged only over gaps of at least 2 s
            // so small jitter does not flip it.
            if (Time.time - _lastRelTime < 2f) return;
            _lengthening = rel > _lastRel;
            _lastRel = rel; _lastRelTime = Time.time;
            if (rel < -ChimeAt - 0.024) _chimed = false;
            // The chime needs a lengthening shadow with a relative length between -ChimeAt and
            // Tolerance, and sounds at most once until rearmed.
            if (_chimed || !_lengthening || rel < -ChimeAt || rel > Tolerance) return;
            _chimed = true;
            Sounds.Play(Sounds.Id.Chime, _model.SurfaceToWorld(r.Tip), 0.8f);
            Player p = Player.m_localPlayer;
            // The message goes only to a local player within 30 m, while the sound plays at the
            // tip in any case.
            if (p != null && Vector3.Distance(p.transform.position, transform.position) < 30f)
                p.Message(MessageHud.MessageType.TopLeft,
                          Lang.T("sundial_msg_chime", Lang.T(Name)));
        }

        // ---------------- Interaction ----------------

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // A hold only ever wipes. A fresh press resets the hold timer, then alt chalks a mark
            // and plain use reads the time.
            if (!IsValid || !(user is Player p)) return false;

            if (hold)
            {
                // Holding with alt, or holding with no marks, does nothing.
                if (alt || MarkCount == 0) return false;
                if (!_wiped && !PrivateArea.CheckAccess(transform.position, 0f, false)) return false;
                float now = Time.time;
                // A gap of more than 0.5 s between hold calls starts a new hold. After 1.4 s of
                // continuous holding the wipe happens once, and later frames of the same hold
                // return false.
                if (_holdStart < 0f || now - _lastHold > 0.5f) { _holdStart = now; _wiped = false; }
                _lastHold = now;
                if (!_wiped && now - _holdStart >= WipeHoldSeconds)
                {
                    _wiped = true;
                    Wipe();
                    p.Message(MessageHud.MessageType.Center, Lang.T("sundial_msg_wiped"));
                    Sounds.Play(Sounds.Id.Wipe, _model.SurfaceToWorld(Vec3.Zero), 0.7f);
                    return true;
                }
                return false;
            }

            // The press itself starts hold timing, so a hold that follows counts from the press.
            _holdStart = Time.time;
            _lastHold = Time.time;
            _wiped = false;

            return alt ? MarkShadow(p) : ReadClosely(p);
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        /// <summary>
        /// Before the scale is ready, only a status message appears. Afterwards the plain reading
        /// is shown, and with a shadow a speech bubble above the player says the phrase unless
        /// SpeakReading is off.
        /// </summary>
        private bool ReadClosely(Player p)
        {
            if (!ScaleReady)
            {
                p.Message(MessageHud.MessageType.Center, Lang.T(
                    Aligned ? "suncircle_raising" : "suncircle_msg_nostones"));
                return true;
            }
            Sky.Reading reading = Read();
            string msg = ReadingLine(reading, rich: false);
            p.Message(MessageHud.MessageType.Center, msg);
            if (reading.HasShadow && (Cfg.SpeakReading == null || Cfg.SpeakReading.Value)
                && Chat.instance != null)
            {
                Chat.instance.SetNpcText(p.gameObject,
                    Vector3.up * 2.2f, 20f, 3f, "",
                    Lang.T("sundial_say", TimeWords.Phrase(reading.Hours, Lang.Current)), false);
            }
            return true;
        }

        /// <summary>
        /// Checks run in order: build access, circle not moving, settled with the shown yaw within
        /// 0.05° of the target, a shadow, and a tip on the surface. Each failure returns false with
        /// a message.
        /// </summary>
        private bool MarkShadow(Player p)
        {
            if (!PrivateArea.CheckAccess(transform.position, 0f, true)) return false;
            if (_model is SunCircleModel mover && mover.Moving)
            {
                p.Message(MessageHud.MessageType.Center, Lang.T("suncircle_raising"));
                return false;
            }
            if (!Settled || Mathf.Abs(Mathf.DeltaAngle(ShownYaw, TargetYaw)) > 0.05f)
            {
                p.Message(MessageHud.MessageType.Center, Lang.T(
                    IsCircle ? "suncircle_raising" : "sundial_msg_turning"));
                return false;
            }
            Sky.Reading r = Read();
            if (!r.HasShadow)
            {
                p.Message(MessageHud.MessageType.Center, Lang.T("sundial_msg_noshadow"));
                return false;
            }
            if (!_model.OnSurface(r.Tip))
            {
                p.Message(MessageHud.MessageType.Center, Lang.T(
                    IsCircle ? "suncircle_msg_offpaving" : "sundial_msg_offplate"));
                return false;
            }

            // Ownership is claimed before writing, so these ZDO sets come from the owner.
            _nview.ClaimOwnership();
            var zdo = _nview.GetZDO();
            // Marks are stored flat in the model's surface coordinates, with y set to 0.
            Vector3 here = new Vector3((float)r.Tip.X, 0f, (float)r.Tip.Z);

            // Any count other than 1 (0, or 2 awaiting clearing) starts over with a new first
            // mark. It records the yaw shown at that moment for drawing the chalk.
            if (MarkCount != 1)
            {
                zdo.Set(KeyMark1, here);
                zdo.Set(KeyMarks, 1);
                zdo.Set(KeyMarkYaw, ShownYaw);
                zdo.Set(KeyClearAt, 0L);
                _chimed = false;
                Sounds.Play(Sounds.Id.Chalk, _model.SurfaceToWorld(r.Tip), 0.75f);
                p.Message(MessageHud.MessageType.Center, Lang.T("sundial_msg_mark1"));
                return true;
            }

            Vec3 mark = Mark(0);
            Vec3 foot = _model.TipFoot;
            double first = (mark - foot).Length;
            double second = (r.Tip - foot).Length;
            // The lengths must match within Tolerance of the first. With a first length of 2.0 and
            // 0.06, the second must lie between 1.88 and 2.12; shorter says "not equal" and longer
            // says "too long".
            if (Math.Abs(first - second) > Tolerance * first)
            {
                p.Message(MessageHud.MessageType.Center,
                          Lang.T(second < first ? "sundial_msg_notequal" : "sundial_msg_toolong"));
                return false;
            }
            if (!DialMath.AlignmentFromMarks(mark, r.Tip, foot, Tolerance, out double correction))
            {
                p.Message(MessageHud.MessageType.Center, Lang.T("sundial_msg_tooclose"));
                return false;
            }
            // The correction is added to the current target and wrapped. The error is the signed
            // distance of the new yaw from 0, so 358.5 gives 1.5, which Precision calls fine.
            float yaw = Mathf.Repeat(TargetYaw + (float)correction, 360f);
            float error = Mathf.DeltaAngle(yaw, 0f);

            zdo.Set(KeyMark2, here);
            zdo.Set(KeyMarks, 2);
            zdo.Set(KeyYaw, yaw);
            zdo.Set(KeyAligned, true);
            zdo.Set(KeyAlignError, error);
            zdo.Set(KeyByEye, false);
            // A settle time of 0 makes the dial settled at once, while the marks are scheduled to
            // clear ClearAfterMs from now.
            zdo.Set(KeySettleAt, 0L);
            if (ZNet.instance != null)
                zdo.Set(KeyClearAt, (long)(ZNet.instance.GetTimeSeconds() * 1000d) + ClearAfterMs);

            Sounds.Play(Sounds.Id.Chalk, _model.SurfaceToWorld(r.Tip), 0.75f);
            p.Message(MessageHud.MessageType.Center,
                      Lang.T(IsCircle ? "suncircle_msg_aligned" : "sundial_msg_aligned", Precision(error)));
            return true;
        }


        /// <summary>
        /// Hides the scroll wheel from the rest of the game while it is being used to turn a dial;
        /// our own read in PollTurn still sees it.
        /// </summary>
        [HarmonyPatch(typeof(ZInput), "Internal_GetMouseScrollWheel")]
        private static class TakeWheel
        {
            /// <summary>
            /// Zeroes the game's wheel value while TurnHeld, except during PollTurn's own read,
            /// which sets _readingWheel.
            /// </summary>
            private static void Postfix(ref float __result)
            {
                if (__result == 0f || _readingWheel) return;
                if (TurnHeld()) __result = 0f;
            }
        }
        private static SundialPiece _hovered;
        private static int _hoverFrame = -1;

        /// <summary>
        /// Recomputed at most once per frame, from the SundialPiece on or above the object the
        /// local player is hovering.
        /// </summary>
        internal static SundialPiece Hovered
        {
            get
            {
                if (_hoverFrame == Time.frameCount) return _hovered;
                _hoverFrame = Time.frameCount;
                Player p = Player.m_localPlayer;
                GameObject hovering = p != null ? p.m_hovering : null;
                _hovered = hovering != null ? hovering.GetComponentInParent<SundialPiece>() : null;
                return _hovered;
            }
        }

        /// <summary>
        /// Turning is allowed unless the config entry exists and is off.
        /// </summary>
        private static bool TurningAllowed =>
            Cfg.AllowTurning == null || Cfg.AllowTurning.Value;

        /// <summary>
        /// False when turning is disallowed, the player is missing, dead or placing, or any menu,
        /// console or chat focus is open. It is also false when AltPlace is up or no dial is
        /// hovered; otherwise the player's motion goes through TurnGate and the shared Gate.
        /// </summary>
        private static bool TurnHeld()
        {
            if (!TurningAllowed) return false;
            Player p = Player.m_localPlayer;
            if (p == null || p.IsDead() || p.InPlaceMode()) return false;
            if (InventoryGui.IsVisible() || Menu.IsVisible() || Minimap.IsOpen()
                || Console.IsVisible() || (Chat.instance != null && Chat.instance.HasFocus()))
                return false;
            if (!ZInput.GetButton("AltPlace") || Hovered == null) return false;
            Vector3 v = p.GetVelocity();
            v.y = 0f;
            bool moving = TurnGate.Moving(p.m_moveDir.magnitude, v.magnitude,
                                          p.IsOnGround() || p.IsAttached());
            return Gate.Standing(moving, Time.time);
        }

        /// <summary>
        /// One gate is shared by all pieces, because only the hovered piece polls the wheel.
        /// </summary>
        private static readonly TurnGate Gate = new TurnGate();

        /// <summary>
        /// Scroll accumulates until it reaches a notch, then exactly one step is taken in its
        /// sign's direction and the rest is dropped. A second step within 0.18 s turns 6° instead
        /// of 1.5°.
        /// </summary>
        private void PollTurn()
        {
            if (!TurnHeld()) { _wheel = 0f; return; }
            _readingWheel = true;
            float raw;
            // The finally block clears the flag even if the read throws, so the postfix goes back
            // to hiding the wheel.
            try { raw = ZInput.GetMouseScrollWheel(); }
            finally { _readingWheel = false; }
            _wheel += raw;
            if (Mathf.Abs(_wheel) < ScrollNotch) return;
            float notches = Mathf.Sign(_wheel);
            _wheel = 0f;
            float step = Time.time - _lastStep < 0.18f ? FastStep : FineStep;
            _lastStep = Time.time;
            TurnBy(Player.m_localPlayer, notches * step);
        }

        /// <summary>
        /// Sets the new yaw, marks it aligned by eye, stores its offset from 0 as the error, and
        /// starts the settle delay. Any chalk is dropped, so marks never survive a turn.
        /// </summary>
        internal bool TurnBy(Player p, float degrees)
        {
            if (!IsValid || !TurningAllowed) return false;
            if (!PrivateArea.CheckAccess(transform.position, 0f, true)) return false;
            _nview.ClaimOwnership();
            var zdo = _nview.GetZDO();
            float yaw = Mathf.Repeat(TargetYaw + degrees, 360f);
            zdo.Set(KeyYaw, yaw);
            zdo.Set(KeyAligned, true);
            zdo.Set(KeyByEye, true);
            zdo.Set(KeyAlignError, Mathf.DeltaAngle(yaw, 0f));
            if (MarkCount > 0) zdo.Set(KeyMarks, 0);
            if (ZNet.instance != null)
                zdo.Set(KeySettleAt, (long)(ZNet.instance.GetTimeSeconds() * 1000d) + SettleMs);
            // At most one soft sound per 0.45 s of turning, however fast the wheel rolls.
            if (IsCircle && Time.time - _lastTurnSound > 0.45f)
            {
                _lastTurnSound = Time.time;
                Sounds.Play(Sounds.Id.Chalk, transform.position + Vector3.up * 0.15f, 0.3f);
            }
            return true;
        }

        /// <summary>
        /// Starts far in the past so the first turn of a circle plays its sound.
        /// </summary>
        private float _lastTurnSound = -9f;

        /// <summary>
        /// Only the count is reset; the stored positions stay but are no longer drawn.
        /// </summary>
        private void Wipe()
        {
            _nview.ClaimOwnership();
            _nview.GetZDO().Set(KeyMarks, 0);
        }

        internal ZNetView View => _nview;
        internal float ShadeFade => _shadeFade;
        internal bool Chimed => _chimed;

        /// <summary>
        /// Unlike TurnBy, this checks no access and leaves the dial unaligned with its marks
        /// cleared, then snaps the model at once.
        /// </summary>
        internal void ForceYaw(float yaw)
        {
            _nview.ClaimOwnership();
            _nview.GetZDO().Set(KeyYaw, yaw);
            _nview.GetZDO().Set(KeyAligned, false);
            _nview.GetZDO().Set(KeyMarks, 0);
            Refresh(instant: true);
        }
        /// <summary>
        /// Wheel input gathered toward the next notch, discarded whenever turning is not held.
        /// </summary>
        private float _wheel;

        /// <summary>
        /// Static because the Harmony postfix is static and must see PollTurn's read in progress.
        /// </summary>
        private static bool _readingWheel;

    }
}
