/*
 * The shell holder, run from the decoy's own commands on a map: load, unload, inspect string,
 * blast ring, save and load, and the rules that loading rests on.
 */
using System.IO;
using System.Linq;
using RimWorld;
using Verse;
using Verse.AI;
using Xunit;

namespace DecoyDummies.Tests
{
    public class ShellHolderTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test loads the map fresh. MapFrom
        /// also clears the maps left by earlier tests.
        /// </summary>
        private readonly Map map = TestGame.MapFrom("tests/Maps/shells.map");
        /// <summary>
        /// Single requires the map to hold exactly one colonist decoy. Any test that respawns one
        /// must destroy the old one first.
        /// </summary>
        private Building_DecoyBase Decoy => map.listerBuildings.allBuildingsColonist.OfType<Building_DecoyBase>().Single();
        private CompShellHolder Holder => Decoy.TryGetComp<CompShellHolder>();
        /// <summary>
        /// Shell stacks are told apart only by their count, so no two shell stacks may share a size
        /// when this is called.
        /// </summary>
        private Thing Stack(int count) => map.listerThings.AllThings.Single(t => t.def.IsShell && t.stackCount == count);

        /// <summary>
        /// Messages, windows and rings are shared static recorders, cleared here so one test's
        /// output cannot leak into the next.
        /// </summary>
        public ShellHolderTests()
        {
            Messages.Shown.Clear();
            Find.WindowStack.Windows.Clear();
            GenDraw.Rings.Clear();
        }

        /// <summary>
        /// Index 0 is the load command and index 1 the unload command. The result is the newest
        /// float menu, or null when the command opened none.
        /// </summary>
        private FloatMenu Command(int index)
        {
            Decoy.GetGizmos().OfType<Command_Action>().ElementAt(index).action();
            return Find.WindowStack.Windows.OfType<FloatMenu>().LastOrDefault();
        }

        private void Tick(int ticks)
        {
            for (int i = 0; i < ticks; i++) Find.TickManager.DoSingleTick();
        }

        [Fact]
        public void LoadCommandSendsTheColonistToLoadOneShell()
        {
            var menu = Command(0);
            // One option per shell def, counting both stacks: 5 + 3 = 8.
            var option = Assert.Single(menu.options);
            Assert.Equal("High-explosive shell (x8)", option.Label);

            option.Chosen();
            var colonist = map.mapPawns.FreeColonistsSpawned.Single();
            Assert.IsType<JobDriver_LoadShellIntoDummy>(colonist.jobs.curDriver);
            // Two hundred ticks give the colonist time to walk, pick up and load.
            Tick(200);

            Assert.Null(colonist.jobs.curJob);
            Assert.Equal("Shell_HighExplosive", Holder.LoadedShellDef.defName);
            // One shell is taken from the five-stack, leaving four.
            Assert.Equal(4, Stack(4).stackCount);
            Assert.Equal("Loaded shell: High-explosive shell", Decoy.GetInspectString());
        }

        [Fact]
        public void LoadMenuLeavesOutForbiddenAndEmptyStacks()
        {
            // Forbidding the three-stack drops it from the count, leaving x5.
            Stack(3).SetForbidden(true);
            Assert.Equal("High-explosive shell (x5)", Command(0).options.Single().Label);

            Stack(5).stackCount = 0;
            // The menu from the line above is still open. Without clearing it, Command would
            // return it instead of null.
            Find.WindowStack.Windows.Clear();
            Assert.Null(Command(0));
            Assert.Equal(new[] { "No usable mortar shells on the map." }, Messages.Shown);
        }

        [Fact]
        public void NoHaulerMessageWhenNoColonistReachesAStack()
        {
            // Only the three-stack remains, and on this map no colonist can reach both it and the
            // decoy.
            Stack(5).Destroy();
            Command(0).options.Single().Chosen();
            Assert.Equal(new[] { "No colonist can reach both a shell and the decoy." }, Messages.Shown);
        }

        [Fact]
        public void TheColonistNearestAReachableStackIsSent()
        {
            var far = map.mapPawns.FreeColonistsSpawned.Single();
            // A second colonist is spawned at (7, 0, 1) and joins the player's faction so it
            // counts as a hauler. Only it should get the job.
            var near = (Pawn)GenSpawn.Spawn(ThingMaker.MakeThing(far.def), new IntVec3(7, 0, 1), map);
            near.SetFaction(Faction.OfPlayer);
            Command(0).options.Single().Chosen();
            Assert.NotNull(near.jobs.curJob);
            Assert.Null(far.jobs.curJob);
        }

        [Fact]
        public void LoadJobFailsWhenItsShellIsGone()
        {
            Command(0).options.Single().Chosen();
            // The colonist is already under way to the five-stack when that stack is destroyed, so
            // the job must end with nothing loaded.
            Tick(2);
            Stack(5).Destroy();
            Tick(200);
            Assert.Null(map.mapPawns.FreeColonistsSpawned.Single().jobs.curJob);
            Assert.False(Holder.Loaded);
        }

        [Fact]
        public void UnloadCommandDropsTheStackNextToTheDecoyAndEmptiesIt()
        {
            var shell = Stack(5).def;
            // Loading directly with a count of 2 bypasses the job. The dropped stack is then found
            // by that count.
            Holder.LoadShell(shell, 2);
            Command(1).options.Single().Chosen();

            Assert.False(Holder.Loaded);
            Assert.Equal("No shell loaded", Decoy.GetInspectString());
            Assert.True(Stack(2).Position.AdjacentTo8WayOrInside(Decoy.Position));
        }

        [Fact]
        public void LoadedDecoyDrawsItsBlastRingAndAnEmptyOneNone()
        {
            Decoy.DrawExtraSelectionOverlays();
            // An empty holder draws no ring at all.
            Assert.Empty(GenDraw.Rings);

            Holder.LoadShell(Stack(5).def, 1);
            Decoy.DrawExtraSelectionOverlays();
            var ring = Assert.Single(GenDraw.Rings);
            // A loaded holder draws one ring of radius 1.9 at the decoy, with a green channel of
            // 0.2.
            Assert.Equal(1.9f, ring.radius);
            Assert.Equal(Decoy.Position, ring.center);
            Assert.Equal(0.2f, ring.color.g);
        }

        [Fact]
        public void LoadedShellSurvivesSaveAndLoad()
        {
            Holder.LoadShell(Stack(5).def, 2);
            string file = Path.GetTempFileName();
            Scribe.SaveThing(Decoy, file);
            // The saved decoy is destroyed so that Decoy and Stack stay unambiguous once the copy
            // is spawned.
            Decoy.Destroy();

            var loaded = GenSpawn.Spawn(Scribe.LoadThing(file), new IntVec3(4, 0, 1), map).TryGetComp<CompShellHolder>();
            Assert.Equal("Shell_HighExplosive", loaded.LoadedShellDef.defName);
            loaded.UnloadShell();
            // Unloading the reloaded decoy yields a stack of 2, so the count was saved with the
            // def.
            Assert.Equal(2, Stack(2).stackCount);
        }
    }
}
