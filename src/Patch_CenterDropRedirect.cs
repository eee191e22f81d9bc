/*
 * Prefix on the center-drop arrival mode that chooses the landing center next to a noise decoy. It
 * returns true, so vanilla picks the center, when a spawn center is already set, the target is not
 * a Map, the colony has no noise decoy, or no drop spot is found. On success it fills spawnCenter,
 * pod delay and rotation, and skips vanilla.
 */
using HarmonyLib;
using System.Collections.Generic;
using RimWorld;
using Verse;
using Verse.AI;

namespace DecoyDummies
{
    /// <summary>
    /// Redirects PawnsArrivalModeWorker_CenterDrop to drop raiders near a
    /// noise decoy instead of mid-map.
    /// </summary>
    [HarmonyPatch(typeof(PawnsArrivalModeWorker_CenterDrop), "TryResolveRaidSpawnCenter")]
    public static class Patch_CenterDropRedirect
    {
        static bool Prefix(IncidentParms parms, ref bool __result)
        {
            if (parms.spawnCenter.IsValid)
                return true;

            Map map = parms.target as Map;
            if (map == null)
                return true;

            // Find a noise decoy
            Building_NoiseDecoy decoy = null;
            // Only the first noise decoy in list order is used, not the nearest one.
            List<Building> all = map.listerBuildings.allBuildingsColonist;
            for (int i = 0; i < all.Count; i++)
            {
                Building_NoiseDecoy n = all[i] as Building_NoiseDecoy;
                if (n != null)
                {
                    decoy = n;
                    break;
                }
            }
            if (decoy == null)
                return true;

            // Search for a drop spot near the decoy.
            IntVec3 landCell;
            if (DropCellFinder.TryFindDropSpotNear(decoy.Position, map, out landCell, false, true, true))
            {
                parms.spawnCenter = landCell;
                // Quick military aid keeps whatever pod delay it already has.
                if (!parms.raidArrivalModeForQuickMilitaryAid)
                {
                    parms.podOpenDelay = 520;
                }
                parms.spawnRotation = Rot4.Random;
                __result = true;
                // Returning false skips the original method, so __result = true is what reports
                // success.
                return false;
            }

            // If the nearest-spot search failed (pockets of water, etc), fall through.
            return true;
        }
    }
}
