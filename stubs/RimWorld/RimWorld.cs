/*
 * Stand-in for the game's RimWorld namespace as the mod uses it: factions, messages, the DefOf
 * classes, raid arrival and infestation scoring, each a plain version computed from the map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Verse;

namespace RimWorld
{
    public class Faction
    {
        public static readonly Faction OfPlayer = new Faction();
        public bool hostileToPlayer;

        public bool HostileTo(Faction other) =>
            other != null && other != this && (this == OfPlayer ? other.hostileToPlayer : other == OfPlayer && hostileToPlayer);
    }

    public class MessageTypeDef : Def { }

    public static class Messages
    {
        public static readonly List<string> Shown = new List<string>();
        public static void Message(string text, Thing lookTarget, MessageTypeDef def, bool historical = true) => Shown.Add(text);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class DefOf : Attribute { }

    public static class DefOfHelper
    {
        public static void EnsureInitializedInCtor(Type defOf) { }
    }

    [DefOf]
    public static class JobDefOf
    {
        public static JobDef Goto;
    }

    [DefOf]
    public static class DamageDefOf
    {
        public static DamageDef Bomb;
    }

    [DefOf]
    public static class MessageTypeDefOf
    {
        public static MessageTypeDef RejectInput;
    }

    public class IncidentParms
    {
        public object target;
        public IntVec3 spawnCenter = IntVec3.Invalid;
        public bool raidArrivalModeForQuickMilitaryAid;
        public int podOpenDelay = 140;
        public Rot4 spawnRotation;
    }

    public static class DropCellFinder
    {
        /// <summary>The nearest free standable cell to the given one.</summary>
        public static bool TryFindDropSpotNear(IntVec3 center, Map map, out IntVec3 result, bool allowFogged, bool canRoofPunch, bool allowIndoors)
        {
            result = GenRadial.CellsAround(center, 10f).Where(c => c.Standable(map) && !map.thingsAt(c).Any())
                .DefaultIfEmpty(IntVec3.Invalid).First();
            return result.IsValid;
        }
    }

    public class PawnsArrivalModeWorker_CenterDrop
    {
        /// <summary>Drops the raid near the map's centre.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryResolveRaidSpawnCenter(IncidentParms parms)
        {
            var map = (Map)parms.target;
            if (!parms.spawnCenter.IsValid)
                DropCellFinder.TryFindDropSpotNear(new IntVec3(map.Size.x / 2, 0, map.Size.z / 2), map, out parms.spawnCenter, false, true, true);
            return parms.spawnCenter.IsValid;
        }
    }

    public class Designator_Build
    {
        private readonly ThingDef entDef;
        public Designator_Build(ThingDef entDef) { this.entDef = entDef; }

        /// <summary>The placement ghost at a cell: each of the def's place workers draws its part.</summary>
        public void DrawGhost(IntVec3 center)
        {
            foreach (var type in entDef.placeWorkers)
                ((PlaceWorker)Activator.CreateInstance(type)).DrawGhost(entDef, center, new Rot4(0), UnityEngine.Color.white);
        }
    }

    public static class InfestationCellFinder
    {
        /// <summary>A positive score for an indoor walkable cell, none outdoors.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static float GetScoreAt(IntVec3 cell, Map map)
        {
            Room room = cell.Walkable(map) ? cell.GetRoom(map) : null;
            return room == null || room.TouchesMapEdge ? 0f : 1f;
        }
    }
}
