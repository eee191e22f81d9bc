/*
 * At game startup, applies every Harmony patch in this assembly under one fixed Harmony id.
 */
using HarmonyLib;
using RimWorld;
using Verse;
using Verse.AI;

namespace DecoyDummies
{
    [StaticConstructorOnStartup]
    public static class DecoyHarmonyInit
    {
        static DecoyHarmonyInit()
        {
            var harmony = new Harmony("DecoyDummies.Main");
            harmony.PatchAll();
        }
    }
}
