/*
 * A plain building whose only added member is the avoidance radius that DangerFieldGrid paints
 * around it.
 */
using Verse;
namespace DecoyDummies
{
    public class Building_DangerDecoy : Building
    {
        public const int AvoidRadius = 7;
    }
}
