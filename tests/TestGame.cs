/*
 * Starts the mod once per test run as the game does (host defs, the CombatExtended stand-in, then this mod folder), and builds
 * maps from text in the stand-in's map format.
 */
using System;
using System.IO;
using System.Linq;
using Verse;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DecoyDummies.Tests
{
    public static class TestGame
    {
        public static readonly string ModFolder = FindModFolder();

        static TestGame()
        {
            PlayDataLoader.LoadAllPlayData(Path.Combine(ModFolder, "stubs", "CombatExtended"), ModFolder);
        }

        private static string FindModFolder()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "About", "About.xml"))) dir = dir.Parent;
            return dir.FullName;
        }

        private const string Legend = "legend:\n# Wall\nA DecoyDummies_AggroDecoy\nW DecoyDummies_WealthDecoy\nN DecoyDummies_NoiseDecoy\n"
            + "B DecoyDummies_BugBaitDecoy\nD DecoyDummies_DangerDecoy\nc Human\nm Human hostile\ng Human hostile gun\nmap:\n";

        /// <summary>A map from rows of cells in the common legend above, the first row the north edge.</summary>
        public static Map Map(params string[] rows)
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, Legend + string.Join("\n", rows));
            return MapFrom(file);
        }

        public static ThingDef Def(string defName) => (ThingDef)PlayDataLoader.Named(defName, typeof(ThingDef));

        public static T Only<T>(this Map map) where T : Thing => map.listerThings.AllThings.OfType<T>().Single();

        public static Map MapFrom(string file)
        {
            Find.Maps.Clear();
            return MapGenerator.GenerateMap(Path.Combine(ModFolder, file));
        }
    }
}
