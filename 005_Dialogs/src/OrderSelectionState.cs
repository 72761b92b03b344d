/*
 * Holds a selection of order lines: the chosen line models, their id strings and an include-locked
 * flag. Each setter stores the reference it is given without copying, so later changes to a passed
 * list show through the matching getter.
 */
using System.Collections.Generic;
using DrareriaShared.UI.Models;

internal sealed class OrderSelectionState
{
    private List<OrderLineModel> _selectedLines;
    private List<string> _selectedIds;
    private bool _includeLocked;

    internal List<OrderLineModel> GetSelectedLines()
    {
        return _selectedLines;
    }

    /// <summary>
    /// This overload takes line models and fills the list that GetSelectedLines returns, not the id
    /// list.
    /// </summary>
    internal void SetSelectedIds(List<OrderLineModel> lines)
    {
        _selectedLines = lines;
    }

    internal List<string> GetSelectedIds()
    {
        return _selectedIds;
    }

    internal void SetSelectedIds(List<string> ids)
    {
        _selectedIds = ids;
    }

    internal bool GetIncludeLocked()
    {
        return _includeLocked;
    }

    internal void SetIncludeLocked(bool includeLocked)
    {
        _includeLocked = includeLocked;
    }
}
