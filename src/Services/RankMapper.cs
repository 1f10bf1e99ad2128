/*
 * Maps a numeric rating to a rank by thresholds, then to a translated rank name; callers may
 * supply their own thresholds and naming function.
 */
using System;
using ALDENO.Translations;

namespace ALDENO.Services;

public class RankMapper
{
	/// <summary>
	/// Expression-bodied, so each read builds a fresh dictionary that a caller can change without
	/// affecting others.
	/// </summary>
	public static Dictionary<Rank, int> DefaultRanks => new()
	{
		{ Rank.Beginner, 0 },
		{ Rank.Grade5, 1000 },
		{ Rank.Grade4, 1200 },
		{ Rank.Grade3, 1400 },
		{ Rank.Grade2, 1600 },
		{ Rank.Grade1, 1800 },
		{ Rank.MasterCandidate, 2000 },
		{ Rank.Master, 2250 },
		{ Rank.InternationalMaster, 2500 },
	};

	public static string GetRatingDescription(int rating, Translation translation, Dictionary<Rank, int>? ranks = null, Func<Rank, Translation, string>? getRankDescription = null)
	{
		ranks ??= DefaultRanks;
		getRankDescription ??= DefaultRankDescription;
		var rank = GetRank(rating, ranks);
		return getRankDescription(rank, translation);
	}

	public static Rank GetRank(int rating, Dictionary<Rank, int> ranks)
	{
		// Picks the rank with the highest threshold at or below the rating. Example: 1750 reaches
		// thresholds up to 1600, so Grade2; exactly 2250 gives Master.
		return ranks.Where(r => r.Value <= rating).MaxBy(r => r.Value).Key;
	}

	/// <summary>
	/// Any rank outside the nine listed throws NotImplementedException.
	/// </summary>
	internal static string DefaultRankDescription(Rank rank, Translation translation) => rank switch
	{
		Rank.Beginner => translation.Rank_Beginner,
		Rank.Grade5 => translation.Rank_Grade5,
		Rank.Grade4 => translation.Rank_Grade4,
		Rank.Grade3 => translation.Rank_Grade3,
		Rank.Grade2 => translation.Rank_Grade2,
		Rank.Grade1 => translation.Rank_Grade1,
		Rank.MasterCandidate => translation.Rank_MasterCandidate,
		Rank.Master => translation.Rank_Master,
		Rank.InternationalMaster => translation.Rank_InternationalMaster,
		_ => throw new NotImplementedException(),
	};
}
