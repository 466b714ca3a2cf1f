/*
 * Lets a dial be turned by hand only while the player stands still: any walking, sliding or
 * leaving the ground counts as moving, and turning needs a short stillness after it.
 */
namespace Sundial.Gameplay
{
    internal sealed class TurnGate
    {
        /// <summary>Seconds of standing still before the wheel turns the dial.</summary>
        public const float SettleSeconds = 0.3f;

        private float _lastMoved = float.NegativeInfinity;

        /// <summary>Whether the player is moving: asking to move, sliding, or off the ground.</summary>
        public static bool Moving(float moveInput, float horizontalSpeed, bool grounded)
        {
            return moveInput > 0.1f || horizontalSpeed > 0.3f || !grounded;
        }

        /// <summary>Whether the player has stood still long enough by now.</summary>
        public bool Standing(bool moving, float now)
        {
            if (moving)
            {
                _lastMoved = now;
                return false;
            }
            return now - _lastMoved >= SettleSeconds;
        }
    }
}
