/*
 * Decoy buildings that present themselves to enemy target searches as attack targets, stay a
 * threat only while spawned, and never aim at anything. The base values are priority factor 2 and
 * melee attract radius 8; the wealth and noise decoys raise these to 3 and 24. When a decoy is
 * selected, it draws a red ring showing the blast radius of any loaded shell, read through
 * CompShellHolder and DecoyShellUtility.
 */
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;
namespace DecoyDummies
{
    public abstract class Building_DecoyBase : Building, IAttackTarget, ILoadReferenceable
    {
        private static readonly Color ExplosionRadiusColor = new Color(1f, 0.2f, 0.2f, 0.65f);

        Thing IAttackTarget.Thing => this;
        public LocalTargetInfo TargetCurrentlyAimingAt => LocalTargetInfo.Invalid;

        public virtual float TargetPriorityFactor => 2f;
        public virtual float MeleeAttractRadius => 8f;
        /// <summary>
        /// Once the decoy is despawned, searchers stop treating it as a threat.
        /// </summary>
        public bool ThreatDisabled(IAttackTargetSearcher disabledFor) => !Spawned;

        public override void DrawExtraSelectionOverlays()
        {
            base.DrawExtraSelectionOverlays();
            DrawLoadedShellRadius();
        }

        private void DrawLoadedShellRadius()
        {
            var comp = this.TryGetComp<CompShellHolder>();
            if (comp == null || !comp.Loaded) return;
            float radius = DecoyShellUtility.GetExplosionRadius(comp.LoadedShellDef);
            // A zero radius means no explosive data was found for the shell, so no ring is drawn.
            if (radius <= 0f) return;
            GenDraw.DrawRadiusRing(Position, radius, ExplosionRadiusColor);
        }
    }

    public class Building_AggroDecoy : Building_DecoyBase { }

    public class Building_WealthDecoy : Building_DecoyBase
    {
        public override float TargetPriorityFactor => 3f;
        public override float MeleeAttractRadius => 24f;
    }

    public class Building_NoiseDecoy : Building_DecoyBase
    {
        public override float TargetPriorityFactor => 3f;
        public override float MeleeAttractRadius => 24f;
    }

    public class Building_BugBaitDecoy : Building_DecoyBase
    {
    }
}
