/*
 * Declares a mapping from one integer rating to another integer rating.
 */
namespace ALDENO.ExternalRatings.Abstractions
{
    public interface IRatingConverter
    {
        int Convert(int rating);
    }
}
