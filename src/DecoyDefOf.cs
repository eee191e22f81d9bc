/*
 * Binds the load-shell JobDef by field name through the game's DefOf mechanism.
 */
using Verse;
using RimWorld;

namespace DecoyDummies
{
    [DefOf]
    public static class DecoyDefOf
    {
        public static JobDef DecoyDummies_LoadShell;

        static DecoyDefOf()
        {
            DefOfHelper.EnsureInitializedInCtor(typeof(DecoyDefOf));
        }
    }
}
