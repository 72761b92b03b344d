/*
 * Spreads a requested amount across selectable lines and reports how much of that amount is
 * covered. When enabled and in manual mode, a typed amount is poured into the selected lines
 * oldest first, each capped at its Balance, and may pull in more lines until their balances cover
 * it. Every public change ends in RecalculateTotals, which clamps and sums the selected lines and
 * then derives the fulfilled, target, over-allocated and hint state that callers read. The tracker
 * shares its line list with the caller and edits those lines in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;

internal sealed class AllocationTracker<T> where T : class, IAllocationLine
{
    /// <summary>
    /// The caller's list itself is kept, not a copy, so lines changed outside are seen at the next
    /// recalculation.
    /// </summary>
    private readonly IList<T> _items;
    /// <summary>
    /// A null value means no amount was entered, which RecalculateTotals turns into a hint and an
    /// unfulfilled state while in manual mode.
    /// </summary>
    private decimal? _manualAmount;
    /// <summary>
    /// Source-first ordering applies only when both this flag and _sourceOnly are set; see
    /// GetAllocationOrder.
    /// </summary>
    private bool _sourceFirst;
    private bool _sourceOnly;
    /// <summary>
    /// Only read to choose between two hint suffixes when over-allocated.
    /// </summary>
    private int _pendingCount;
    private bool _manualMode;
    private bool _fulfilled;
    private bool _overAllocated;
    private decimal _totalAllocated;
    private decimal _targetAmount;
    private string _hint;
    /// <summary>
    /// Starts enabled; while disabled, nothing is distributed and whatever is selected counts as
    /// the target.
    /// </summary>
    private bool _enabled = true;

    public AllocationTracker(IList<T> items)
    {
        if (items == null)
        {
            throw new ArgumentNullException(ResourceStrings.fqv(-1226117045));
        }
        _items = items;
    }

    public bool IsSourceFirst()
    {
        return _sourceFirst;
    }

    public void SetSourceFirst(bool value)
    {
        _sourceFirst = value;
    }

    public bool IsSourceOnly()
    {
        return _sourceOnly;
    }

    public void SetSourceOnly(bool value)
    {
        _sourceOnly = value;
    }

    public int GetPendingCount()
    {
        return _pendingCount;
    }

    public void SetPendingCount(int value)
    {
        _pendingCount = value;
    }

    public bool IsEnabled()
    {
        return _enabled;
    }

    private void SetEnabledFlag(bool value)
    {
        _enabled = value;
    }

    public bool IsManualMode()
    {
        return _manualMode;
    }

    private void SetManualMode(bool value)
    {
        _manualMode = value;
    }

    public bool IsFulfilled()
    {
        return _fulfilled;
    }

    private void SetFulfilled(bool value)
    {
        _fulfilled = value;
    }

    public bool IsOverAllocated()
    {
        return _overAllocated;
    }

    private void SetOverAllocated(bool value)
    {
        _overAllocated = value;
    }

    public decimal GetTotalAllocated()
    {
        return _totalAllocated;
    }

    private void SetTotalAllocated(decimal value)
    {
        _totalAllocated = value;
    }

    public decimal GetTargetAmount()
    {
        return _targetAmount;
    }

    private void SetTargetAmount(decimal value)
    {
        _targetAmount = value;
    }

    public string Hint
    {
        get { return _hint; }
        private set { _hint = value; }
    }

    /// <summary>
    /// Enters manual mode and redistributes with auto-selection, so more lines may be selected to
    /// cover the amount; when disabled, this only recalculates.
    /// </summary>
    public void SetManualAmount(decimal? amount)
    {
        if (!IsEnabled())
        {
            RecalculateTotals();
            return;
        }
        SetManualMode(true);
        _manualAmount = amount;
        Distribute(true);
        RecalculateTotals();
    }

    /// <summary>
    /// Unlike SetManualAmount, this leaves the manual-mode flag as it is, so outside manual mode
    /// lines are redistributed but the target still equals the allocated total.
    /// </summary>
    public void UpdateManualAmount(decimal? amount)
    {
        if (!IsEnabled())
        {
            RecalculateTotals();
            return;
        }
        _manualAmount = amount;
        Distribute(true);
        RecalculateTotals();
    }

    /// <summary>
    /// Passing the current state only recalculates. Enabling turns the selected total into the
    /// manual amount, e.g. lines holding 40 and 60 give 100, and re-spreads it oldest first without
    /// selecting more lines; disabling drops the manual amount.
    /// </summary>
    public void SetEnabled(bool enabled)
    {
        if (IsEnabled() == enabled)
        {
            RecalculateTotals();
            return;
        }
        SetEnabledFlag(enabled);
        if (enabled)
        {
            decimal selectedTotal = _items.Where(x => x.IsSelected).Sum(x => x.AllocatedAmount);
            SetManualMode(true);
            _manualAmount = selectedTotal;
            Distribute(false);
        }
        else
        {
            SetManualMode(false);
            _manualAmount = null;
        }
        RecalculateTotals();
    }

    /// <summary>
    /// Keeps the stored manual amount, unlike ResetManualAmount, which also clears it.
    /// </summary>
    public void ExitManualMode()
    {
        SetManualMode(false);
        RecalculateTotals();
    }

    public void ResetManualAmount()
    {
        SetManualMode(false);
        _manualAmount = null;
        RecalculateTotals();
    }

    /// <summary>
    /// Re-spreads the existing manual amount over the current selection without auto-selecting more
    /// lines; outside manual mode amounts are only clamped.
    /// </summary>
    public void RefreshAllocations()
    {
        if (IsEnabled() && IsManualMode())
        {
            Distribute(false);
        }
        RecalculateTotals();
    }

    /// <summary>
    /// Lines whose CanToggle is false keep their selection.
    /// </summary>
    public void SetAllSelected(bool selected)
    {
        foreach (T item in _items)
        {
            if (item.CanToggle)
            {
                item.IsSelected = selected;
            }
        }
        RefreshAllocations();
    }

    /// <summary>
    /// Order matters: totals come from clamped amounts first, then target and flags, then the hint,
    /// which reads IsOverAllocated as set just before.
    /// </summary>
    public void RecalculateTotals()
    {
        decimal total = 0m;
        decimal target;
        bool hasTarget;
        string hint;
        foreach (T item in _items.Where(x => x.IsSelected))
        {
            // Each selected amount is kept between 0 and its Balance; unselected lines are neither
            // clamped nor counted.
            item.AllocatedAmount = Clamp(item.AllocatedAmount, item.Balance);
            total += item.AllocatedAmount;
        }
        SetTotalAllocated(total);

        // When disabled the selection is its own target, so the state is fulfilled and not
        // over-allocated.
        if (!IsEnabled())
        {
            SetManualMode(false);
            SetFulfilled(true);
            SetTargetAmount(total);
            SetOverAllocated(false);
            Hint = null;
            return;
        }

        if (IsManualMode())
        {
            hasTarget = _manualAmount.HasValue;
            target = _manualAmount.GetValueOrDefault();
        }
        else
        {
            hasTarget = true;
            target = total;
        }

        SetFulfilled(hasTarget);
        SetTargetAmount(target);
        // Set when the manual target exceeds what the selected lines hold, e.g. a target of 300
        // over balances 100 and 80 leaves a total of 180.
        SetOverAllocated(IsManualMode() && hasTarget && target > total);

        hint = null;
        // Checked in order: no amount, then a zero or negative amount, then a shortfall; only the
        // first that applies becomes the hint.
        if (IsManualMode() && !hasTarget)
        {
            hint = ResourceStrings.fqv(-1226117056);
        }
        else if (IsManualMode() && target <= 0m)
        {
            hint = ResourceStrings.fqv(-1226117013);
        }
        else if (IsOverAllocated())
        {
            // The shortfall is target minus total, 120 in the example above; the suffix depends on
            // whether the pending count is above zero.
            hint = string.Format(ResourceStrings.fqv(-1226116718), target - total);
            hint += GetPendingCount() > 0 ? ResourceStrings.fqv(-1226116648) : ResourceStrings.fqv(-1226116697);
        }
        Hint = hint;
    }

    /// <summary>
    /// Zeroes every selected line before filling; a missing or non-positive amount leaves them all
    /// at 0.
    /// </summary>
    private void Distribute(bool autoSelect)
    {
        decimal remaining;
        decimal target = _manualAmount.GetValueOrDefault();
        decimal share;
        bool hasAmount = _manualAmount.HasValue && _manualAmount.Value > 0m;

        foreach (T item in _items.Where(x => x.IsSelected))
        {
            item.AllocatedAmount = 0m;
        }

        if (!hasAmount)
        {
            return;
        }

        if (autoSelect)
        {
            EnsureSelectionCovers(target);
        }

        remaining = target;
        // Greedy fill: a target of 150 over balances 100 (oldest) and 80 gives 100 then 50, and
        // the loop stops once nothing remains.
        foreach (T item in GetAllocationOrder())
        {
            if (remaining <= 0m)
            {
                return;
            }
            share = Math.Min(remaining, item.Balance);
            item.AllocatedAmount = share;
            remaining -= share;
        }
    }

    /// <summary>
    /// Adds unselected, toggleable lines oldest first until the selected balances reach the target;
    /// if still short after all are added, the gap later shows as over-allocation.
    /// </summary>
    private void EnsureSelectionCovers(decimal target)
    {
        decimal covered = _items.Where(x => x.IsSelected).Sum(x => x.Balance);
        if (target <= covered)
        {
            return;
        }

        foreach (T item in _items.Where(x => !x.IsSelected && x.CanToggle).OrderBy(x => x.CreatedAt))
        {
            covered += item.Balance;
            item.IsSelected = true;
            if (target <= covered)
            {
                return;
            }
        }
    }

    private IEnumerable<T> GetAllocationOrder()
    {
        IEnumerable<T> selected = _items.Where(x => x.IsSelected);
        // With both source flags set, only the first selected source-order line goes in front;
        // further source-order lines are not yielded and so receive nothing.
        if (IsSourceFirst() && IsSourceOnly())
        {
            T source = selected.FirstOrDefault(x => x.IsSourceOrder);
            if (source != null)
            {
                yield return source;
            }

            foreach (T item in selected.Where(x => !x.IsSourceOrder).OrderBy(x => x.CreatedAt))
            {
                yield return item;
            }
        }
        else
        {
            foreach (T item in selected.OrderBy(x => x.CreatedAt))
            {
                yield return item;
            }
        }
    }

    /// <summary>
    /// For example, 120 against a balance of 100 becomes 100, and -5 becomes 0.
    /// </summary>
    private static decimal Clamp(decimal amount, decimal balance)
    {
        if (amount < 0m)
        {
            return 0m;
        }
        if (amount > balance)
        {
            return balance;
        }
        return amount;
    }
}
