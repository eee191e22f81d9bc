/*
 * Raiders' targets and destinations through the game's own routines, with the mod's patches
 * applied by its start: attack targets, melee redirect, goto, raid destination and drop pods.
 */
using System;
using System.Linq;
using RimWorld;
using Verse;
using Verse.AI;
using Xunit;

namespace DecoyDummies.Tests
{
    public class RaiderTests
    {
        /// <summary>
        /// Single throws unless the map holds exactly one spawned pawn outside the player's
        /// faction, so each test row has exactly one raider; decoys are buildings and are not
        /// counted here.
        /// </summary>
        private static Pawn Raider(Map map) => map.mapPawns.AllPawnsSpawned.Single(p => p.Faction != Faction.OfPlayer);
        /// <summary>
        /// Likewise requires exactly one free colonist on the map.
        /// </summary>
        private static Pawn Colonist(Map map) => map.mapPawns.FreeColonistsSpawned.Single();

        [Fact]
        public void DecoysAreAttackTargetsOfHostilesOnlyWhileSpawned()
        {
            var map = TestGame.Map("c.AWN.m");
            // In "c.AWN.m" the raider's potential targets are expected to be the colonist plus the
            // three decoys, four in all.
            var targets = map.attackTargetsCache.GetPotentialTargetsFor(Raider(map));
            // Factors above 1 are sorted first in ascending order, then the rest, so the set {1,
            // 3, 2, 3} reads 2, 3, 3, 1. That is one target at 2, two at 3 and one at 1.
            Assert.Equal(new[] { 2f, 3f, 3f, 1f }, targets.Select(t => t.TargetPriorityFactor).OrderByDescending(f => f > 1f).ThenBy(f => f));
            // No decoy reports an aim: neither a thing nor a valid cell.
            Assert.All(targets.OfType<Building_DecoyBase>(), d => Assert.False(d.TargetCurrentlyAimingAt.HasThing || d.TargetCurrentlyAimingAt.Cell.IsValid));
            // The colonist's only potential target is the raider, so decoys are never offered to
            // their own side.
            Assert.Single(map.attackTargetsCache.GetPotentialTargetsFor(Colonist(map)));

            var aggro = map.Only<Building_AggroDecoy>();
            aggro.Destroy();
            // Once destroyed, the aggro decoy disables itself as a threat, and the cache drops to
            // three targets.
            Assert.True(aggro.ThreatDisabled(Raider(map)));
            Assert.Equal(3, map.attackTargetsCache.GetPotentialTargetsFor(Raider(map)).Count);
        }

        /// <summary>
        /// The optional setup runs on the raider before the search, so tests can change its state.
        /// A null result from the game gives null here.
        /// </summary>
        private static Thing BestTarget(string row, Action<Pawn> setup = null)
        {
            var map = TestGame.Map(row);
            setup?.Invoke(Raider(map));
            return AttackTargetFinder.BestAttackTarget(Raider(map))?.Thing;
        }

        [Fact]
        public void MeleeRaiderTurnsToTheDecoyWhoseRadiusCoversIt()
        {
            // In "A.mc" the melee raider is next to the colonist, but the aggro decoy two cells
            // away is chosen.
            Assert.IsType<Building_AggroDecoy>(BestTarget("A.mc"));
            // The aggro decoy at x=13 is nine cells from the raider at x=22 and out of its radius.
            // The wealth decoy at x=0 is 22 cells away and still wins.
            Assert.IsType<Building_WealthDecoy>(BestTarget("W............A........mc"));
        }

        [Fact]
        public void RangedHarmedOutOfRadiusOrWalledOffRaiderKeepsTheGameTarget()
        {
            // A raider with a gun ('g') is left with the colonist.
            Assert.IsType<Pawn>(BestTarget("A.gc"));
            // A raider harmed 100 ticks ago keeps the game's target.
            Assert.IsType<Pawn>(BestTarget("A.mc", p => p.mindState.lastHarmTick = Find.TickManager.TicksGame - 100));
            // At ten cells the raider is outside the aggro decoy's radius.
            Assert.IsType<Pawn>(BestTarget("A.........mc"));
            // A wall between the decoy and the raider leaves the game's choice.
            Assert.IsType<Pawn>(BestTarget("A#mc"));
        }

