/*
 * Keeps ToolPanel entries in insertion order, with lookup and removal by Key through linear scans;
 * duplicate keys are allowed, and Find and Remove act only on the first match.
 */
using System.Collections.Generic;

internal sealed class NoticeEntryList
{
    private readonly List<ToolPanel> _entries = new List<ToolPanel>();

    public NoticeEntryList()
    {
    }

    public IReadOnlyList<ToolPanel> GetEntries()
    {
        // Returns the live list rather than a copy, so later changes show through.
        return _entries;
    }

    public void Add(ToolPanel item)
    {
        _entries.Add(item);
    }

    public ToolPanel Find(string key)
    {
        foreach (ToolPanel t in _entries)
        {
            if (t.Key == key)
            {
                return t;
            }
        }

        return null;
    }

    public bool Remove(string key)
    {
        for (int i = 0; i < _entries.Count; i++)
        {
            if (_entries[i].Key == key)
            {
                _entries.RemoveAt(i);
                return true;
            }
        }

        return false;
    }

    public void Clear()
    {
        _entries.Clear();
    }
}
