/*
 * Decides which defs count as decoy shells, how far a shell blasts, how it detonates, and which
 * colonist is sent to load one. CombatExtended types are found by reflection on first use and
 * cached in static fields; if those types are absent, the fields stay null and each CombatExtended
 * path returns false or does nothing. Detonation tries the CombatExtended projectile, then the
 * CombatExtended explosive comp, then the vanilla explosive comp, and stops at the first one that
 * explodes. Loading picks the shell stack whose nearest able colonist is closest and gives that
 * colonist an ordered job.
 */
using System;
using System.Reflection;
using RimWorld;
using Verse;
using Verse.AI;

namespace DecoyDummies
{
    public static class DecoyShellUtility
    {
        /// <summary>
        /// Set on the first lookup, so the reflection search runs once per session even when
        /// nothing is found.
        /// </summary>
        private static bool ceChecked;
        private static FieldInfo ceIsMortarAmmoField;
        private static FieldInfo ceDetonateProjectileField;
        private static Type ceExplosivePropsType;
        private static FieldInfo ceExplosivePropsRadiusField;
        private static FieldInfo ceExplosivePropsDamTypeField;
        private static Type ceFragmentsCompType;
        private static MethodInfo ceFragmentsThrowMethod;

        private static void EnsureCEReflection()
        {
            if (ceChecked) return;
            // The flag is set before the lookups, so an absent type is not searched for again on
            // later calls.
            ceChecked = true;

            var ammoDefType = GenTypes.GetTypeInAnyAssembly("CombatExtended.AmmoDef");
            // Without the AmmoDef type, no other CombatExtended type is looked up either, and
            // every cached field stays null.
            if (ammoDefType == null) return;

            ceIsMortarAmmoField = ammoDefType.GetField("isMortarAmmo", BindingFlags.Public | BindingFlags.Instance);
            ceDetonateProjectileField = ammoDefType.GetField("detonateProjectile", BindingFlags.Public | BindingFlags.Instance);
            ceExplosivePropsType = GenTypes.GetTypeInAnyAssembly("CombatExtended.CompProperties_ExplosiveCE");
            if (ceExplosivePropsType != null)
            {
                ceExplosivePropsRadiusField = ceExplosivePropsType.GetField("explosiveRadius", BindingFlags.Public | BindingFlags.Instance);
                ceExplosivePropsDamTypeField = ceExplosivePropsType.GetField("explosiveDamageType", BindingFlags.Public | BindingFlags.Instance);
            }

            ceFragmentsCompType = GenTypes.GetTypeInAnyAssembly("CombatExtended.CompFragments");
            if (ceFragmentsCompType != null)
            {
                ceFragmentsThrowMethod = ceFragmentsCompType.GetMethod("Throw", BindingFlags.Public | BindingFlags.Instance);
            }
        }

        public static bool IsCompatibleShell(ThingDef def)
        {
            if (def == null) return false;
            // Vanilla shells are accepted before any reflection is done.
            if (def.IsShell) return true;

            EnsureCEReflection();

            // The ammo flag is read only from defs that are actually of the field's declaring
            // type; any other def is rejected.
            if (ceIsMortarAmmoField != null && ceIsMortarAmmoField.DeclaringType.IsInstanceOfType(def))
            {
                return (bool)ceIsMortarAmmoField.GetValue(def);
            }

            return false;
        }

        public static float GetExplosionRadius(ThingDef shellDef)
        {
            if (shellDef == null) return 0f;

            // The first positive radius wins, checked in the order that DetonateShell tries: the
            // CombatExtended detonation projectile, then the CombatExtended explosive comp, then
            // the vanilla explosive comp. Zero means none was found.
            EnsureCEReflection();

            if (ceDetonateProjectileField != null && ceDetonateProjectileField.DeclaringType.IsInstanceOfType(shellDef))
            {
                var det = ceDetonateProjectileField.GetValue(shellDef) as ThingDef;
                if (det?.projectile != null && det.projectile.explosionRadius > 0f)
                    return det.projectile.explosionRadius;
            }

            if (ceExplosivePropsType != null && ceExplosivePropsRadiusField != null)
            {
                foreach (var comp in shellDef.comps)
                {
                    if (ceExplosivePropsType.IsInstanceOfType(comp))
                    {
                        float r = (float)ceExplosivePropsRadiusField.GetValue(comp);
                        if (r > 0f) return r;
                    }
                }
            }

            var explosive = shellDef.GetCompProperties<CompProperties_Explosive>();
            if (explosive != null && explosive.explosiveRadius > 0f)
                return explosive.explosiveRadius;

            return 0f;
        }

