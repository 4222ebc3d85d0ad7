/*
 * Splits a sequence into fixed-width rows for an image grid, keeping input order; any remainder
 * forms a shorter last row.
 */
using System;
using System.Collections.Generic;

namespace obviVel.Core.ViewModels;

public static class QueueListImageGridLayout
{
    public static IReadOnlyList<IReadOnlyList<T>> BuildRows<T>(IEnumerable<T> items, int columns)
    {
        if (columns <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(columns));
        }

        var rows = new List<IReadOnlyList<T>>();
        var currentRow = new List<T>(columns);

        foreach (var item in items)
        {
            currentRow.Add(item);
            if (currentRow.Count == columns)
            {
                // ToArray copies the row before Clear reuses the buffer. For example, 7 items at 3
                // columns give rows of 3, 3 and 1.
                rows.Add(currentRow.ToArray());
                currentRow.Clear();
            }
        }

        if (currentRow.Count > 0)
        {
            rows.Add(currentRow.ToArray());
        }

        return rows;
    }
}
