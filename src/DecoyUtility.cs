/*
 * Decides whether a pawn is hostile to the player. Pawns with a faction follow faction relations;
 * a pawn without a faction counts as hostile only when its mental state forces hostility.
 */
using RimWorld;
using Verse;

namespace DecoyDummies
{
    public static class DecoyUtility
    {
        public static bool IsHostileToPlayer(Pawn pawn)
        {
            if (pawn == null) return false;

            Faction f = pawn.Faction;
            if (f != null)
            {
                // Player pawns return false here before any mental-state check.
                if (f == Faction.OfPlayer) return false;
                return f.HostileTo(Faction.OfPlayer);
            }

            if (pawn.InMentalState && pawn.MentalState.ForceHostileTo(Faction.OfPlayer))
            {
                return true;
            }

            return false;
        }
    }
}
