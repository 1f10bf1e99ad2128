/*
 * Holds one rating value together with the date it belongs to.
 */
namespace ALDENO.Types.ApiResponses;

public record RatingPoint(DateTime Date, int Rating)
{}
