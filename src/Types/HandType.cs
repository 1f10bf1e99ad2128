/*
 * Two hand kinds; Main is zero and therefore the default.
 */
namespace ALDENO.Types;

public enum HandType
{
    Main,
    Weak,
}