        public static void DetonateShell(ThingDef shellDef, IntVec3 position, Map map, Thing instigator)
        {
            if (shellDef == null || map == null) return;

            // Each Try method returns true only after it has exploded, so at most one explosion
            // happens per call.
            if (TryCEDetonateProjectile(shellDef, position, map, instigator)) return;
            if (TryCEDetonateExplosiveComp(shellDef, position, map, instigator)) return;

            var explosive = shellDef.GetCompProperties<CompProperties_Explosive>();
            // A shell with no explosive data of any kind detonates silently.
            if (explosive == null) return;
            // The vanilla path passes the comp's base damage, penetration, sound, spawn and fire
            // settings.
            GenExplosion.DoExplosion(
                position,
                map,
                explosive.explosiveRadius,
                explosive.explosiveDamageType,
                instigator,
                explosive.damageAmountBase,
                explosive.armorPenetrationBase,
                explosive.explosionSound,
                postExplosionSpawnThingDef: explosive.postExplosionSpawnThingDef,
                postExplosionSpawnChance: explosive.postExplosionSpawnChance,
                postExplosionSpawnThingCount: explosive.postExplosionSpawnThingCount,
                postExplosionGasType: explosive.postExplosionGasType,
                preExplosionSpawnThingDef: explosive.preExplosionSpawnThingDef,
                preExplosionSpawnChance: explosive.preExplosionSpawnChance,
                preExplosionSpawnThingCount: explosive.preExplosionSpawnThingCount,
                chanceToStartFire: explosive.chanceToStartFire,
                damageFalloff: explosive.damageFalloff,
                preExplosionSpawnSingleThingDef: explosive.preExplosionSpawnSingleThingDef,
                postExplosionSpawnSingleThingDef: explosive.postExplosionSpawnSingleThingDef);
        }

        private static bool TryCEDetonateProjectile(ThingDef shellDef, IntVec3 position, Map map, Thing instigator)
        {
            EnsureCEReflection();
            if (ceDetonateProjectileField == null) return false;
            // Defs that are not of the AmmoDef type fall through to the next detonation path.
            if (!ceDetonateProjectileField.DeclaringType.IsInstanceOfType(shellDef)) return false;

            var det = ceDetonateProjectileField.GetValue(shellDef) as ThingDef;
            // A missing projectile or a non-positive radius also falls through, so the explosive
            // comp path can still handle the shell.
            if (det?.projectile == null || det.projectile.explosionRadius <= 0f) return false;

            // Fragments are thrown before the blast.
            ThrowCEFragments(shellDef, position, map, instigator);
            var proj = det.projectile;
            // Damage uses the projectile's amount at multiplier 1f, and fire chance and falloff
            // come from the projectile's explosion fields.
            GenExplosion.DoExplosion(
                position,
                map,
                proj.explosionRadius,
                proj.damageDef,
                instigator,
                proj.GetDamageAmount(1f),
                proj.GetArmorPenetration(),
                proj.soundExplode,
                postExplosionSpawnThingDef: proj.postExplosionSpawnThingDef,
                postExplosionSpawnChance: proj.postExplosionSpawnChance,
                postExplosionSpawnThingCount: proj.postExplosionSpawnThingCount,
                postExplosionGasType: proj.postExplosionGasType,
                preExplosionSpawnThingDef: proj.preExplosionSpawnThingDef,
                preExplosionSpawnChance: proj.preExplosionSpawnChance,
                preExplosionSpawnThingCount: proj.preExplosionSpawnThingCount,
                chanceToStartFire: proj.explosionChanceToStartFire,
                damageFalloff: proj.explosionDamageFalloff,
                applyDamageToExplosionCellsNeighbors: proj.applyDamageToExplosionCellsNeighbors,
                preExplosionSpawnSingleThingDef: proj.preExplosionSpawnSingleThingDef,
                postExplosionSpawnSingleThingDef: proj.postExplosionSpawnSingleThingDef);
            return true;
        }

