/*
 * Starts the mod as the game does, on a map read from the text file given as the first argument
 * (the mod folder is the second, default the current folder), and prints what the start did.
 */
using System;
using System.Linq;
using HarmonyLib;
using Verse;

namespace DecoyDummies.Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            // Must run before the map is built, because the Map constructor creates one of each
            // MapComponent subclass found in the loaded assemblies. The mod's DangerFieldGrid is
            // on the map only if its assembly is already loaded.
            PlayDataLoader.LoadAllPlayData(args.Length > 1 ? args[1] : ".");
            Map map = MapGenerator.GenerateMap(args[0]);

            // Shows which methods the loading step left patched under the owner id
            // DecoyDummies.Main.
            foreach (var method in Harmony.GetAllPatchedMethods())
                if (Harmony.GetPatchInfo(method).Owners.Contains("DecoyDummies.Main"))
                    Console.WriteLine($"patched by DecoyDummies.Main: {method.DeclaringType.Name}.{method.Name}");
            // The DefOf field is read by reflection. If no def of that name was loaded, the field
            // is null and nothing prints after the equals sign.
            var defOf = GenTypes.GetTypeInAnyAssembly("DecoyDummies.DecoyDefOf");
            Console.WriteLine($"DecoyDefOf.DecoyDummies_LoadShell = {defOf.GetField("DecoyDummies_LoadShell").GetValue(null)}");

            foreach (var building in map.listerBuildings.allBuildingsColonist)
            {
                // Buildings that are not ThingWithComps print empty brackets.
                var comps = (building as ThingWithComps)?.AllComps.Select(c => c.GetType().Name) ?? Enumerable.Empty<string>();
                Console.WriteLine($"{building.def.defName} at {building.Position}: {building.GetType().Name} [{string.Join(", ", comps)}]");
            }

            var gridType = GenTypes.GetTypeInAnyAssembly("DecoyDummies.DangerFieldGrid");
            var grid = map.components.First(c => gridType.IsInstanceOfType(c));
            var costs = (Unity.Collections.NativeArray<ushort>)gridType.GetProperty("Grid").GetValue(grid);
            Console.WriteLine("DangerFieldGrid (path cost per cell, north at the top):");
            // Rows run from the highest z down, so the output has the same orientation as the map
            // file, with each cell's cost padded to five characters.
            for (int z = map.Size.z - 1; z >= 0; z--)
                Console.WriteLine(string.Join("", Enumerable.Range(0, map.Size.x)
                    .Select(x => costs[map.cellIndices.CellToIndex(new IntVec3(x, 0, z))].ToString().PadLeft(5))));
        }
    }
}
