namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dialogs.SelectObjects;

/// <summary>
/// Pure window-selection arithmetic for the object list, free of UI types and side effects.
/// </summary>
public static class RowRangeSelection
{
    /// <summary>
    /// Resolves a user gesture against the current marked set and anchor.
    /// </summary>
    /// <param name="count">Number of rows; an anchor outside [0, count) is treated as none.</param>
    /// <param name="anchorIndex">Selection anchor, or -1 when there is none.</param>
    /// <param name="clickedIndex">Index of the row the gesture targeted.</param>
    /// <param name="extend">Shift: select the contiguous range anchor..clicked.</param>
    /// <param name="toggle">Ctrl: toggle the clicked row only, or keep the marked rows when extending.</param>
    /// <param name="currentMarked">Indices already marked.</param>
    public static (IReadOnlyList<int> Marked, int Anchor) Resolve(
        int count,
        int anchorIndex,
        int clickedIndex,
        bool extend,
        bool toggle,
        IReadOnlyCollection<int> currentMarked)
    {
        // A stale anchor, such as after the list shrank, falls through to a plain or ctrl click.
        bool anchorValid = anchorIndex >= 0 && anchorIndex < count;

        // Extended range adds to the marked set when ctrl was held, replaces otherwise.
        if (extend && anchorValid)
        {
            // Ordering the ends lets the range run either way; anchor 5 with click 2 marks 2, 3,
            // 4, 5.
            int first = Math.Min(anchorIndex, clickedIndex);
            int last = Math.Max(anchorIndex, clickedIndex);

            var set = toggle ? new SortedSet<int>(currentMarked) : new SortedSet<int>();
            for (int index = first; index <= last; index++)
            {
                set.Add(index);
            }

            // The anchor stays put on shift, so repeated shift clicks all range from the same row.
            return (set.ToList(), anchorIndex);
        }

        if (toggle)
        {
            var set = new SortedSet<int>(currentMarked);
            // Remove reports false when the row was not marked, so the one call both tests and
            // unmarks.
            if (!set.Remove(clickedIndex))
            {
                set.Add(clickedIndex);
            }

            return (set.ToList(), clickedIndex);
        }

        // A plain click replaces the marked set and moves the anchor to the clicked row.
        return (new[] { clickedIndex }, clickedIndex);
    }
}
