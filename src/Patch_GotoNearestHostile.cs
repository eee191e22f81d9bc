/*
 * Prefix on JobGiver_AIGotoNearestHostile.TryGiveJob that can give a pawn hostile to the player a
 * goto job toward a noise or wealth decoy. It scans the pawn's potential targets and picks one
 * decoy by kind, then by distance. It returns true, so vanilla runs, when no decoy is found, the
 * pawn is already next to or on the decoy, or the decoy is out of reach. Otherwise its job
 * replaces vanilla's.
 */
using HarmonyLib;
using RimWorld;
using Verse;
using Verse.AI;

namespace DecoyDummies
{
    /// <summary>
    /// Sends hostile pawns toward a noise or wealth decoy (noise decoys first,
    /// then the nearest of the same kind) instead of the nearest hostile.
    /// </summary>
    [HarmonyPatch(typeof(JobGiver_AIGotoNearestHostile), "TryGiveJob")]
    public static class Patch_GotoNearestHostile
    {
        static bool Prefix(Pawn pawn, ref Job __result)
        {
            if (pawn.Map == null)
                return true;

            if (!DecoyUtility.IsHostileToPlayer(pawn))
                return true;

            var targets = pawn.Map.attackTargetsCache.GetPotentialTargetsFor(pawn);
            Building_DecoyBase closestDecoy = null;
            float closestDistSq = float.MaxValue;

            for (int i = 0; i < targets.Count; i++)
            {
                // Any potential target that is neither a noise nor a wealth decoy is ignored.
                if (!(targets[i] is Building_NoiseDecoy) && !(targets[i] is Building_WealthDecoy))
                    continue;
                Building_DecoyBase b = (Building_DecoyBase)targets[i];
                if (b.ThreatDisabled(pawn) || !b.Spawned)
                    continue;

                float distSq = b.Position.DistanceToSquared(pawn.Position);
                // Selection rule: the first candidate is always taken. A noise decoy replaces a
                // wealth decoy at any distance. A decoy of the same type replaces the current one
                // only if strictly closer. A wealth decoy never replaces a noise decoy. Example:
                // wealth at distSq 4, then noise at 100 gives noise; a later noise decoy at 50
                // then replaces it.
                bool betterDecoy = false;
                if (closestDecoy == null)
                    betterDecoy = true;
                else if (b is Building_NoiseDecoy && closestDecoy is Building_WealthDecoy)
                    betterDecoy = true;
                else if (b.GetType() == closestDecoy.GetType() && distSq < closestDistSq)
                    betterDecoy = true;

                if (betterDecoy)
                {
                    closestDistSq = distSq;
                    closestDecoy = b;
                }
            }

            if (closestDecoy == null)
                return true;

            // Already adjacent/inside — let vanilla handle the usual melee or ranged response.
            if (pawn.Position.AdjacentTo8WayOrInside(closestDecoy.Position))
                return true;

            if (!pawn.CanReach(closestDecoy, PathEndMode.Touch, Danger.Deadly))
                return true;

            // The job expires every 500 ticks, but only while enemies are nearby, and override
            // checks run when it expires. This lets the pawn switch to a real fight instead of
            // walking on.
            __result = JobMaker.MakeJob(JobDefOf.Goto, closestDecoy);
            __result.checkOverrideOnExpire = true;
            __result.expiryInterval = 500;
            __result.expireRequiresEnemiesNearby = true;
            __result.collideWithPawns = true;
            return false;
        }
    }
}
