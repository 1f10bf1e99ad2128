namespace ALDENO.Types.ApiResponses;

/// <summary>
/// Represents a chat from the top chat list.
/// </summary>
/// <param name="ChatId">Id of the chat described.</param>
/// <param name="ChatName">Name of the chat described. Will reflect current name of public chats; will be null for private chats.</param>
/// <param name="ChatLink">Public chat's link. Will be null for private chats.</param>
/// <param name="TotalPlayerGames">Total number of games the current player (queried from the backend) has played in the chat.</param>
/// <param name="TotalGames">Total number of games played in the chat.</param>
public record TopChats(int ChatId, string? ChatName, string? ChatLink, int TotalPlayerGames, int TotalGames, double? Distance)
{}
