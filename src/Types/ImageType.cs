/*
 * Image kinds; Avatar is the only member and the default.
 */
namespace ALDENO.Types
{
    public enum ImageType
    {
        Avatar
    }
}
