/*
 * Five sort results: Pending, the zero default, plus Copied, Moved, Skipped and Failed.
 */
namespace NAI.Core.Sorting;

public enum SortOutcome
{
    Pending = 0,
    Copied = 1,
    Moved = 2,
    Skipped = 3,
    Failed = 4,
}
