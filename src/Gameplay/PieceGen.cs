/*
 * Decides what a piece's stored generation key means: a new placement is stamped, a piece that
 * was raised before the key existed is old, and a stamped one is current.
 */
namespace Sundial.Gameplay
{
    internal static class PieceGen
    {
        public enum Verdict
        {
            /// <summary>Stamped by this version; nothing to do.</summary>
            Current,
            /// <summary>Placed just now by this client: stamp it.</summary>
            Build,
            /// <summary>Raised before the key existed.</summary>
            Old,
            /// <summary>Placed just now by someone else, who stamps it.</summary>
            Wait
        }

        /// <param name="stored">The key as read, 0 when missing.</param>
        /// <param name="started">Whether the piece already carried its dial data when loaded.</param>
        /// <param name="owner">Whether this client owns the piece.</param>
        public static Verdict Judge(int stored, bool started, bool owner)
        {
            if (stored >= 1)
            {
                return Verdict.Current;
            }
            if (started)
            {
                return Verdict.Old;
            }
            return owner ? Verdict.Build : Verdict.Wait;
        }
    }
}
