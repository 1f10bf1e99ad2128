using ALDENO.Commands.Parsers;
using ALDENO.Configuration;
using ALDENO.Services;
using ALDENO.Translations;
using ALDENO.Types;

namespace ALDENO.Core;

/// <summary>
/// What distinguishes one bot from another: its username, its rating and the settings it runs with.
/// </summary>
public class BotSettings(AldenoConfiguration configuration, BotType type)
{
    public AldenoConfiguration Configuration { get; } = configuration;
    public BotType Type { get; } = type;
    /// <summary>The bot's Telegram username, as in /command@name.</summary>
    public string Name => Type.ToString();
    public HandType DefaultRatingType => HandType.Main;
    /// <summary>Table-tennis scores are counts of sets.</summary>
    public bool OnlyIntScoreAllowed => true;
    public HashSet<HandType> RatingSet { get; } = [HandType.Main, HandType.Weak];
    public IDictionary<HandType, List<string>> RatingTypeMapping => RatingTypeMappings.TT;
    public Dictionary<Rank, int> RankRatingMap => RankMapper.DefaultRanks;
    public Func<Rank, Translation, string> GetRankDescription => RankMapper.DefaultRankDescription;
    public int WinsDivider => 5;

    public string RatingName(Translation translation) => translation.Rating_name_TT;
    public string BotFullName(Translation translation) => translation.Bot_name_TT;
}
