/*
 * Maps an RTTF rating onto another scale with a three-piece linear formula.
 */
using ALDENO.ExternalRatings.Abstractions;

namespace ALDENO.ExternalRatings
{
    public class RttfRatingConverter : IRatingConverter
    {
        /// <summary>
        /// https://rttf.ru/about/ratingmth
        /// </summary>
        public int Convert(int rating)
        {
            // For example, 500 gives 1700, 600 gives 1850, and 800 gives 2062, because the cast
            // truncates 2062.5.
            return rating <= 550 
                ? 2 * rating + 700
                : rating <= 750
                    ? rating + 1_250
                    : (int) (1.25 * rating + 1_062.5);
        }
    }
}
