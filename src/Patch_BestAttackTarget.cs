/*
 * Postfix on AttackTargetFinder.BestAttackTarget that can swap the target vanilla chose for a
 * decoy building. It acts only when vanilla found some target, the searcher is a pawn hostile to
 * the player with a melee verb, and that pawn has taken no harm within the last 180 ticks.
 * Candidates come from the map's attack-target cache.
 */
using HarmonyLib;
using System.Collections.Generic;
using Verse;
using Verse.AI;

namespace DecoyDummies
{
    /// <summary>
    /// When a hostile pawn using a melee verb picks a target and was not
    /// recently harmed, redirect it to the nearest reachable decoy whose
    /// melee attraction radius covers the pawn.
    /// </summary>
    [HarmonyPatch(typeof(AttackTargetFinder), "BestAttackTarget")]
    public static class Patch_BestAttackTarget
    {
        private const int RecentDamageTicks = 180; // 3 seconds
        static void Postfix(ref IAttackTarget __result,
                            IAttackTargetSearcher searcher)
        {
            // A null result is left alone, so the patch never creates a target where vanilla found
            // none.
            if (__result == null) return;

            Pawn pawn = searcher as Pawn;
            if (pawn == null) return;

            if (!DecoyUtility.IsHostileToPlayer(pawn)) return;

            Verb verb = pawn.CurrentEffectiveVerb;
            if (verb == null || !verb.IsMeleeAttack) return;

            // If pawn was recently damaged, they're in "retaliate" mode — don't alter target.
            if (Find.TickManager.TicksGame - pawn.mindState.lastHarmTick < RecentDamageTicks)
                return;

            List<IAttackTarget> targets = pawn.Map.attackTargetsCache.GetPotentialTargetsFor(searcher);
            Building_DecoyBase bestDecoy = null;
            float bestDistSq = float.MaxValue;

            for (int i = 0; i < targets.Count; i++)
            {
                Building_DecoyBase b = targets[i] as Building_DecoyBase;
                if (b == null || b.ThreatDisabled(searcher) || !b.Spawned)
                    continue;

                float r = b.MeleeAttractRadius;
                float rSq = r * r;
                // Squared distances avoid a square root. Example: with a radius of 5, rSq is 25,
                // and a decoy 3 cells across and 4 down has distSq 25, so it still qualifies
                // because only > rejects.
                float distSq = b.Position.DistanceToSquared(pawn.Position);
                // Using >= keeps the first decoy found on a tie. The cheap distance test runs
                // before the costly reachability test.
                if (distSq > rSq || distSq >= bestDistSq)
                    continue;

                // Unreachable decoys are skipped even if close, so the pawn is never sent to a
                // target it cannot path to.
                if (!pawn.CanReach(b, PathEndMode.Touch, Danger.Deadly))
                    continue;

                bestDistSq = distSq;
                bestDecoy = b;
            }

            if (bestDecoy != null)
            {
                __result = bestDecoy;
            }
        }
    }
}
