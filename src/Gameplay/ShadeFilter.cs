/*
 * Steadies the shade test: a dial counts as shaded or sunlit only after the same answer comes
 * twice in a row, so a single ray slipping through leaves or a gap does not make the shadow
 * flicker. Fade eases the shadow's strength toward the filtered state.
 */
using UnityEngine;

namespace Sundial.Gameplay
{
    internal sealed class ShadeFilter
    {
        /// <summary>Samples in a row needed to change the state.</summary>
        public const int Needed = 2;
        /// <summary>Seconds a full fade takes.</summary>
        public const float FadeSeconds = 0.6f;

        private int _run;
        private bool _last;

        /// <summary>Whether any sample has been taken since the last reset.</summary>
        public bool Known { get; private set; }
        public bool Shaded { get; private set; }

        public void Sample(bool shaded)
        {
            // The first sample sets the state at once.
            if (!Known)
            {
                Known = true;
                Shaded = shaded;
                _last = shaded;
                _run = Needed;
                return;
            }
            _run = shaded == _last ? _run + 1 : 1;
            _last = shaded;
            if (_run >= Needed)
            {
                Shaded = shaded;
            }
        }

        public void Reset()
        {
            Known = false;
            Shaded = false;
            _run = 0;
        }

        public static float Fade(float current, float target, float deltaTime)
        {
            return Mathf.MoveTowards(current, target, deltaTime / FadeSeconds);
        }
    }
}
