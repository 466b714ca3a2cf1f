/*
 * Tells the hour from a sundial by judging the light in the sky and where the gnomon's shadow
 * falls. LatitudeAt takes the latitude from the sun angle of the most heavily weighted environment
 * in the local biome. SkyLight sorts the directional light into a ShadowState. SunAt and ReadDial
 * build on it, adding a physics ray toward the light to find shade. ReadDial also turns the light
 * direction into the plate's frame and asks the dial model for the hour and the shadow tip. The
 * layer mask for that ray is built once and shared by every call.
 */
using System;
using Sundial.Core;
using Sundial.Visual;
using UnityEngine;

namespace Sundial.Gameplay
{
    /// <summary>The sky above a dial: its latitude, and its shadow.</summary>
    public static class Sky
    {
        /// <summary>What a dial shows when it is read.</summary>
        public struct Reading
        {
            /// <summary>
            /// Only Shadow comes with a reading: on any other state ReadDial returns early, leaving
            /// LineHours, Hours and Tip at zero.
            /// </summary>
            public ShadowState State;
            /// <summary>Whether the light is the moon's, not the sun's.</summary>
            public bool ByMoon;
            /// <summary>Hours at which the shadow falls on the plate's lines.</summary>
            public double LineHours;
            /// <summary>
            /// Clock time: the line hours, moved by half a day when the light
            /// is the moon's.
            /// </summary>
            public double Hours;
            /// <summary>Where the shadow of the nodus tip falls.</summary>
            public Vec3 Tip;
            public bool HasShadow => State == ShadowState.Shadow;
        }

        public enum ShadowState
        {
            Shadow = 0,
            Clouded = 1,
            Low = 2,
            Dark = 3,
            Shaded = 4,
        }

        /// <summary>
        /// Returned when the game objects, biome setup or environment are missing, or when a lookup
        /// throws.
        /// </summary>
        public const double DefaultLatitude = 45.0;
        /// <summary>
        /// Altitude of the light, in degrees, below which it is too low to
        /// cast a readable shadow.
        /// </summary>
        private const float MinAltitude = 4f;
        /// <summary>
        /// Intensity of the directional light below which the sky counts as dark.
        /// </summary>
        private const float MinIntensity = 0.3f;

        /// <summary>
        /// The latitude at this place, taken from the sun angle of the
        /// heaviest environment its biome carries, and kept between ten and
        /// eighty degrees. Falls back to DefaultLatitude when the sky cannot
        /// be read.
        /// </summary>
        public static double LatitudeAt(Vector3 pos)
        {
            // Any exception from the game lookups is logged as a warning and answered with
            // DefaultLatitude rather than passed on.
            try
            {
                var em = EnvMan.instance;
                var wg = WorldGenerator.instance;
                if (em == null || wg == null) return DefaultLatitude;
                var biome = wg.GetBiome(pos);
                var setup = em.GetBiomeEnvSetup(biome);
                if (setup == null || setup.m_environments == null) return DefaultLatitude;
                // Keeps the entry with the largest m_weight and skips null entries; because the
                // test is strictly greater, a tie keeps the earlier entry.
                EnvEntry best = null;
                foreach (var e in setup.m_environments)
                    if (e != null && (best == null || e.m_weight > best.m_weight)) best = e;
                var env = best != null ? best.m_env : null;
                // An entry that carries no resolved environment is looked up by its name instead.
                if (env == null && best != null) env = em.GetEnv(best.m_environment);
                if (env == null) return DefaultLatitude;
                var lat = SunModel.Latitude(env.m_sunAngle);
                // A computed 85 becomes 80 and a computed 3 becomes 10.
                return Math.Max(10.0, Math.Min(80.0, lat));
            }
            catch (Exception e)
            {
                SundialPlugin.Log.LogWarning("Could not read the sky here: " + e.Message);
                return DefaultLatitude;
            }
        }

