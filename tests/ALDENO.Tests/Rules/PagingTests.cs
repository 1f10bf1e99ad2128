/*
 * Checks the pagination keyboard, PageInfo's clamped values and callback-link parsing with worked
 * page numbers.
 */
using ALDENO.Helpers;
using ALDENO.Pagination;
using ALDENO.Types;

namespace ALDENO.Tests.Rules;

public class PagingTests
{
    [Fact]
    public void PageWindowStaysInsideThePages()
    {
        // 200 items at 10 a page give 20 pages, with page 19 current.
        var keyboard = Pager.CreatePagination(new PageInfo { PageSize = 10, TotalItems = 200, CurrentPage = 19 }, "games");

        var rows = keyboard.InlineKeyboard.Select(r => r.Select(b => b.CallbackData).ToList()).ToList();
        // The navigation row holds first, previous, and two buttons to 20, since the page after 19
        // is also the last.
        Assert.Equal(["games_1", "games_18", "games_20", "games_20"], rows[0]);
        // The eight page numbers end at 20, so the window never runs past the last page.
        Assert.Equal(Enumerable.Range(13, 8).Select(p => $"games_{p}"), rows[1]);
        Assert.Contains(keyboard.InlineKeyboard.Last(), b => b.Text == "[ 19 ]");
    }

    [Fact]
    public void SinglePageHasNoKeyboardAndPagesClamp()
    {
        // 10 items fit in one page, so no keyboard is made.
        Assert.Null(Pager.CreatePagination(new PageInfo { PageSize = 10, TotalItems = 10 }, "games"));

        var page = new PageInfo { PageSize = 10, TotalItems = 21, CurrentPage = 9 };
        // 21 items give 3 pages, and page 9 clamps to 3; StartIndex 80 is (9 − 1) × 10 from the
        // unclamped page.
        Assert.Equal((3, 3, 80), (page.TotalPages, page.CurrentPageNormalized, page.StartIndex));
    }

    [Fact]
    public void CallbackLinksParse()
    {
        Assert.True(Helper.TryParseCallbackLink("getPagedTop_3", "getPagedTop", out int page));
        Assert.Equal(3, page);
        Assert.True(Helper.TryParseCallbackLink("EditTopInterval_Weekly", "EditTopInterval", out TopInterval interval));
        Assert.Equal(TopInterval.Weekly, interval);
        Assert.False(Helper.TryParseCallbackLink("getPagedTop_x", "getPagedTop", out int _));
        // An extra underscore segment fails even when the target type is string.
        Assert.False(Helper.TryParseCallbackLink("getPagedTop_1_2", "getPagedTop", out string? _));
        Assert.False(Helper.TryParseCallbackLink("other_1", "getPagedTop", out int _));
    }
}
