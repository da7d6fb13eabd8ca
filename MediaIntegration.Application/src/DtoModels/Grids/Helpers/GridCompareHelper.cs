/*
 * Decides whether two grid trees match by walking from the grid through days, clock positions,
 * clocks and blocks down to each play block, applying the shared DtoIsEqualTo check at every
 * level. Only the grid and day overloads are public; the rest are reached by recursion. The first
 * mismatch returns false at once and ends the walk.
 */
using CommonUtils.Models.Helpers;

namespace MediaIntegration.Application.DtoModels.Grids.Helpers
{
    public static class GridCompareHelper
    {
        /// <summary>
        /// Child lists are matched by position, so the same days in another order count as a
        /// difference; GridDays must be non-null on both sides.
        /// </summary>
        public static bool CompareStampExtended(GridDto a, GridDto b)
        {
            if (!a.DtoIsEqualTo(b))
            {
                return false;
            }

            if (a.GridDays.Count != b.GridDays.Count)
            {
                return false;
            }

            for (var i = 0; i < a.GridDays.Count; i++)
            {
                if (!CompareStampExtended(a.GridDays[i], b.GridDays[i]))
                {
                    return false;
                }
            }

            return true;
        }

        public static bool CompareStampExtended(GridDayDto a, GridDayDto b)
        {
            if (!a.DtoIsEqualTo(b))
            {
                return false;
            }

            if (a.GridClockPos.Count != b.GridClockPos.Count)
            {
                return false;
            }

            for (var i = 0; i < a.GridClockPos.Count; i++)
            {
                if (!CompareStampExtended(a.GridClockPos[i], b.GridClockPos[i]))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// The position's clock is compared in full, so a clock used by several positions is
        /// checked again for each one.
        /// </summary>
        private static bool CompareStampExtended(GridClockPosDto a, GridClockPosDto b)
        {
            if (!a.DtoIsEqualTo(b))
            {
                return false;
            }

            return CompareStampExtended(a.GridClock, b.GridClock);
        }

        /// <summary>
        /// The clock's own GridClockPos list is not walked, so the recursion only moves down toward
        /// blocks and never returns to days.
        /// </summary>
        private static bool CompareStampExtended(GridClockDto a, GridClockDto b)
        {
            if (!a.DtoIsEqualTo(b))
            {
                return false;
            }

            if (a.GridBlocks.Count != b.GridBlocks.Count)
            {
                return false;
            }

            for (var i = 0; i < a.GridBlocks.Count; i++)
            {
                if (!CompareStampExtended(a.GridBlocks[i], b.GridBlocks[i]))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// The block's GridClock back-reference is skipped; only its play block is followed.
        /// </summary>
        private static bool CompareStampExtended(GridBlockDto a, GridBlockDto b)
        {
            if (!a.DtoIsEqualTo(b))
            {
                return false;
            }

            return CompareStampExtended(a.PlayBlock, b.PlayBlock);
        }

        /// <summary>
        /// Leaf of the walk: the play block's GridBlocks list is not compared.
        /// </summary>
        private static bool CompareStampExtended(PlayBlockDto a, PlayBlockDto b)
        {
            if (!a.DtoIsEqualTo(b))
            {
                return false;
            }

            return true;
        }
    }
}
