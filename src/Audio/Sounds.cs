/*
 * The mod's small sounds, made in code rather than shipped: each is a short clip synthesised once
 * and played at a point in the world.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Sundial.Audio
{
    /// <summary>
    /// Makes each sound in code the first time it is asked for, as a mono clip at 22050 samples per
    /// second. It keeps the clip by Id and plays it at a point in the world. A clip that is missing
    /// or has been destroyed is made again, and any failure is logged as a warning instead of being
    /// thrown.
    /// </summary>
    internal static class Sounds
    {
        public enum Id
        {
            Chime,
            Chalk,
            Wipe,
            Grind,
            Ring
        }

        private const int Rate = 22050;
        /// <summary>
        /// Filled lazily by Play. Unity's overloaded == reports a destroyed clip as null, so that
        /// entry is rebuilt.
        /// </summary>
        private static readonly Dictionary<Id, AudioClip> Clips = new Dictionary<Id, AudioClip>();

        public static void Play(Id id, Vector3 at, float volume)
        {
            try
            {
                if (!Clips.TryGetValue(id, out AudioClip clip) || clip == null)
                {
                    clip = Make(id);
                    Clips[id] = clip;
                }
                AudioSource.PlayClipAtPoint(clip, at, volume);
            }
            catch (Exception e)
            {
                SundialPlugin.Log.LogWarning("Could not play " + id + ": " + e.Message);
            }
        }

        private static AudioClip Make(Id id)
        {
            // Chime and Ring last 1.2 s, Grind 0.6 s, and Chalk and Wipe 0.25 s. At 22050 Hz a
            // chime has 26460 samples.
            float seconds = id == Id.Chime || id == Id.Ring ? 1.2f : id == Id.Grind ? 0.6f : 0.25f;
            var data = new float[(int)(seconds * Rate)];
            // Seeded by the id, so a sound's noise is the same each time it is made.
            var noise = new System.Random((int)id + 1);
            for (int i = 0; i < data.Length; i++)
            {
                float t = (float)i / Rate;
                float n = (float)(noise.NextDouble() * 2 - 1);
                switch (id)
                {
                    case Id.Chime:
                        // A bell: two partials dying away.
                        data[i] = Mathf.Exp(-t * 3f) * (0.6f * Mathf.Sin(2 * Mathf.PI * 880f * t) + 0.3f * Mathf.Sin(2 * Mathf.PI * 2210f * t));
                        break;
                    case Id.Ring:
                        // A single 1320 Hz tone that fades faster than the chime's.
                        data[i] = Mathf.Exp(-t * 4f) * 0.5f * Mathf.Sin(2 * Mathf.PI * 1320f * t);
                        break;
                    case Id.Grind:
                        // Stone on stone: low rumbling noise.
                        data[i] = 0.4f * n * (0.6f + 0.4f * Mathf.Sin(2 * Mathf.PI * 9f * t)) * Mathf.Min(1f, (seconds - t) * 8f);
                        break;
                    default:
                        // Chalk scratches and a wiping hand: short bursts of noise.
                        data[i] = (id == Id.Chalk ? 0.5f : 0.25f) * n * Mathf.Exp(-t * (id == Id.Chalk ? 18f : 6f));
                        break;
                }
            }
            // One channel, not streamed, named after its id.
            AudioClip clip = AudioClip.Create("Sundial_" + id, data.Length, 1, Rate, false);
            clip.SetData(data, 0);
            return clip;
        }
    }
}
