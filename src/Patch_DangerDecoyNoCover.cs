/*
 * Postfix on CoverUtility.BaseBlockChance(Thing) that forces the block chance to zero for any
 * Building_DangerDecoy, whatever the def would give.
 */
using HarmonyLib;
using Verse;

namespace DecoyDummies
{
    /// <summary>
    /// Danger decoys provide no cover.
    /// </summary>
    [HarmonyPatch(typeof(CoverUtility), "BaseBlockChance", new[] { typeof(Thing) })]
    public static class Patch_DangerDecoyNoCover
    {
        static void Postfix(Thing thing, ref float __result)
        {
            if (thing is Building_DangerDecoy)
                __result = 0f;
        }
    }
}
