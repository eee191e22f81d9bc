/*
 * Postfix on InfestationCellFinder.GetScoreAt that multiplies positive cell scores by 5 for cells
 * inside a room that holds a bug bait decoy. The set of bait room IDs sits in static fields and is
 * rebuilt at most once per game tick and map, from the map passed in. Every later call for the
 * same map in the same tick reuses it.
 */
using System.Collections.Generic;
using HarmonyLib;
using RimWorld;
using Verse;

namespace DecoyDummies
{
    /// <summary>
    /// Biases insect nest placement toward rooms containing bug bait decoys.
    /// The player builds the bait themselves, so the strongest signal for where they'd prefer nests.
    /// </summary>
    [HarmonyPatch(typeof(InfestationCellFinder), "GetScoreAt")]
    public static class Patch_InfestationScore
    {
        private const float ScoreMultiplier = 5f;
        /// <summary>
        /// -1 never equals a game tick, so the first call always builds the set.
        /// </summary>
        private static int cachedTick = -1;
        private static Map cachedMap;
        private static HashSet<int> roomsWithBugBait;

        static void Postfix(IntVec3 cell, Map map, ref float __result)
        {
            // Zero or negative scores are returned unchanged, so bait never makes a rejected cell
            // eligible.
            if (__result <= 0f)
                return;

            if (cachedTick != Find.TickManager.TicksGame || cachedMap != map)
            {
                cachedTick = Find.TickManager.TicksGame;
                cachedMap = map;
                roomsWithBugBait = new HashSet<int>();
                List<Building> all = map.listerBuildings.allBuildingsColonist;
                for (int i = 0; i < all.Count; i++)
                {
                    if (all[i] is Building_BugBaitDecoy bait)
                    {
                        Room room = bait.GetRoom(RegionType.Set_All);
                        // Rooms that touch the map edge are left out, so bait standing outdoors
                        // adds no bonus.
                        if (room != null && !room.TouchesMapEdge)
                        {
                            roomsWithBugBait.Add(room.ID);
                        }
                    }
                }
            }

            if (roomsWithBugBait.Count == 0)
                return;

            Room cellRoom = cell.GetRoom(map);
            if (cellRoom != null && roomsWithBugBait.Contains(cellRoom.ID))
            {
                // Example: a cell scoring 2 in a baited room ends up with 10.
                __result *= ScoreMultiplier;
            }
        }
    }
}
