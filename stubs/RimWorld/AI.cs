/*
 * Stand-in for the game's AI: attack targets, pathfinding, and jobs run toil by toil on game
 * ticks, plus the plain versions of the game routines that the mod patches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RimWorld;
using Unity.Collections;

namespace Verse.AI
{
    public interface IAttackTargetSearcher
    {
        Thing Thing { get; }
    }

    public interface IAttackTarget
    {
        Thing Thing { get; }
        LocalTargetInfo TargetCurrentlyAimingAt { get; }
        float TargetPriorityFactor { get; }
        bool ThreatDisabled(IAttackTargetSearcher disabledFor);
    }

    public enum PathEndMode { OnCell, Touch, ClosestTouch }
    public enum Danger { Some, Deadly }
    public enum TargetIndex { A, B }
    public enum ToilCompleteMode { Instant, Delay, PatherArrival }

    public class AttackTargetsCache
    {
        private readonly List<IAttackTarget> all = new List<IAttackTarget>();
        public void Register(IAttackTarget t) => all.Add(t);
        public void Deregister(IAttackTarget t) => all.Remove(t);

        public List<IAttackTarget> GetPotentialTargetsFor(IAttackTargetSearcher th) =>
            all.Where(t => HostileTo(th.Thing, t.Thing)).ToList();

        /// <summary>Faction relations, or a mental state that forces hostility to the other's faction.</summary>
        public static bool HostileTo(Thing a, Thing b) =>
            ForcedHostile(a, b.Faction) || ForcedHostile(b, a.Faction)
            || (a.Faction != null && b.Faction != null && a.Faction.HostileTo(b.Faction));

        private static bool ForcedHostile(Thing t, Faction other) =>
            t is Pawn p && p.InMentalState && p.MentalState.ForceHostileTo(other);
    }

    public static class AttackTargetFinder
    {
        /// <summary>The nearest potential target that the searcher can reach.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static IAttackTarget BestAttackTarget(IAttackTargetSearcher searcher)
        {
            // This takes the nearest reachable hostile by straight-line distance, and
            // TargetPriorityFactor and line of sight play no part. The game's version also takes
            // targeting flags, a validator and distance limits.
            Pawn pawn = searcher.Thing as Pawn;
            return pawn.Map.attackTargetsCache.GetPotentialTargetsFor(searcher)
                .Where(t => !t.ThreatDisabled(searcher) && pawn.CanReach(t.Thing, PathEndMode.Touch, Danger.Deadly))
                .OrderBy(t => t.Thing.Position.DistanceToSquared(pawn.Position)).FirstOrDefault();
        }
    }

    public class PathRequest
    {
        public interface IPathGridCustomizer
        {
            NativeArray<ushort> GetOffsetGrid();
        }

        public Pawn pawn;
        public Map map;
        public IntVec3 start;
        public LocalTargetInfo dest;
        public PathEndMode peMode;
        public IPathGridCustomizer customizer;
        public List<IntVec3> path;
    }

    /// <summary>Finds the cheapest path: each step costs StepCost, plus the customizer's offset for the cell.</summary>
    public class PathFinder
    {
        public const int StepCost = 10;
        private readonly Map map;
        public PathFinder(Map map) { this.map = map; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PushRequest(PathRequest request)
        {
            var offsets = request.customizer?.GetOffsetGrid();
            var cost = new Dictionary<IntVec3, int> { [request.start] = 0 };
            var from = new Dictionary<IntVec3, IntVec3>();
            var open = new SortedSet<(int cost, int index, IntVec3 cell)>(Comparer<(int, int, IntVec3)>.Create((a, b) =>
                a.Item1 != b.Item1 ? a.Item1.CompareTo(b.Item1) : a.Item2.CompareTo(b.Item2)));
            open.Add((0, map.cellIndices.CellToIndex(request.start), request.start));
            while (open.Count > 0)
            {
                var (c, _, cell) = open.Min;
                open.Remove(open.Min);
                if (Reachability.IsEnd(cell, request.dest, request.peMode))
                {
                    request.path = new List<IntVec3>();
                    for (var at = cell; at != request.start; at = from[at]) request.path.Insert(0, at);
                    return;
                }
                foreach (var d in GenAdj.AdjacentCells)
                {
                    var n = cell + d;
                    if (!n.Walkable(map)) continue;
                    int idx = map.cellIndices.CellToIndex(n);
                    // Diagonal and straight steps cost the same StepCost here, whereas the game
                    // charges more for a diagonal move.
                    int nc = c + StepCost + (offsets?[idx] ?? 0);
                    if (cost.TryGetValue(n, out int old))
                    {
                        if (old <= nc) continue;
                        open.Remove((old, idx, n));
                    }
                    cost[n] = nc;
                    from[n] = cell;
                    open.Add((nc, idx, n));
                }
            }
            request.path = null;
        }
    }

    /// <summary>Walks a pawn one cell a tick along the path the map's pathfinder gives.</summary>
    public class Pawn_PathFollower
    {
        private readonly Pawn pawn;
        private List<IntVec3> path = new List<IntVec3>();
        public Pawn_PathFollower(Pawn pawn) { this.pawn = pawn; }
        public bool Moving => path.Count > 0;

        public bool StartPath(LocalTargetInfo dest, PathEndMode peMode)
        {
            var request = new PathRequest { pawn = pawn, map = pawn.Map, start = pawn.Position, dest = dest, peMode = peMode };
            pawn.Map.pathFinder.PushRequest(request);
            path = request.path ?? new List<IntVec3>();
            return request.path != null;
        }

        public void PatherTick()
        {
            // This moves a whole cell every tick whatever the pawn's speed or the terrain. In the
            // game a pawn needs several ticks per cell, set by its move speed and the cell's path
            // cost.
            if (!Moving) return;
            pawn.Position = path[0];
            path.RemoveAt(0);
        }

        public void StopDead() => path.Clear();
    }

    public class Job
    {
        public JobDef def;
        public LocalTargetInfo targetA, targetB;
        public int count = -1;
        public bool checkOverrideOnExpire, expireRequiresEnemiesNearby, collideWithPawns;
        public int expiryInterval = -1;
        public LocalTargetInfo GetTarget(TargetIndex ind) => ind == TargetIndex.A ? targetA : targetB;
    }

    public static class JobMaker
    {
        public static Job MakeJob(JobDef def, LocalTargetInfo targetA) => new Job { def = def, targetA = targetA };
        public static Job MakeJob(JobDef def, LocalTargetInfo targetA, LocalTargetInfo targetB) => new Job { def = def, targetA = targetA, targetB = targetB };
    }

    public interface IJobEndable
    {
        Pawn GetActor();
        void AddEndCondition(Func<bool> failed);
    }

    public class Toil : IJobEndable
    {
        public string debugName;
        public Pawn actor;
        public Action initAction;
        public ToilCompleteMode defaultCompleteMode = ToilCompleteMode.Instant;
        public int defaultDuration;
        public readonly List<Func<bool>> endConditions = new List<Func<bool>>();
        public Pawn GetActor() => actor;
        public void AddEndCondition(Func<bool> failed) => endConditions.Add(failed);
    }

    public abstract class JobDriver : IJobEndable
    {
        public Pawn pawn;
        public Job job;
        public readonly List<Func<bool>> globalFailConditions = new List<Func<bool>>();
        public Pawn GetActor() => pawn;
        public void AddEndCondition(Func<bool> failed) => globalFailConditions.Add(failed);
        public virtual bool TryMakePreToilReservations(bool errorOnFailed) => true;
        protected internal abstract IEnumerable<Toil> MakeNewToils();
    }

    public class JobDriver_Goto : JobDriver
    {
        protected internal override IEnumerable<Toil> MakeNewToils()
        {
            yield return Toils_Goto.GotoThing(TargetIndex.A, PathEndMode.Touch);
        }
    }

    public static class ToilFailConditions
    {
        public static T FailOn<T>(this T f, Func<Thing, bool> failed, TargetIndex ind) where T : IJobEndable
        {
            f.AddEndCondition(() => failed(f.GetActor().jobs.curJob.GetTarget(ind).Thing));
            return f;
        }

        public static T FailOnDestroyedOrNull<T>(this T f, TargetIndex ind) where T : IJobEndable =>
            f.FailOn(t => t == null || t.Destroyed, ind);

        public static T FailOnForbidden<T>(this T f, TargetIndex ind) where T : IJobEndable =>
            f.FailOn(t => t != null && t.IsForbidden(f.GetActor().Faction), ind);

        public static T FailOnSomeonePhysicallyInteracting<T>(this T f, TargetIndex ind) where T : IJobEndable =>
            f.FailOn(t => t != null && t.Spawned && t.Map.mapPawns.AllPawnsSpawned.Any(p => p != f.GetActor() && p.carryTracker.CarriedThing == t), ind);

        /// <summary>
        /// Returns the toil unchanged, so no progress bar is shown, unlike the game, which attaches
        /// one to the toil.
        /// </summary>
        public static Toil WithProgressBarToilDelay(this Toil toil, TargetIndex ind) => toil;
    }

    public static class ToilMaker
    {
        public static Toil MakeToil(string debugName) => new Toil { debugName = debugName };
    }

    public static class Toils_Goto
    {
        public static Toil GotoThing(TargetIndex ind, PathEndMode peMode)
        {
            var toil = ToilMaker.MakeToil("GotoThing");
            toil.initAction = () =>
            {
                if (!toil.actor.pather.StartPath(toil.actor.jobs.curJob.GetTarget(ind), peMode)) toil.actor.jobs.EndCurrentJob();
            };
            toil.defaultCompleteMode = ToilCompleteMode.PatherArrival;
            return toil;
        }
    }

    public static class Toils_Haul
    {
        /// <summary>
        /// Only the haulable index is used, and the four flags are ignored here. The game honours
        /// them, for instance reserving the thing when reserve is true.
        /// </summary>
        public static Toil StartCarryThing(TargetIndex haulableInd, bool putRemainderInQueue, bool subtractNumTakenFromJobCount, bool failIfStackCountLessThanJobCount, bool reserve)
        {
            var toil = ToilMaker.MakeToil("StartCarryThing");
            toil.initAction = () => toil.actor.carryTracker.StartCarry(toil.actor.jobs.curJob.GetTarget(haulableInd).Thing, toil.actor.jobs.curJob.count);
            return toil;
        }
    }

    /// <summary>Runs the current job's toils: instant ones at once, delays for their duration, gotos until arrival.</summary>
    public class Pawn_JobTracker
    {
        private readonly Pawn pawn;
        public Job curJob;
        public JobDriver curDriver;
        private List<Toil> toils;
        private int toilIndex, ticksLeft;
        public Pawn_JobTracker(Pawn pawn) { this.pawn = pawn; }

        public bool TryTakeOrderedJob(Job job)
        {
            EndCurrentJob();
            curJob = job;
            curDriver = (JobDriver)Activator.CreateInstance(job.def.driverClass);
            curDriver.pawn = pawn;
            curDriver.job = job;
            if (!curDriver.TryMakePreToilReservations(false)) { EndCurrentJob(); return false; }
            toils = curDriver.MakeNewToils().ToList();
            StartToil(0);
            return true;
        }

        public void EndCurrentJob()
        {
            curJob = null;
            curDriver = null;
            pawn.pather.StopDead();
        }

        private bool Failed() => curDriver.globalFailConditions.Concat(toils[toilIndex].endConditions).Any(c => c());

        private void StartToil(int index)
        {
            var driver = curDriver;
            toilIndex = index;
            if (index >= toils.Count) { EndCurrentJob(); return; }
            var toil = toils[index];
            toil.actor = pawn;
            if (Failed()) { EndCurrentJob(); return; }
            toil.initAction?.Invoke();
            if (curDriver != driver) return;
            ticksLeft = toil.defaultDuration;
            if (toil.defaultCompleteMode == ToilCompleteMode.Instant) StartToil(index + 1);
        }

        public void JobTrackerTick()
        {
            if (curDriver == null) return;
            if (Failed()) { EndCurrentJob(); return; }
            var mode = toils[toilIndex].defaultCompleteMode;
            if ((mode == ToilCompleteMode.Delay && --ticksLeft <= 0) || (mode == ToilCompleteMode.PatherArrival && !pawn.pather.Moving))
                StartToil(toilIndex + 1);
        }
    }

    public abstract class ThinkNode_JobGiver
    {
        public Job TryIssueJobPackage(Pawn pawn) => TryGiveJob(pawn);
        protected internal abstract Job TryGiveJob(Pawn pawn);
    }

    public class JobGiver_AIGotoNearestHostile : ThinkNode_JobGiver
    {
        /// <summary>A goto job to the nearest reachable potential target.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected internal override Job TryGiveJob(Pawn pawn)
        {
            var target = AttackTargetFinder.BestAttackTarget(pawn);
            return target == null ? null : JobMaker.MakeJob(JobDefOf.Goto, target.Thing);
        }
    }

    public static class GenAI
    {
        /// <summary>A cell of the colony: the first colonist's, else the map's centre.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static IntVec3 RandomRaidDest(IntVec3 raidSpawnLoc, Map map) =>
            map.mapPawns.FreeColonistsSpawned.FirstOrDefault()?.Position ?? new IntVec3(map.Size.x / 2, 0, map.Size.z / 2);
    }
}
