/*
 * Keeps one ushort path cost per map cell, painted around each spawned Building_DangerDecoy in the
 * map's colonist building list. The grid rebuilds lazily: SetDirty marks it stale, and the next
 * read of Grid or HasAnyDecoy zeroes and repaints it. The native array is allocated at map init
 * and disposed when the map is removed. Cost falls as distance from a decoy grows, and it halves
 * where the decoy is out of sight. Where fields overlap, each cell keeps the higher cost.
 */
using System;
using System.Linq;
using RimWorld;
using Unity.Collections;
using UnityEngine;
using Verse;
namespace DecoyDummies
{
    public class DangerFieldGrid : MapComponent
    {
        public const int FieldRadius = Building_DangerDecoy.AvoidRadius;
        /// <summary>
        /// Indexed by ceiling distance 1 to 7; index 0 is never read because distances are clamped
        /// to at least 1. The array length must stay FieldRadius + 1.
        /// </summary>
        private static readonly ushort[] CostByRadius = { 0, 9000, 4800, 2400, 1200, 800, 600, 300 };

        private NativeArray<ushort> grid;
        private bool hasAnyDecoy;
        private bool dirty = true;
        public DangerFieldCustomizer Customizer { get; private set; }

        public DangerFieldGrid(Map map) : base(map)
        {
            Customizer = new DangerFieldCustomizer(this);
        }

        public bool HasAnyDecoy
        {
            get
            {
                // Both public getters rebuild first, so callers always see a grid that matches the
                // decoys present at the time of reading.
                if (dirty) Rebuild();
                return hasAnyDecoy;
            }
        }

        public NativeArray<ushort> Grid
        {
            get
            {
                if (dirty) Rebuild();
                return grid;
            }
        }

        public void SetDirty()
        {
            dirty = true;
        }

        public override void FinalizeInit()
        {
            base.FinalizeInit();
            EnsureGridAllocated();
            dirty = true;
        }

        public override void MapRemoved()
        {
            base.MapRemoved();
            DisposeGrid();
        }

        private void EnsureGridAllocated()
        {
            int cells = map.cellIndices.NumGridCells;
            // An existing array is reused only when its size still matches the map's cell count.
            if (grid.IsCreated && grid.Length == cells) return;

            DisposeGrid();
            // A persistent native allocation is not garbage collected, so MapRemoved must dispose
            // it.
            grid = new NativeArray<ushort>(cells, Allocator.Persistent);
        }

        private void DisposeGrid()
        {
            if (grid.IsCreated) grid.Dispose();
        }

        private void Rebuild()
        {
            // The dirty flag is cleared before painting, so the getters called during a rebuild do
            // not start a second rebuild.
            dirty = false;
            hasAnyDecoy = false;
            EnsureGridAllocated();

            // Zeroing is required because painting keeps the maximum cost per cell, so stale
            // values would otherwise survive.
            for (int i = 0; i < grid.Length; i++) grid[i] = 0;

            var buildings = map.listerBuildings.allBuildingsColonist;
            for (int bi = 0; bi < buildings.Count; bi++)
            {
                if (buildings[bi] is Building_DangerDecoy decoy && decoy.Spawned)
                {
                    hasAnyDecoy = true;
                    PaintDecoy(decoy);
                }
            }
        }

        private void PaintDecoy(Building_DangerDecoy decoy)
        {
            IntVec3 center = decoy.Position;
            int countInRadius = GenRadial.NumCellsInRadius(FieldRadius);

            // Starting at step 1 skips RadialPattern[0], the decoy's own cell, which keeps cost 0.
            for (int step = 1; step < countInRadius; step++)
            {
                IntVec3 cell = center + GenRadial.RadialPattern[step];
                if (!cell.InBounds(map)) continue;
                if (!cell.WalkableByNormal(map)) continue;

                // Example: a cell at offset (2,1) is about 2.24 cells away, which rounds up to
                // step 3 and gives cost 2400, or 1200 without line of sight.
                int radiusStep = Mathf.CeilToInt(IntVec3Utility.DistanceTo(cell, center));
                if (radiusStep < 1) radiusStep = 1;
                if (radiusStep > FieldRadius) continue;

                ushort pathCost = CostByRadius[radiusStep];
                // The cost is halved when the line from the cell to the decoy is blocked.
                ushort wallPenalizedCost = GenSight.LineOfSight(cell, center, map, true) ? pathCost : (ushort)(pathCost / 2);

                int idx = map.cellIndices.CellToIndex(cell);
                // Overlapping decoys do not add together; each cell keeps the highest cost painted
                // on it.
                grid[idx] = Math.Max(grid[idx], wallPenalizedCost);
            }
        }

        /// <summary>
        /// Returns null for a null map instead of throwing.
        /// </summary>
        public static DangerFieldGrid GetFor(Map map)
        {
            if (map == null) return null;
            return map.GetComponent<DangerFieldGrid>();
        }
    }
}
