/*
 * Paging state for a list, from which the page count, a clamped current page and the start offset
 * are derived.
 */
using ALDENO.Configuration;

namespace ALDENO.Pagination;

public record PageInfo
{
    public int CurrentPage { get; set; } = 1;

    public int CurrentPageNormalized {
        get {
            var pageNormalized = CurrentPage > TotalPages ? TotalPages : CurrentPage;
            pageNormalized = pageNormalized < 1 ? 1 : pageNormalized;

            return pageNormalized;
        }
    }
    
    public int PageSize { get; init; } = AldenoConfiguration.PageSize;

    public int TotalItems { get; set; }

    /// <summary>
    /// Rounds up: 21 items with a page size of 10 give 3 pages, and 0 items give 0.
    /// </summary>
    public int TotalPages => (int)Math.Ceiling(TotalItems / (decimal)PageSize);
    
    public int StartIndex => (CurrentPage - 1) * PageSize;
}