        /// <summary>
        /// The state of the sky, regardless of anything standing in the way,
        /// and the direction the light comes from.
        /// </summary>
        internal static ShadowState SkyLight(out Vector3 toward, out bool byMoon)
        {
            // Both out values are set first, so they are defined even on the early Dark return.
            toward = Vector3.up;
            byMoon = false;
            var em = EnvMan.instance;
            if (em == null || em.m_dirLight == null) return ShadowState.Dark;
            var dl = em.m_dirLight;
            // The light shines along its forward axis, so the negated axis points back toward the
            // light.
            toward = -dl.transform.forward;
            float f = em.m_smoothDayFraction;
            // A day fraction of 0.2 or 0.8 counts as moonlight and 0.5 as sunlight; exactly 0.25
            // and 0.75 count as sun.
            byMoon = f < 0.25f || f > 0.75f;
            var env = em.GetCurrentEnvironment();
            if (env != null && !string.IsNullOrEmpty(env.m_name))
                env = em.GetEnv(env.m_name) ?? env;
            // A toward.y of 0.5 gives 30 degrees; the clamp keeps Asin inside its domain.
            float altitude = Mathf.Asin(Mathf.Clamp(toward.y, -1f, 1f)) * Mathf.Rad2Deg;
            // Always-dark environments are judged before the altitude: Dark when their day
            // intensity is under 0.1, otherwise Clouded.
            if (env != null && env.m_alwaysDark && env.m_lightIntensityDay < 0.1f)
                return ShadowState.Dark;
            if (env != null && env.m_alwaysDark) return ShadowState.Clouded;
            if (altitude < MinAltitude)
            {
                // Only a moon below the horizon is Dark; a sun below the horizon, or any light
                // between 0 and 4 degrees, is Low.
                return byMoon && altitude < 0f ? ShadowState.Dark : ShadowState.Low;
            }
            // A light high enough but dimmer than 0.3 still counts as Dark.
            if (dl.intensity < MinIntensity) return ShadowState.Dark;
            return ShadowState.Shadow;
        }

        /// <summary>
        /// Whether the sun shines on this place: the state of the sky, dark
        /// by moonlight, and shaded when something stands between the place
        /// and the sun.
        /// </summary>
        internal static ShadowState SunAt(Vector3 at, out Vector3 toward, out bool night)
        {
            var state = SkyLight(out toward, out night);
            if (state != ShadowState.Shadow) return state;
            // Unlike ReadDial, a clear moonlit sky is reported here as Dark.
            if (night) return ShadowState.Dark;
            return IsShaded(at, toward) ? ShadowState.Shaded : ShadowState.Shadow;
        }

        /// <summary>
        /// Reads a dial: the state of its shadow, the hour it shows and where
        /// the shadow of its nodus tip lands on the plate.
        /// </summary>
        internal static Reading ReadDial(IDialModel model, float plateYaw)
        {
            // Starting from Dark means a null model yields Dark with every other field zero.
            var r = new Reading { State = ShadowState.Dark };
            if (model == null) return r;
            Vector3 toward;
            r.State = SkyLight(out toward, out r.ByMoon);
            if (r.State != ShadowState.Shadow) return r;
            var local = DialMath.ToPlate(new Vec3(toward.x, toward.y, toward.z), plateYaw);
            double line;
            // A light direction for which the model gives no line hour or tip is reported as Low.
            if (!model.LineHours(local, out line)) { r.State = ShadowState.Low; return r; }
            Vec3 tip;
            if (!model.TipShadow(local, out tip)) { r.State = ShadowState.Low; return r; }
            // Shade is tested from the nodus, and only after the model has accepted the direction.
            if (IsShaded(model.NodusWorld, toward)) { r.State = ShadowState.Shaded; return r; }
            r.State = ShadowState.Shadow;
            r.LineHours = line;
            // By moonlight, a line hour of 3 becomes 15 before it is passed to Wrap24.
            r.Hours = r.ByMoon ? SunModel.Wrap24(r.LineHours + 12.0) : r.LineHours;
            r.Tip = tip;
            return r;
        }

        /// <summary>
        /// A value of -1 means the mask is not yet built; it is built on the first IsShaded call
        /// and reused after that.
        /// </summary>
        private static int _mask = -1;
        /// <summary>
        /// Whether something solid stands between this place and the light,
        /// found with one physics ray cast toward it.
        /// </summary>
        private static bool IsShaded(Vector3 from, Vector3 towardLight)
        {
            if (_mask < 0)
                _mask = LayerMask.GetMask("Default", "static_solid", "Default_small",
                    "piece", "terrain", "vehicle");
            // The ray starts 0.06 units toward the light, reaches 300 units and ignores trigger
            // colliders, so only solid hits on the listed layers within that range shade the
            // point.
            return Physics.Raycast(from + towardLight * 0.06f, towardLight, 300f,
                _mask, QueryTriggerInteraction.Ignore);
        }
    }
}
