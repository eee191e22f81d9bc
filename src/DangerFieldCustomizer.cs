/*
 * Adapter that exposes one DangerFieldGrid's ushort cell-offset array to the pathfinder through
 * IPathGridCustomizer.
 */
using Unity.Collections;
using Verse;
using Verse.AI;

namespace DecoyDummies
{
    /// <summary>
    /// Adapter: hands the per-map danger-field grid into the vanilla pathfinder.
    /// </summary>
    public class DangerFieldCustomizer : PathRequest.IPathGridCustomizer
    {
        private readonly DangerFieldGrid fieldGrid;

        public DangerFieldCustomizer(DangerFieldGrid fieldGrid)
        {
            this.fieldGrid = fieldGrid;
        }

        public NativeArray<ushort> GetOffsetGrid()
        {
            return fieldGrid.Grid;
        }

        /// <summary>
        /// Two customizers are equal only if they wrap the very same grid object; comparing by
        /// reference ignores any Equals override on the grid.
        /// </summary>
        public override bool Equals(object obj)
        {
            DangerFieldCustomizer c = obj as DangerFieldCustomizer;
            return c != null && fieldGrid == c.fieldGrid;
        }

        public override int GetHashCode()
        {
            // The hash comes from the grid so that it agrees with Equals.
            return fieldGrid.GetHashCode();
        }
    }
}
