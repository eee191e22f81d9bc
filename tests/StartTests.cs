/*
 * The mod's start as the game runs it: patches under the mod's id, the bound DefOf, the decoy defs
 * making their classes with their comp, and a map's DangerFieldGrid.
 */
using System.Linq;
using HarmonyLib;
using Verse;
using Xunit;

namespace DecoyDummies.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartAppliesPatchesBindsDefOfAndBuildsTheMap()
        {
            Map map = TestGame.MapFrom("example/decoys.map");

            // Every type in the mod's assembly carrying a HarmonyPatch attribute is counted. There
            // are nine.
            var patchClasses = typeof(DecoyHarmonyInit).Assembly.GetTypes()
                .Where(t => t.GetCustomAttributes(typeof(HarmonyPatch), false).Any()).ToList();
            Assert.Equal(9, patchClasses.Count);
            foreach (var patchClass in patchClasses)
            {
                // Merging the class's patch attributes gives the declaring type, name and argument
                // types of the patched game method.
                var info = HarmonyMethod.Merge(HarmonyMethodExtensions.GetFromType(patchClass));
                var target = AccessTools.DeclaredMethod(info.declaringType, info.methodName, info.argumentTypes);
                // Each target must list the mod's Harmony id among its patch owners.
                Assert.Contains("DecoyDummies.Main", Harmony.GetPatchInfo(target).Owners);
            }

            Assert.Equal(typeof(JobDriver_LoadShellIntoDummy), DecoyDefOf.DecoyDummies_LoadShell.driverClass);

            var decoys = map.listerBuildings.allBuildingsColonist;
            // The example map holds one decoy of each of the five classes, sorted by name to
            // compare.
            Assert.Equal(new[] { "Building_AggroDecoy", "Building_BugBaitDecoy", "Building_DangerDecoy", "Building_NoiseDecoy", "Building_WealthDecoy" },
                decoys.Select(b => b.GetType().Name).OrderBy(n => n));
            Assert.All(decoys.OfType<Building_DecoyBase>(), d => Assert.NotNull(d.TryGetComp<CompShellHolder>()));

            var danger = decoys.OfType<Building_DangerDecoy>().Single();
            var grid = DangerFieldGrid.GetFor(map);
            Assert.True(grid.HasAnyDecoy);
            // The grid is read at the cell just east of the danger decoy, through the map's cell
            // index.
            Assert.Equal(9000, grid.Grid[map.cellIndices.CellToIndex(danger.Position + new IntVec3(1, 0, 0))]);
        }
    }
}
