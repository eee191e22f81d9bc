/*
 * Prefix on PathFinder.PushRequest that attaches the map's danger-field customizer to path
 * requests from pawns hostile to the player, so their path costs include the grid's offsets. A
 * request that already has a customizer is left alone, as is any map with no grid or no danger
 * decoy.
 */
using HarmonyLib;
using Verse;
using Verse.AI;

namespace DecoyDummies
{
    /// <summary>
    /// Injects a per-map danger-field customizer into every PathRequest
    /// for hostile pawns, so PathFinder costs already avoid danger decoys.
    /// </summary>
    [HarmonyPatch(typeof(PathFinder), "PushRequest")]
    public static class Patch_DangerFieldInject
    {
        static void Prefix(PathRequest request)
        {
            Pawn pawn = request.pawn;

            if (!DecoyUtility.IsHostileToPlayer(pawn))
                return;

            // Don't override an explicit customizer (vanilla draft jobs, etc.)
            if (request.customizer != null)
                return;

            Map map = request.map;
            if (map == null)
                return;

            // GetFor can return null, so both a missing grid and an empty one leave the request
            // unchanged.
            DangerFieldGrid field = DangerFieldGrid.GetFor(map);
            if (field == null || !field.HasAnyDecoy)
                return;

            // The grid's own Customizer instance is assigned, so all requests on one map share it.
            request.customizer = field.Customizer;
        }
    }
}
