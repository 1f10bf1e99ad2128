/*
 * Intervals whose values are lengths in days, such as Monthly 30 and Yearly 365; Full is zero.
 */
namespace ALDENO.Types;

public enum TopInterval
{
    Full = 0,
    Daily = 1,
    Weekly = 7,
    Monthly = 30,
    Yearly = 365
}
