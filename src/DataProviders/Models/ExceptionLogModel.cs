using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;

namespace ALDENO.DataProviders.Models
{
    /// <summary>
    /// Represents an exception log entry.
    /// </summary>
    [Table("ExceptionLog")]
    public class ExceptionLogModel
    {
        /// <summary>
        /// Gets or sets the unique identifier for this exception log entry.
        /// </summary>
        [Key]
        public int Id { get; set; }

        /// <summary>
        /// Gets or sets the unique identifier for the player associated with this exception.
        /// </summary>
        public int? PlayerId { get; set; }

        /// <summary>
        /// Gets or sets the associated <see cref="PlayerModel"/>.
        /// </summary>
        [ForeignKey(nameof(PlayerId))]
        public PlayerModel? Player { get; set; }

        /// <summary>
        /// Gets or sets the exception message.
        /// </summary>
        [Required]
        public required string Message { get; set; }

        /// <summary>
        /// Gets or sets the stack trace of the exception.
        /// </summary>
        public string? StackTrace { get; set; }

        /// <summary>
        /// Gets or sets HTTP user agent information.
        /// </summary>
        [MaxLength(512)]
        public string? DeviceInfo { get; set; }

        /// <summary>
        /// Gets or sets application platform name.
        /// </summary>
        [Required, MaxLength(20)]
        public required string AppVersion { get; set; }

        /// <summary>
        /// Gets or sets application name version.
        /// </summary>
        [Required, MaxLength(20)]
        public required string Version { get; set; }

        /// <summary>
        /// Gets or sets any additional information related to the exception.
        /// </summary>
        public Dictionary<string, object>? AdditionalInfo { get; set; }

        /// <summary>
        /// Gets or sets the timestamp when this exception log entry was created.
        /// </summary>
        [Required]
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    }
}
