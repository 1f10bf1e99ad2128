/*
 * Answers an inline query by awaiting the prepared search action's ShowInlineSearchResultsAsync
 * with InlineQuery. The constructor also builds a TopCommandData model from the injected
 * configuration.
 */
using ALDENO.Actions;
using ALDENO.Commands.Abstractions;
using ALDENO.Commands.Models;
using ALDENO.Configuration;

namespace ALDENO.Commands.Implementations;

public class SearchByNameCommand : AbstractCommand
{
    private readonly SearchAction _searchSR;

    public SearchByNameCommand(SearchAction _searchSR, AldenoConfiguration _aldenoConfiguration)
    {
        this._searchSR = _searchSR;
        Model = new(_aldenoConfiguration);
    }

    internal TopCommandData Model { get; set; }

    public async override Task ExecuteAsync(CancellationToken cancellationToken)
    {
        await InitializeAction<SearchAction>(_searchSR)
            .ShowInlineSearchResultsAsync(InlineQuery, cancellationToken);
    }
}
