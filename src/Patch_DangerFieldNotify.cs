/*
 * Two Harmony patches on Building that mark the map's danger field dirty whenever a danger decoy
 * enters or leaves the map. The spawn patch runs as a postfix, so the building is already placed
 * when the field is marked. The despawn patch runs as a prefix, while the building is still
 * spawned and its Map is set.
 */
using HarmonyLib;
using RimWorld;
using Verse;
using Verse.AI;

namespace DecoyDummies
{
    /// <summary>
    /// Danger decoy spawn/despawn events mark the per-map field dirty so the
    /// pathfinder customizer rebuilds before its next query.
    /// </summary>
    [HarmonyPatch(typeof(Building), "SpawnSetup")]
    public static class Patch_DangerFieldNotify_Spawn
    {
        static void Postfix(Building __instance)
        {
            // The Spawned check ensures that __instance.Map is set before the field is looked up.
            if (__instance is Building_DangerDecoy && __instance.Spawned)
            {
                DangerFieldGrid field = DangerFieldGrid.GetFor(__instance.Map);
                // A map with no field is skipped without error.
                field?.SetDirty();
            }
        }
    }

    [HarmonyPatch(typeof(Building), "DeSpawn")]
    public static class Patch_DangerFieldNotify_DeSpawn
    {
        static void Prefix(Building __instance)
        {
            // Mark BEFORE despawn so the danger extent is still findable.
            if (__instance is Building_DangerDecoy && __instance.Spawned)
            {
                DangerFieldGrid field = DangerFieldGrid.GetFor(__instance.Map);
                field?.SetDirty();
            }
        }
    }
}
