/*
 * Postfix on GenAI.RandomRaidDest that replaces the raid destination with a decoy's position. The
 * closest noise decoy to the raid's spawn location wins. The closest wealth decoy is used only
 * when there is no noise decoy. With neither, vanilla's destination stands.
 */
using System.Collections.Generic;
using HarmonyLib;
using Verse;
using Verse.AI;

namespace DecoyDummies
{
    /// <summary>
    /// Sends raiders toward the closest noise decoy, or the closest wealth
    /// decoy when the map has no noise decoy.
    /// </summary>
    [HarmonyPatch(typeof(GenAI), "RandomRaidDest")]
    public static class Patch_RandomRaidDest
    {
        static void Postfix(IntVec3 raidSpawnLoc, Map map, ref IntVec3 __result)
        {
            Building noise = FindClosestDecoy<Building_NoiseDecoy>(map, raidSpawnLoc);
            // The wealth search runs only when no noise decoy was found.
            Building wealth = noise == null
                ? FindClosestDecoy<Building_WealthDecoy>(map, raidSpawnLoc)
                : null;
            Building target = noise ?? wealth;

            if (target != null)
                __result = target.Position;
        }

        /// <summary>
        /// Linear scan of colonist buildings of type T by squared distance to from. On a tie the
        /// earlier building in the list is kept, and null is returned when none exist.
        /// </summary>
        private static Building FindClosestDecoy<T>(Map map, IntVec3 from)
            where T : Building
        {
            Building best = null;
            float bestDistSq = float.MaxValue;

            List<Building> all = map.listerBuildings.allBuildingsColonist;
            for (int i = 0; i < all.Count; i++)
            {
                if (all[i] is T decoy)
                {
                    float distSq = decoy.Position.DistanceToSquared(from);
                    if (distSq < bestDistSq)
                    {
                        bestDistSq = distSq;
                        best = decoy;
                    }
                }
            }

            return best;
        }
    }
}