        private static bool TryCEDetonateExplosiveComp(ThingDef shellDef, IntVec3 position, Map map, Thing instigator)
        {
            EnsureCEReflection();
            // This path needs both the comp type and its radius field; without them the vanilla
            // path runs.
            if (ceExplosivePropsType == null || ceExplosivePropsRadiusField == null) return false;

            // Only the first CombatExtended explosive comp with a positive radius explodes.
            foreach (var comp in shellDef.comps)
            {
                if (!ceExplosivePropsType.IsInstanceOfType(comp)) continue;
                float radius = (float)ceExplosivePropsRadiusField.GetValue(comp);
                if (radius <= 0f) continue;

                // Falls back to Bomb damage when the damage-type field is missing or holds no
                // DamageDef.
                DamageDef dtype = (ceExplosivePropsDamTypeField?.GetValue(comp) as DamageDef) ?? DamageDefOf.Bomb;

                ThrowCEFragments(shellDef, position, map, instigator);
                // Only radius and damage type come from the comp; damage amount and the other
                // settings are left to the defaults of DoExplosion.
                GenExplosion.DoExplosion(
                    position,
                    map,
                    radius,
                    dtype,
                    instigator);
                return true;
            }
            return false;
        }

        private static void ThrowCEFragments(ThingDef shellDef, IntVec3 position, Map map, Thing instigator)
        {
            if (ceFragmentsCompType == null || ceFragmentsThrowMethod == null) return;
            // This props type is looked up again on every call rather than cached.
            var fragType = GenTypes.GetTypeInAnyAssembly("CombatExtended.CompProperties_Fragments");
            if (fragType == null) return;

            bool has = false;
            foreach (var c in shellDef.comps)
            {
                if (fragType.IsInstanceOfType(c)) { has = true; break; }
            }
            // Shells with no fragments properties throw nothing.
            if (!has) return;

            // An unspawned temporary thing is made so that its comps exist; then Throw is invoked
            // on the first fragments comp, at the cell's center, with a factor of 1f.
            var tempThing = (ThingWithComps)ThingMaker.MakeThing(shellDef);
            foreach (var comp in tempThing.AllComps)
            {
                if (ceFragmentsCompType.IsInstanceOfType(comp))
                {
                    ceFragmentsThrowMethod.Invoke(comp, new object[] { position.ToVector3Shifted(), map, instigator, 1f });
                    break;
                }
            }
        }

        public static void DesignateLoadShellByDef(Thing dummy, ThingDef shellDef)
        {
            Map map = dummy.Map;
            if (map == null) return;

            Thing nearest = null;
            Pawn nearestHauler = null;
            float bestDist = float.MaxValue;

            // Each stack is scored by the squared distance from its best hauler to it. For
            // example, a stack with a hauler 3 cells away (9) beats one with a hauler 5 cells away
            // (25).
            foreach (var thing in map.listerThings.ThingsOfDef(shellDef))
            {
                if (thing.IsForbidden(Faction.OfPlayer)) continue;
                if (thing.stackCount <= 0) continue;
                var hauler = FindBestHauler(map, dummy, thing);
                if (hauler == null) continue;
                float dist = hauler.Position.DistanceToSquared(thing.Position);
                if (dist < bestDist)
                {
                    bestDist = dist;
                    nearest = thing;
                    nearestHauler = hauler;
                }
            }

            // If no stack has a colonist able to reach both it and the decoy, a message is shown
            // and no job is made.
            if (nearestHauler == null || nearest == null)
            {
                Messages.Message("DecoyDummies_NoHauler".Translate(), dummy, MessageTypeDefOf.RejectInput, historical: false);
                return;
            }

            var job = JobMaker.MakeJob(DecoyDefOf.DecoyDummies_LoadShell, nearest, dummy);
            // Each job carries one shell, with the shell as target A and the decoy as target B.
            job.count = 1;
            // An ordered job replaces whatever the colonist was doing.
            nearestHauler.jobs.TryTakeOrderedJob(job);
        }

        /// <summary>
        /// Returns the free spawned colonist nearest the shell who can reserve and reach both the
        /// shell and the decoy at Danger.Some, or null if there is none. Squared distances give the
        /// same order as true distances without a square root.
        /// </summary>
        private static Pawn FindBestHauler(Map map, Thing dummy, Thing shell)
        {
            Pawn best = null;
            float bestDist = float.MaxValue;

            foreach (var pawn in map.mapPawns.FreeColonistsSpawned)
            {
                if (pawn.Downed || pawn.Dead) continue;
                if (!pawn.CanReserveAndReach(shell, PathEndMode.ClosestTouch, Danger.Some)) continue;
                if (!pawn.CanReserveAndReach(dummy, PathEndMode.Touch, Danger.Some)) continue;

                float dist = pawn.Position.DistanceToSquared(shell.Position);
                if (dist < bestDist)
                {
                    bestDist = dist;
                    best = pawn;
                }
            }
            return best;
        }
    }
}
