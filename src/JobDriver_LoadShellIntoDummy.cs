/*
 * Drives a pawn through fetching a shell, carrying it to a dummy, waiting one second, and then
 * recording the shell's def in the dummy's CompShellHolder and destroying the carried item. Both
 * targets are reserved before any toil runs. The toils then run in order: walk to the shell, pick
 * it up, walk to the dummy, wait with a progress bar, finalize. The job fails if either target is
 * destroyed or null, or if the shell becomes forbidden.
 */
using RimWorld;
using Verse;
using Verse.AI;

namespace DecoyDummies
{
    public class JobDriver_LoadShellIntoDummy : JobDriver
    {
        private const int LoadDuration = 60; // 1 second

        private Thing Shell => job.GetTarget(TargetIndex.A).Thing;
        private Thing Dummy => job.GetTarget(TargetIndex.B).Thing;

        public override bool TryMakePreToilReservations(bool errorOnFailed)
        {
            // The shell reservation claims a stack count of 1, and the dummy is claimed whole
            // (-1). The && stops the dummy from being reserved when the shell reservation fails,
            // and the job then does not start.
            return pawn.Reserve(Shell, job, 1, 1, null, errorOnFailed)
                && pawn.Reserve(Dummy, job, 1, -1, null, errorOnFailed);
        }

        protected override System.Collections.Generic.IEnumerable<Toil> MakeNewToils()
        {
            this.FailOnDestroyedOrNull(TargetIndex.A);
            this.FailOnDestroyedOrNull(TargetIndex.B);
            this.FailOnForbidden(TargetIndex.A);

            // Go to shell
            yield return Toils_Goto.GotoThing(TargetIndex.A, PathEndMode.ClosestTouch)
                .FailOnSomeonePhysicallyInteracting(TargetIndex.A);

            // Pick up shell
            yield return Toils_Haul.StartCarryThing(TargetIndex.A, false, true, false, true);

            // Go to dummy
            yield return Toils_Goto.GotoThing(TargetIndex.B, PathEndMode.Touch);

            // Load
            Toil loadToil = ToilMaker.MakeToil("LoadShell");
            loadToil.initAction = delegate
            {
                // StopDead halts any leftover movement so the pawn stands still for the whole
                // delay.
                pawn.pather.StopDead();
            };
            loadToil.defaultCompleteMode = ToilCompleteMode.Delay;
            loadToil.defaultDuration = LoadDuration;
            // The progress bar is drawn over the dummy, not the shell.
            loadToil.WithProgressBarToilDelay(TargetIndex.B);
            yield return loadToil;

            // Finalize
            Toil finalizeToil = ToilMaker.MakeToil("FinalizeLoad");
            finalizeToil.initAction = delegate
            {
                Thing carried = pawn.carryTracker.CarriedThing;
                // If the pawn lost the shell on the way, nothing is loaded and nothing is
                // destroyed.
                if (carried == null) return;

                CompShellHolder comp = Dummy.TryGetComp<CompShellHolder>();
                // Without the comp, the job ends with the shell still carried.
                if (comp == null) return;

                // One shell of the carried def is recorded, then the carried thing is removed from
                // the world.
                comp.LoadShell(carried.def, 1);
                pawn.carryTracker.DestroyCarriedThing();
            };
            finalizeToil.defaultCompleteMode = ToilCompleteMode.Instant;
            yield return finalizeToil;
        }
    }
}