        private static Job GotoJob(string row)
        {
            var map = TestGame.Map(row);
            // The game's own goto job giver is run, with the mod's patches in place.
            return new JobGiver_AIGotoNearestHostile().TryIssueJobPackage(Raider(map));
        }

        [Fact]
        public void RaiderGoesToTheNoiseDecoyFirstElseTheNearestWealthDecoy()
        {
            // Noise decoy at x=0, wealth at x=4, raider at x=6. The nearer wealth decoy loses to
            // the noise decoy.
            var job = GotoJob("N...W.m");
            Assert.IsType<Building_NoiseDecoy>(job.targetA.Thing);
            Assert.Equal(500, job.expiryInterval);
            // With wealth decoys at x=0 and x=7 and the raider at x=5, the one two cells away is
            // chosen.
            Assert.Equal(7, GotoJob("W....m.W").targetA.Thing.Position.x);
        }

        [Fact]
        public void RaiderNextToOrWalledOffFromTheDecoyGetsTheGameJob()
        {
            // An expiry of -1, not 500, marks the job as the game's own when the raider already
            // stands next to the decoy.
            Assert.Equal(-1, GotoJob("Nm.c").expiryInterval);
            Assert.IsType<Pawn>(GotoJob("N#m.c").targetA.Thing);
        }

        [Fact]
        public void RaidDestinationIsTheClosestNoiseDecoyElseWealthElseTheGames()
        {
            // Cells: W 0, N 2, N 6, W 8, colonist 10. From x=10 the noise decoy at 6 is closer
            // than the one at 2.
            var map = TestGame.Map("W.N...N.W.c");
            Assert.Equal(6, GenAI.RandomRaidDest(new IntVec3(10, 0, 0), map).x);
            foreach (var noise in map.listerBuildings.allBuildingsColonist.OfType<Building_NoiseDecoy>().ToList()) noise.Destroy();
            // With no noise decoys left, the wealth decoy at 8 beats the one at 0.
            Assert.Equal(8, GenAI.RandomRaidDest(new IntVec3(10, 0, 0), map).x);
            // With no decoys, the result is x=2, the colonist's cell.
            Assert.Equal(2, GenAI.RandomRaidDest(default, TestGame.Map("..c...")).x);
        }

        [Fact]
        public void DropPodsLandNextToTheNoiseDecoy()
        {
            // The first row is the north edge. The noise decoy stands at x=6 in the middle row.
            var map = TestGame.Map("c.........", "......N...", "..........");
            var parms = new IncidentParms { target = map };
            Assert.True(new PawnsArrivalModeWorker_CenterDrop().TryResolveRaidSpawnCenter(parms));
            Assert.True(parms.spawnCenter.AdjacentTo8WayOrInside(map.Only<Building_NoiseDecoy>().Position));
            Assert.Equal(520, parms.podOpenDelay);

            // With quick military aid set, the centre is still resolved but the asserted pod delay
            // changes to 140.
            parms = new IncidentParms { target = map, raidArrivalModeForQuickMilitaryAid = true };
            new PawnsArrivalModeWorker_CenterDrop().TryResolveRaidSpawnCenter(parms);
            Assert.Equal(140, parms.podOpenDelay);
        }

        [Fact]
        public void DropPodsKeepTheGameCentreWithoutNoiseDecoyOrWhenSet()
        {
            var parms = new IncidentParms { target = TestGame.Map("c........", ".........", "..W......") };
            new PawnsArrivalModeWorker_CenterDrop().TryResolveRaidSpawnCenter(parms);
            // With only a wealth decoy, the centre is (4, 0, 1), the middle cell of the
            // nine-by-three map.
            Assert.Equal(new IntVec3(4, 0, 1), parms.spawnCenter);

            // A preset spawn centre is kept even though a noise decoy is on the map.
            parms = new IncidentParms { target = TestGame.Map("N........", "........."), spawnCenter = new IntVec3(8, 0, 1) };
            Assert.True(new PawnsArrivalModeWorker_CenterDrop().TryResolveRaidSpawnCenter(parms));
            Assert.Equal(new IntVec3(8, 0, 1), parms.spawnCenter);
        }
    }
}
