/*
 * The danger field on raiders' paths, no cover at a danger decoy, bug bait in closed rooms and the
 * placement rings, each through the game's own routine with the mod's patches applied by its start.
 */
using System.Linq;
using RimWorld;
using Verse;
using Verse.AI;
using Xunit;

namespace DecoyDummies.Tests
{
    public class FieldTests
    {
        /// <summary>
        /// Runs a path from (0,0,0) to (14,0,0) and returns the request, so the test can read the
        /// customizer and the path filled in by the pathfinder.
        /// </summary>
        private static PathRequest Path(Map map, Pawn pawn)
        {
            var request = new PathRequest { pawn = pawn, map = map, start = new IntVec3(0, 0, 0), dest = new IntVec3(14, 0, 0), peMode = PathEndMode.OnCell };
            map.pathFinder.PushRequest(request);
            return request;
        }

        [Fact]
        public void HostilePathBendsAwayFromTheDangerDecoyAndAColonistsDoesNot()
        {
            var map = TestGame.Map("..............c", ".#############.", "m......D.......");

            // The hostile is the one pawn not of the player's faction; its request must carry this
            // map's danger-field customizer and pass (7,0,2).
            var hostile = Path(map, map.mapPawns.AllPawnsSpawned.Single(p => p.Faction != Faction.OfPlayer));
            Assert.Same(DangerFieldGrid.GetFor(map).Customizer, hostile.customizer);
            Assert.Contains(new IntVec3(7, 0, 2), hostile.path);

            var colonist = Path(map, map.mapPawns.FreeColonistsSpawned.Single());
            // The colonist's request gets no customizer, and its path passes (7,0,0).
            Assert.Null(colonist.customizer);
            Assert.Contains(new IntVec3(7, 0, 0), colonist.path);
        }

        [Fact]
        public void DangerFieldCostsFallWithDistanceHalveOutOfSightAndKeepTheHigher()
        {
            var map = TestGame.Map("D..#.........D");
            var grid = DangerFieldGrid.GetFor(map).Grid;
            // On this one-row map, index x is cell x: 0 on the decoy, 9000 and 4800 beside it, 0
            // on the wall, then 600, 400, 300, then 600 and 800 as the second decoy nears, where
            // the higher of the two costs is kept.
            Assert.Equal(new ushort[] { 0, 9000, 4800, 0, 600, 400, 300, 600, 800 },
                Enumerable.Range(0, 9).Select(x => grid[x]));
        }

        [Fact]
        public void DangerFieldIsRebuiltWhenADecoyIsBuiltOrRemoved()
        {
            var map = TestGame.Map("c.....");
            // The field is fetched once, before the spawn, so the checks below show that this same
            // object is updated on spawn and on destroy.
            var field = DangerFieldGrid.GetFor(map);
            Assert.False(field.HasAnyDecoy);

            var decoy = ThingMaker.MakeThing(TestGame.Def("DecoyDummies_DangerDecoy"));
            decoy.SetFaction(Faction.OfPlayer);
            GenSpawn.Spawn(decoy, new IntVec3(3, 0, 0), map);
            Assert.True(field.HasAnyDecoy);
            decoy.Destroy();
            Assert.False(field.HasAnyDecoy);
        }

        [Fact]
        public void DangerDecoyGivesNoCoverAndOtherBuildingsKeepTheirs()
        {
            var map = TestGame.Map("DA#");
            // Expected cover by cell: 0 for the danger decoy, 0.5 and 1 for the other two
            // buildings.
            Assert.Equal(new[] { 0f, 0.5f, 1f }, Enumerable.Range(0, 3)
                .Select(x => CoverUtility.BaseBlockChance(map.thingsAt(new IntVec3(x, 0, 0)).Single())));
        }

        [Fact]
        public void BugBaitMultipliesInfestationScoresInItsClosedRoomOnly()
        {
            var map = TestGame.Map("#####.....", "#.B.#.....", "#####.....", "#...#.....", "#####....B");
            Find.TickManager.DoSingleTick();
            // One tick runs before scoring; expected 5 for the closed room with bait, 1 for the
            // other closed room and 0 for the open cell, which the stub's scorer already gives 0.
            Assert.Equal(new[] { 5f, 1f, 0f }, new[] { new IntVec3(1, 0, 3), new IntVec3(1, 0, 1), new IntVec3(6, 0, 2) }
                .Select(c => InfestationCellFinder.GetScoreAt(c, map)));
        }

        [Fact]
        public void PlacingADecoyDrawsItsRingAtTheGhostAndAroundEachOfItsKind()
        {
            var map = TestGame.Map("D....A", "A...W.");
            GenDraw.Rings.Clear();
            new Designator_Build(TestGame.Def("DecoyDummies_DangerDecoy")).DrawGhost(new IntVec3(2, 0, 0));
            // The danger decoy's ghost at (2,0,0) gets a 7 ring, followed by one around the
            // existing danger decoy at (0,0,1).
            Assert.Equal(new[] { (new IntVec3(2, 0, 0), 7f), (new IntVec3(0, 0, 1), 7f) }, GenDraw.Rings.Select(r => (r.center, r.radius)));

            GenDraw.Rings.Clear();
            new Designator_Build(TestGame.Def("DecoyDummies_AggroDecoy")).DrawGhost(new IntVec3(2, 0, 0));
            // For the aggro decoy, three rings of 8 are drawn, and none of them is centred on the
            // wealth decoy.
            Assert.Equal(new[] { 8f, 8f, 8f }, GenDraw.Rings.Select(r => r.radius));
            Assert.DoesNotContain(GenDraw.Rings, r => r.center == map.Only<Building_WealthDecoy>().Position);
        }
    }
}
