/*
 * Reads two non-negative scores from text such as '3:1' or '3 1'. Weak-hand markers are stripped
 * first. Integer mode takes whole numbers only, and decimal mode takes halves written with a dot
 * or comma. Any failure gives false with both scores zero.
 */
using System.Globalization;
using Telegram.Bot.Types;

namespace ALDENO.Commands.Parsers;

public static class ScoreParser
{
    public static bool TryParseScore(Message message, bool onlyInt, out decimal score1, out decimal score2)
    {
        return TryParseScoreValue(message.Text, onlyInt, out score1, out score2);
    }

    public static bool TryParseScoreValue(string score, bool onlyInt, out decimal score1, out decimal score2)
    {
        // Weak-hand markers are removed anywhere in the text, not only at the start, before
        // splitting. A message without text is read as empty text, which is refused below.
        score = RemoveIndicators(score ?? string.Empty, Indicators.WeakHand);

        try
        {
            var split = score.Split(':');
            // A colon wins; without one, runs of spaces separate the parts, so '3  1' still gives
            // two. Only the first two parts are read.
            if (split.Length < 2) split = score.Split(' ').Where(p => !string.IsNullOrEmpty(p)).ToArray();

            if (onlyInt)
            {
                // int.Parse uses the current culture. A missing second part throws and lands in
                // the catch.
                score1 = int.Parse(split[0]);
                score2 = int.Parse(split[1]);
            }
            else
            {
                // Commas become dots and parsing is culture-invariant, so '2,5' reads as 2.5. That
                // passes the half-point check below (25 % 5 = 0), while 2.3 fails (23 % 5 = 3).
                score1 = decimal.Parse(split[0].Replace(',', '.'), CultureInfo.InvariantCulture);
                score2 = decimal.Parse(split[1].Replace(',', '.'), CultureInfo.InvariantCulture);

                // if there's a remainder when dividing score1 by 0.5
                if (((score1 * 10) % 5 != 0) || ((score2 * 10) % 5 != 0))
                {
                    score1 = 0;
                    score2 = 0;
                    return false;
                }
            }

            // Negative scores such as '-1:2' parse but are refused here.
            if (score1 >= 0 && score2 >= 0)
            {
                return true;
            }

            score1 = 0;
            score2 = 0;
            return false;
        }
        catch
        {
            score1 = 0;
            score2 = 0;
            return false;
        }
    }

    private static string RemoveIndicators(string score, List<string> indicators)
    {
        var result = score;

        foreach (var indicator in indicators)
        {
            result = result.Replace(indicator, string.Empty);
        }

        return result;
    }
}
