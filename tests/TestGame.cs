/*
 * Starts the mod once per test run as the game does (host defs, the CombatExtended stand-in, then this mod folder), and builds
 * maps from text in the stand-in's map format.
 */
using System;
using System.IO;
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

        public static Map MapFrom(string file)
        {
            Find.Maps.Clear();
            return MapGenerator.GenerateMap(Path.Combine(ModFolder, file));
        }
    }
}
