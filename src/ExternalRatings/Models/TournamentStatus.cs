namespace ALDENO.ExternalRatings.Models
{
    /// <summary>
    /// Completed is the first member and so the default value.
    /// </summary>
    public enum TournamentStatus
    {
        /// <summary>
        /// Турнир закончен, спарринги будут изменяться редко
        /// </summary>
        Completed,
        /// <summary>
        /// Турнир в процессе
        /// </summary>
        NotFinished
    }
}
