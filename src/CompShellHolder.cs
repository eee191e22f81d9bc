/*
 * Holds one kind of mortar shell with a count on a decoy and saves both fields with the game.
 * Loading sets the def and count, and unloading drops the stack near the decoy and clears the
 * fields. A decoy destroyed with the kill mode detonates its loaded shell through
 * DecoyShellUtility at its last cell, and a deconstructed one drops it there. The load menu
 * collects usable shells on the map grouped by def, and the chosen def is passed to
 * DecoyShellUtility, which orders a colonist job. The decoy's two commands open the load menu and
 * the unload confirmation.
 */
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;
namespace DecoyDummies
{
    public class CompShellHolder : ThingComp
    {
        private ThingDef loadedShellDef;
        private int loadedCount;

        public CompProperties_ShellHolder Props => (CompProperties_ShellHolder)props;
        /// <summary>
        /// A def paired with a zero count reads as empty, so Loaded depends on both fields, not on
        /// the def alone.
        /// </summary>
        public ThingDef LoadedShellDef => loadedCount > 0 ? loadedShellDef : null;
        public bool Loaded => LoadedShellDef != null;

        public override void PostExposeData()
        {
            base.PostExposeData();
            Scribe_Defs.Look(ref loadedShellDef, "loadedShellDef");
            Scribe_Values.Look(ref loadedCount, "loadedCount");
        }

        public void LoadShell(ThingDef shellDef, int count)
        {
            loadedShellDef = shellDef;
            // Negative counts are clamped to zero, which leaves the holder reading as unloaded.
            loadedCount = Mathf.Max(count, 0);
        }

        public void UnloadShell()
        {
            // Without a map there is nowhere to place the stack, so the shell stays loaded.
            if (!Loaded || parent.Map == null) return;
            var thing = ThingMaker.MakeThing(loadedShellDef);
            thing.stackCount = loadedCount;
            GenPlace.TryPlaceThing(thing, parent.Position, parent.Map, ThingPlaceMode.Near);
            loadedShellDef = null;
            loadedCount = 0;
        }

        public override void PostDestroy(DestroyMode mode, Map previousMap)
        {
            base.PostDestroy(mode, previousMap);
            // Only DestroyMode.KillFinalize detonates the shell; deconstruction drops the loaded
            // stack unexploded at the decoy's last cell.
            if (mode == DestroyMode.KillFinalize && Loaded && previousMap != null)
            {
                // PositionHeld supplies the decoy's last cell after destruction, and the decoy
                // itself is passed as the explosion instigator.
                DecoyShellUtility.DetonateShell(loadedShellDef, parent.PositionHeld, previousMap, parent);
            }
            else if (mode == DestroyMode.Deconstruct && Loaded && previousMap != null)
            {
                var thing = ThingMaker.MakeThing(loadedShellDef);
                thing.stackCount = loadedCount;
                GenPlace.TryPlaceThing(thing, parent.PositionHeld, previousMap, ThingPlaceMode.Near);
            }
        }

        public override IEnumerable<Gizmo> CompGetGizmosExtra()
        {
            foreach (var gizmo in base.CompGetGizmosExtra()) yield return gizmo;
            yield return new Command_Action { defaultLabel = "DecoyDummies_CommandLoadShell".Translate(), action = OpenLoadMenu };
            yield return new Command_Action { defaultLabel = "DecoyDummies_CommandUnloadShell".Translate(), action = OpenUnloadMenu };
        }

        public override string CompInspectStringExtra()
        {
            if (Loaded)
                return "DecoyDummies_ShellLoaded".Translate(loadedShellDef.LabelCap);
            return "DecoyDummies_ShellEmpty".Translate();
        }

        private void OpenLoadMenu()
        {
            Map map = parent.Map;
            if (map == null) return;

            Dictionary<ThingDef, List<Thing>> byDef = new Dictionary<ThingDef, List<Thing>>();
            // Keeps only compatible, unforbidden shells with a positive stack, grouped by def so
            // that each def gets one menu entry.
            foreach (var thing in map.listerThings.ThingsInGroup(ThingRequestGroup.HaulableEver))
            {
                if (!DecoyShellUtility.IsCompatibleShell(thing.def)) continue;
                if (thing.IsForbidden(Faction.OfPlayer)) continue;
                if (thing.stackCount <= 0) continue;
                if (!byDef.ContainsKey(thing.def)) byDef[thing.def] = new List<Thing>();
                byDef[thing.def].Add(thing);
            }

            // If no usable shell exists on the map, a rejection message is shown instead of an
            // empty menu.
            if (byDef.Count == 0)
            {
                Messages.Message("DecoyDummies_NoShellsAvailable".Translate(), parent, MessageTypeDefOf.RejectInput, historical: false);
                return;
            }

            List<FloatMenuOption> options = new List<FloatMenuOption>();
            // Entries are sorted by label, and each one shows the summed stack size; for example,
            // two stacks of 3 and 5 show x8.
            foreach (var kvp in byDef.OrderBy(x => x.Key.label))
            {
                var shellDef = kvp.Key;
                int total = kvp.Value.Sum(t => t.stackCount);
                string label = $"{shellDef.LabelCap} (x{total})";
                options.Add(new FloatMenuOption(label, delegate
                {
                    // Choosing an option does not load anything directly; it orders a colonist job
                    // for one shell of that def.
                    DecoyShellUtility.DesignateLoadShellByDef(parent, shellDef);
                }, shellDef, null));
            }
            Find.WindowStack.Add(new FloatMenu(options, "DecoyDummies_ChooseShell".Translate()));
        }

        private void OpenUnloadMenu()
        {
            // There is nothing to confirm when the holder is empty.
            if (!Loaded) return;
            List<FloatMenuOption> options = new List<FloatMenuOption>();
            string label = "DecoyDummies_ConfirmUnload".Translate(loadedShellDef.LabelCap);
            options.Add(new FloatMenuOption(label, delegate
            {
                UnloadShell();
            }));
            Find.WindowStack.Add(new FloatMenu(options));
        }
    }
}
