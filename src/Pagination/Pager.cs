/*
 * Builds the inline keyboard and page caption for a paged Telegram list. Row one holds first,
 * previous, next and last arrows. Row two holds up to eight numbered pages around the current one.
 * Every button's callback data is the given link plus an underscore and the page number.
 */
using System.Collections.Generic;
using Telegram.Bot.Types.ReplyMarkups;
using ALDENO.Translations;

namespace ALDENO.Pagination;

public static class Pager
{
    private const int MAX_BUTTONS_PER_LINE = 8;
    
    private const string PAGE_TEMPLATE = "{0}";
    private const string CURRENT_PAGE_TEMPLATE = "[ {0} ]";
    
    private const string FIRST_PAGE_TEMPLATE = "<<";
    private const string LAST_PAGE_TEMPLATE = ">>";
    private const string PREVIOUS_PAGE_TEMPLATE = "<";
    private const string NEXT_PAGE_TEMPLATE = ">";

    public static InlineKeyboardMarkup CreatePagination(PageInfo pageInfo, string link)
    {
        var navigationButtons = GetNavigationButtons(pageInfo, link);
        var pagesButtons = GetPagesButtons(pageInfo, link);

        // Both rows are empty exactly when there is at most one page, because the current page
        // then normalizes to 1. In that case the keyboard is omitted.
        if (navigationButtons.Count == 0 && pagesButtons.Count == 0)
        {
            return null;
        }

        return new InlineKeyboardMarkup(new[] { navigationButtons, pagesButtons });
    }

    public static string AppendNavigationInfo(Translation translation, string text, PageInfo pageInfo)
    {
        if (pageInfo.TotalPages > 1)
        {
            text += string.Format(translation.Pagination, pageInfo.CurrentPageNormalized, pageInfo.TotalPages);
        }

        return text;
    }

    private static List<InlineKeyboardButton> GetNavigationButtons(PageInfo pageInfo, string link)
    {
        var navigationButtons = new List<InlineKeyboardButton>();
        var currentPage = pageInfo.CurrentPageNormalized;

        // The back arrows appear only past page 1, and the forward arrows only before the last
        // page.
        if (currentPage > 1)
        {
            navigationButtons.Add(InlineKeyboardButton.WithCallbackData(FIRST_PAGE_TEMPLATE, GetPagedLink(link, 1)));
            navigationButtons.Add(InlineKeyboardButton.WithCallbackData(PREVIOUS_PAGE_TEMPLATE, GetPagedLink(link, currentPage - 1)));
        }

        if (currentPage < pageInfo.TotalPages)
        {
            navigationButtons.Add(InlineKeyboardButton.WithCallbackData(NEXT_PAGE_TEMPLATE, GetPagedLink(link, currentPage + 1)));
            navigationButtons.Add(InlineKeyboardButton.WithCallbackData(LAST_PAGE_TEMPLATE, GetPagedLink(link, pageInfo.TotalPages)));
        }

        return navigationButtons;
    }

    private static List<InlineKeyboardButton> GetPagesButtons(PageInfo pageInfo, string link)
    {
        var pagesButtons = new List<InlineKeyboardButton>();
        var totalPages = pageInfo.TotalPages;

        if (totalPages <= 1)
        {
            return pagesButtons;
        }

        var currentPage = pageInfo.CurrentPageNormalized;
        // The window opens four pages before the current one. It is pulled back so it ends at the
        // last page, then clamped to start at 1. With 20 pages, page 10 shows 6 to 13 and page 19
        // shows 13 to 20. With 5 pages, page 3 shows 1 to 5.
        var startPage = currentPage - (MAX_BUTTONS_PER_LINE / 2);
        startPage = startPage + MAX_BUTTONS_PER_LINE > totalPages ? totalPages - MAX_BUTTONS_PER_LINE + 1 : startPage;
        startPage = startPage < 1 ? 1 : startPage;
        var endPage = startPage + MAX_BUTTONS_PER_LINE - 1;
        endPage = endPage > totalPages ? totalPages : endPage;

        for (int i = startPage; i <= endPage; i++)
        {
            // The current page's label is bracketed, for example [ 3 ]; the others show the bare
            // number.
            string pageTitle = i == currentPage ? string.Format(CURRENT_PAGE_TEMPLATE, i) : string.Format(PAGE_TEMPLATE, i);
            pagesButtons.Add(InlineKeyboardButton.WithCallbackData(pageTitle, GetPagedLink(link, i)));
        }

        return pagesButtons;
    }

    private static string GetPagedLink(string link, int page)
    {
        // With link "games" and page 3 this gives "games_3".
        return $"{link}_{page}";
    }
}
