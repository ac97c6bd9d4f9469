/*
 * Two sorting modes, Copy and Move. The zero default is Copy.
 */
namespace NAI.Core.Sorting;

public enum SortMode
{
    Copy = 0,
    Move = 1,
}
