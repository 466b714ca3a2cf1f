/*
 * Stamps or judges a placed piece's generation through an int in its ZDO. The verdict comes from
 * PieceGen, based on the stored value, whether the piece has started and whether this client owns
 * it.
 */
using Sundial.Core;
using UnityEngine;

namespace Sundial.Gameplay
{
    // Tells pieces placed by this version apart from older ones by a generation key in their
    // save data. New placements get the key; old pieces lose their centre-of-mass offset.
    internal static class Grandfather
    {
        private static readonly int KeyGen = "sundial_gen".GetStableHashCode();

        public static void Judge(ZNetView view, bool started, WearNTear wear)
        {
            if (view == null || !view.IsValid())
            {
                return;
            }
            ZDO zdo = view.GetZDO();
            // A missing key reads as 0. Verdicts other than Build and Old leave the piece
            // untouched.
            switch (PieceGen.Judge(zdo.GetInt(KeyGen, 0), started, view.IsOwner()))
            {
                case PieceGen.Verdict.Build:
                    zdo.Set(KeyGen, 1, false);
                    break;
                case PieceGen.Verdict.Old:
                    if (wear != null)
                    {
                        wear.m_comOffset = Vector3.zero;
                    }
                    break;
            }
        }
    }
}
