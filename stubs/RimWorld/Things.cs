/*
 * Stand-in for the game's defs and things: plain data, spawning onto a Map, comps, destruction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RimWorld;
using UnityEngine;
using Verse.AI;

namespace Verse
{
    public class Def
    {
        public string defName;
        public string label;
        public string LabelCap => string.IsNullOrEmpty(label) ? label : char.ToUpper(label[0]) + label.Substring(1);
        public override string ToString() => defName;
    }

    public class SoundDef : Def { }
    public class DamageDef : Def { }
    public enum GasType { BlindSmoke, ToxGas }
    public enum ThingCategory { None, Item, Building, Pawn }

    public class JobDef : Def
    {
        public Type driverClass;
    }

    public class ThingDef : Def
    {
        public Type thingClass = typeof(ThingWithComps);
        public ThingCategory category;
        public bool impassable;
        public float fillPercent;
        public float specialDisplayRadius;
        public List<CompProperties> comps = new List<CompProperties>();
        public List<Type> placeWorkers = new List<Type>();
        public ThingDef projectileWhenLoaded;
        public ProjectileProperties projectile;

        public bool IsShell => projectileWhenLoaded != null;
        public T GetCompProperties<T>() where T : CompProperties => comps.OfType<T>().FirstOrDefault();
    }

    public class ProjectileProperties
    {
        public float explosionRadius;
        public DamageDef damageDef;
        public int damageAmountBase = -1;
        public float armorPenetrationBase = -1f;
        public SoundDef soundExplode;
        public float explosionChanceToStartFire;
        public bool explosionDamageFalloff;
        public bool applyDamageToExplosionCellsNeighbors;
        public ThingDef preExplosionSpawnThingDef, postExplosionSpawnThingDef;
        public ThingDef preExplosionSpawnSingleThingDef, postExplosionSpawnSingleThingDef;
        public float preExplosionSpawnChance, postExplosionSpawnChance;
        public int preExplosionSpawnThingCount = 1, postExplosionSpawnThingCount = 1;
        public GasType? postExplosionGasType;

        /// <summary>
        /// When damageAmountBase is left at -1 this stub returns -1 times the multiplier,
        /// truncated, unlike the game, which falls back to the damage def's default damage before
        /// multiplying.
        /// </summary>
        public int GetDamageAmount(float weaponDamageMultiplier) => (int)(damageAmountBase * weaponDamageMultiplier);
        public float GetArmorPenetration() => armorPenetrationBase;
    }

    public class CompProperties
    {
        public Type compClass = typeof(ThingComp);
    }

    public class CompProperties_Explosive : CompProperties
    {
        public float explosiveRadius;
        public DamageDef explosiveDamageType;
        public int damageAmountBase = -1;
        public float armorPenetrationBase = -1f;
        public SoundDef explosionSound;
        public float chanceToStartFire;
        public bool damageFalloff;
        public ThingDef preExplosionSpawnThingDef, postExplosionSpawnThingDef;
        public ThingDef preExplosionSpawnSingleThingDef, postExplosionSpawnSingleThingDef;
        public float preExplosionSpawnChance, postExplosionSpawnChance;
        public int preExplosionSpawnThingCount = 1, postExplosionSpawnThingCount = 1;
        public GasType? postExplosionGasType;

    }

    public class ThingComp
    {
        public ThingWithComps parent;
        public CompProperties props;

        public virtual void PostExposeData() { }
        public virtual void PostDestroy(DestroyMode mode, Map previousMap) { }
        public virtual string CompInspectStringExtra() => null;
        public virtual IEnumerable<Gizmo> CompGetGizmosExtra() { yield break; }
    }

    public enum DestroyMode { Vanish, KillFinalize, Deconstruct }
    public enum ThingPlaceMode { Near }
    public enum ThingRequestGroup { HaulableEver }

    public interface ILoadReferenceable
    {
        string GetUniqueLoadID();
    }

    public class Thing : ILoadReferenceable
    {
        private static int nextId;
        public int thingIDNumber = nextId++;
        public ThingDef def;
        public int stackCount = 1;
        public bool forbidden;
        public Faction factionInt;
        private Map mapIndexOrState;
        private IntVec3 positionInt = IntVec3.Invalid;

        public Map Map => mapIndexOrState;
        public bool Spawned => mapIndexOrState != null;
        public bool Destroyed { get; private set; }
        public IntVec3 Position { get => positionInt; set => positionInt = value; }
        public IntVec3 PositionHeld => positionInt;
        public Faction Faction => factionInt;
        public void SetFaction(Faction f) => factionInt = f;
        /// <summary>
        /// The id here is "Thing_" plus the number alone, unlike the game, whose id also carries
        /// the def name.
        /// </summary>
        public string GetUniqueLoadID() => "Thing_" + thingIDNumber;
        public bool IsForbidden(Faction faction) => forbidden && faction == Faction.OfPlayer;
        public void SetForbidden(bool value) => forbidden = value;
        public T TryGetComp<T>() where T : ThingComp => (this as ThingWithComps)?.GetComp<T>();
        public Room GetRoom(RegionType type = RegionType.Set_All) => Spawned ? Position.GetRoom(Map) : null;

        public virtual void SpawnSetup(Map map, bool respawningAfterLoad)
        {
            mapIndexOrState = map;
            map.Register(this);
        }

        public virtual void DeSpawn(DestroyMode mode = DestroyMode.Vanish)
        {
            Map.Deregister(this);
            mapIndexOrState = null;
        }

        public virtual void Destroy(DestroyMode mode = DestroyMode.Vanish)
        {
            // A second Destroy returns silently in this stub, unlike the game, which logs an error
            // before returning.
            if (Destroyed) return;
            Map map = Map;
            if (Spawned) DeSpawn(mode);
            Destroyed = true;
            PostDestroy(mode, map);
        }

        protected virtual void PostDestroy(DestroyMode mode, Map previousMap) { }
        public void Kill() => Destroy(DestroyMode.KillFinalize);
        public virtual void ExposeData() { }
        public virtual void DrawExtraSelectionOverlays() { }
        public virtual IEnumerable<Gizmo> GetGizmos() { yield break; }
        public virtual string GetInspectString() => "";
    }

    public class ThingWithComps : Thing
    {
        private readonly List<ThingComp> comps = new List<ThingComp>();
        public List<ThingComp> AllComps => comps;

        public void InitializeComps()
        {
            foreach (var props in def.comps)
            {
                var comp = (ThingComp)Activator.CreateInstance(props.compClass);
                comp.parent = this;
                comp.props = props;
                comps.Add(comp);
            }
        }

        public T GetComp<T>() where T : ThingComp => comps.OfType<T>().FirstOrDefault();
        protected override void PostDestroy(DestroyMode mode, Map previousMap) { foreach (var c in comps) c.PostDestroy(mode, previousMap); }
        public override void ExposeData() { foreach (var c in comps) c.PostExposeData(); }
        public override IEnumerable<Gizmo> GetGizmos() => comps.SelectMany(c => c.CompGetGizmosExtra());
        public override string GetInspectString() => string.Join("\n", comps.Select(c => c.CompInspectStringExtra()).Where(s => !string.IsNullOrEmpty(s)));
    }

    public class Building : ThingWithComps
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void SpawnSetup(Map map, bool respawningAfterLoad) => base.SpawnSetup(map, respawningAfterLoad);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void DeSpawn(DestroyMode mode = DestroyMode.Vanish) => base.DeSpawn(mode);
    }

    public static class ThingMaker
    {
        public static Thing MakeThing(ThingDef def)
        {
            var thing = (Thing)Activator.CreateInstance(def.thingClass);
            thing.def = def;
            (thing as ThingWithComps)?.InitializeComps();
            return thing;
        }
    }

    public static class GenSpawn
    {
        public static Thing Spawn(Thing thing, IntVec3 cell, Map map)
        {
            thing.Position = cell;
            thing.SpawnSetup(map, false);
            return thing;
        }
    }

    public static class GenPlace
    {
        /// <summary>Puts the thing on the nearest free standable cell to the given one.</summary>
        public static bool TryPlaceThing(Thing thing, IntVec3 center, Map map, ThingPlaceMode mode)
        {
            foreach (var cell in GenRadial.CellsAround(center, 10f))
            {
                // This stub skips every cell that already holds an item and never merges into an
                // existing stack, unlike the game, which can absorb the thing into a stack of the
                // same def near the cell.
                if (!cell.Standable(map) || map.thingsAt(cell).Any(t => t.def.category == ThingCategory.Item)) continue;
                GenSpawn.Spawn(thing, cell, map);
                return true;
            }
            return false;
        }
    }

    public static class GenTypes
    {
        public static Type GetTypeInAnyAssembly(string name) =>
            AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(name, false)).FirstOrDefault(t => t != null);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class StaticConstructorOnStartup : Attribute { }

    public static class CoverUtility
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static float BaseBlockChance(Thing thing) => thing.def.fillPercent;
    }

    public class Verb
    {
        public bool IsMeleeAttack;
    }

    public class MentalState
    {
        public bool forceHostile = true;
        public bool ForceHostileTo(Faction f) => forceHostile;
    }

    public class Pawn : ThingWithComps, IAttackTarget, IAttackTargetSearcher
    {
        public bool Downed, Dead, carriesGun;
        public MentalState MentalState;
        public Pawn_JobTracker jobs;
        public Pawn_PathFollower pather;
        public Pawn_CarryTracker carryTracker;
        public Pawn_MindState mindState = new Pawn_MindState();

        public Pawn()
        {
            jobs = new Pawn_JobTracker(this);
            pather = new Pawn_PathFollower(this);
            carryTracker = new Pawn_CarryTracker(this);
        }

        public bool InMentalState => MentalState != null;
        public Verb CurrentEffectiveVerb => new Verb { IsMeleeAttack = !carriesGun };
        public Thing Thing => this;
        public LocalTargetInfo TargetCurrentlyAimingAt => LocalTargetInfo.Invalid;
        public float TargetPriorityFactor => 1f;
        public bool ThreatDisabled(IAttackTargetSearcher disabledFor) => Downed || Dead;

        public bool CanReach(LocalTargetInfo dest, PathEndMode peMode, Danger maxDanger) =>
            Spawned && Map.reachability.CanReach(Position, dest, peMode);

        public bool CanReserveAndReach(LocalTargetInfo target, PathEndMode peMode, Danger maxDanger) =>
            Map.reservationManager.CanReserve(this, target.Thing) && CanReach(target, peMode, maxDanger);

        public bool Reserve(LocalTargetInfo target, Job job, int maxPawns = 1, int stackCount = -1, Def layer = null, bool errorOnFailed = true) =>
            Map.reservationManager.Reserve(this, job, target.Thing);

        public void Tick()
        {
            pather.PatherTick();
            jobs.JobTrackerTick();
        }
    }

    public class Pawn_MindState
    {
        public int lastHarmTick = -99999;
    }

    public class Pawn_CarryTracker
    {
        private readonly Pawn pawn;
        public Thing CarriedThing;
        public Pawn_CarryTracker(Pawn pawn) { this.pawn = pawn; }

        public void StartCarry(Thing thing, int count)
        {
            count = Math.Min(count, thing.stackCount);
            if (count >= thing.stackCount) { thing.DeSpawn(); CarriedThing = thing; return; }
            thing.stackCount -= count;
            CarriedThing = ThingMaker.MakeThing(thing.def);
            CarriedThing.stackCount = count;
        }

        public void DestroyCarriedThing()
        {
            CarriedThing?.Destroy();
            CarriedThing = null;
        }
    }
}
