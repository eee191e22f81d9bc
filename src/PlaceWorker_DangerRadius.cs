/*
 * During placement, draws a ring of the danger decoy's avoid radius around the ghost and around
 * each spawned danger decoy on the current map, so the player can see their areas side by side.
 */
using System.Collections.Generic;
using UnityEngine;
using Verse;

namespace DecoyDummies
{
    public class PlaceWorker_DangerRadius : PlaceWorker
    {
        public override void DrawGhost(ThingDef def, IntVec3 center, Rot4 rot, Color ghostCol, Thing thing = null)
        {
            // The radius comes from Building_DangerDecoy.AvoidRadius and does not read the def.
            GenDraw.DrawRadiusRing(center, Building_DangerDecoy.AvoidRadius);

            Map map = Find.CurrentMap;
            if (map == null) return;

            List<Building> decoyList = map.listerBuildings.allBuildingsColonist;
            for (int i = 0; i < decoyList.Count; i++)
            {
                if (decoyList[i] is Building_DangerDecoy decoy && decoy.Spawned)
                {
                    GenDraw.DrawRadiusRing(decoy.Position, Building_DangerDecoy.AvoidRadius);
                }
            }
        }
    }
}
