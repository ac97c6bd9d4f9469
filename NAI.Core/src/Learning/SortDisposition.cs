/*
 * Two dispositions, AutoSort and NeedsReview. The zero default is AutoSort.
 */
namespace NAI.Core.Learning;

public enum SortDisposition
{
    AutoSort = 0,
    NeedsReview = 1,
}
