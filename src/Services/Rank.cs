/*
 * Enumerates ranks in ascending order of their underlying values, with Beginner as zero.
 */
namespace ALDENO.Services
{
    public enum Rank
    {
        Beginner,
        Grade5,
        Grade4,
        Grade3,
        Grade2,
        Grade1,
        MasterCandidate,
        Master,
        InternationalMaster,
    }
}
