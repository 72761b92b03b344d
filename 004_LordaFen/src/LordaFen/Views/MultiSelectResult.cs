/*
 * Multi-select choice: cancel, group then mark, or batch mark.
 */
namespace LordaFen.Views;

public enum MultiSelectResult
{
    Cancel,
    GroupThenMark,
    BatchMark
}
