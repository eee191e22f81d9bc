/*
 * Stand-in for the CombatExtended mod: only what DecoyShellUtility reads by reflection. Thrown
 * fragments are kept in CompFragments.Thrown where a run can read them.
 */
using System.Collections.Generic;
using UnityEngine;
using Verse;

namespace CombatExtended
{
    public class AmmoDef : ThingDef
    {
        public bool isMortarAmmo;
        public ThingDef detonateProjectile;
    }

    public class CompProperties_ExplosiveCE : CompProperties
    {
        public float explosiveRadius;
        public DamageDef explosiveDamageType;
    }

    public class CompProperties_Fragments : CompProperties
    {
        public CompProperties_Fragments() { compClass = typeof(CompFragments); }
    }

    public class CompFragments : ThingComp
    {
        public static readonly List<(Vector3 cell, Map map, Thing instigator)> Thrown = new List<(Vector3, Map, Thing)>();

        public void Throw(Vector3 cell, Map map, Thing instigator, float scaleFactor = 1f) => Thrown.Add((cell, map, instigator));
    }
}
