/*
 * During placement, draws the def's specialDisplayRadius ring at the ghost and around each spawned
 * colonist building of the same thingClass, each ring using that building's own radius.
 */
using System.Collections.Generic;
using UnityEngine;
using Verse;

namespace DecoyDummies
{
    public class PlaceWorker_MeleeAttractRadius : PlaceWorker
    {
        public override void DrawGhost(ThingDef def, IntVec3 center, Rot4 rot, Color ghostCol, Thing thing = null)
        {
            // A radius of 0.1 or less counts as none, and nothing is drawn, not even the existing
            // buildings' rings.
            if (def.specialDisplayRadius > 0.1f)
            {
                GenDraw.DrawRadiusRing(center, def.specialDisplayRadius);

                Map map = Find.CurrentMap;
                if (map == null) return;

                List<Building> decoyList = map.listerBuildings.allBuildingsColonist;
                for (int i = 0; i < decoyList.Count; i++)
                {
                    Building decoy = decoyList[i];
                    // Matching on thingClass rather than def means different defs that share a
                    // class show each other's rings.
                    if (decoy.Spawned && decoy.def.thingClass == def.thingClass && decoy.def.specialDisplayRadius > 0.1f)
                    {
                        GenDraw.DrawRadiusRing(decoy.Position, decoy.def.specialDisplayRadius);
                    }
                }
            }
        }
    }
}
