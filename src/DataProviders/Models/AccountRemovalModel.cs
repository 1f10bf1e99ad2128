using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ALDENO.DataProviders.Models
{
    /// <summary>
    /// Represents a request to remove an account.
    /// </summary>
    [Table("AccountRemovals")]
    public class AccountRemovalModel
    {
        /// <summary>
        /// Gets or sets the unique identifier for the request.
        /// </summary>
        [Key]
        public int Id { get; set; }

        /// <summary>
        /// Gets or sets the email of the account.
        /// </summary>
        [Required, MaxLength(255)]
        public required string Email { get; set; }

        /// <summary>
        /// Gets or sets the reason for removal.
        /// </summary>
        public string? Reason { get; set; }

        /// <summary>
        /// Gets or sets the date and time when the request was created.
        /// </summary>
        [Required]
        public DateTime Created { get; set; }

        /// <summary>
        /// Gets or sets the date and time when the account removal was completed.
        /// </summary>
        public DateTime? Completed { get; set; }
    }
}
