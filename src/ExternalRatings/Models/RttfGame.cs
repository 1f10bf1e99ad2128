/*
 * Parses derived values when a game is initialised: the Score init accessor splits an "a:b" string
 * into Score1 and Score2, and each player link's init accessor calls RttfTournaments.ParseUserLink
 * to fill that player's RttfId and hand type. These derived properties have private setters and
 * are filled only by those accessors. The copy constructor therefore copies them and the backing
 * fields directly, so `with` copies keep them without parsing again.
 */
using System;
using ALDENO.Types;

namespace ALDENO.ExternalRatings.Models;

/// <summary>
/// Представляет результат игры между двумя игроками в рамках одного турнира.
/// Описывает всю необходимую информацию: номера игроков в сквозной нумерации, их тип рук, счет партии и рейтинги игроков до и после игры.
/// </summary>
/// <param name="Score1">Счет первого игрока</param>
/// <param name="Score2">Счет второго игрока</param>
public record RttfGame : ExternalGame
{
    /// <summary>
    /// Keeps Score non-null when no score is given; Score1 and Score2 then stay null.
    /// </summary>
    public RttfGame()
       => _score = "";

    /// <summary>
    /// The base constructor copies the ExternalGame members; this one copies the parsed and private
    /// state on top of them.
    /// </summary>
    protected RttfGame(RttfGame original) : base(original)
    {
        Score1 = original.Score1;
        Score2 = original.Score2;
        _score = original._score;
        Player1HandType = original.Player1HandType;
        Player1RttfId = original.Player1RttfId;
        Player2HandType = original.Player2HandType;
        Player2RttfId = original.Player2RttfId;
        _player1Link = original._player1Link;
        _player2Link = original._player2Link;
        Player1OriginalRating = original.Player1OriginalRating;
        Player2OriginalRating = original.Player2OriginalRating;
        Player1Rating = original.Player1Rating;
        Player2Rating = original.Player2Rating;
    }

    public int? Score1 { get; private set; }
    public int? Score2 { get; private set; }

    private string _score;
    public override string Score
    {
        get => _score;
        // Only a string with exactly one colon is parsed, and each side is parsed on its own:
        // "3:1" sets 3 and 1, "3:x" sets only Score1, and "3:1:0" sets neither.
        init
        {
            _score = value;

            string[] scores = _score.Split(':');
            if (scores.Length != 2)
                return;

            if (int.TryParse(scores[0], out int score1)) Score1 = score1;
            if (int.TryParse(scores[1], out int score2)) Score2 = score2;
        }
    }

    public HandType Player1HandType { get; private set; }
    public int Player1RttfId { get; private set; }
    public HandType Player2HandType { get; private set; }
    public int Player2RttfId { get; private set; }

    private string _player1Link;
    public override string Player1Link
    {
        get => _player1Link;
        // Each assignment of the link parses it again and overwrites Player1RttfId and
        // Player1HandType.
        init
        {
            _player1Link = value;

            (int rttfId, HandType handType) result = RttfTournaments.ParseUserLink(_player1Link);
            Player1RttfId = result.rttfId;
            Player1HandType = result.handType;
        }
    }

    private string _player2Link;
    public override string Player2Link
    {
        get => _player2Link;
        // Same as Player1Link, for the second player's RttfId and hand type.
        init
        {
            _player2Link = value;

            (int rttfId, HandType handType) result = RttfTournaments.ParseUserLink(_player2Link);
            Player2RttfId = result.rttfId;
            Player2HandType = result.handType;
        }
    }

    public int Player1OriginalRating { get; init; }
    public int Player2OriginalRating { get; init; }
    public int Player1Rating { get; init; }
    public int Player2Rating { get; init; }

    /// <summary>
    /// A null score prints as empty text, giving for example "a vs b :".
    /// </summary>
    public override string ToString()
       => $"{Player1Link} vs {Player2Link} {Score1}:{Score2}";
}
