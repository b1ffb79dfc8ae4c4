/*
 * Describes a user's measuring instrument. Model and serial number are required, and validity is
 * worked out from ValidationDate.
 */
using System.ComponentModel.DataAnnotations;

namespace IxdaNo.Shared;

public class Instrument : ISyncableEntity
{
    public int Id { get; set; }
    public bool IsDeleted { get; set; }

    public string UserId { get; set; } = string.Empty;
    public Guid SyncId { get; set; } = Guid.NewGuid();
    public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;

    [Required(ErrorMessage = "Model jest wymagany")]
    public string Model { get; set; } = string.Empty;

    [Required(ErrorMessage = "Numer seryjny jest wymagany")]
    public string SerialNumber { get; set; } = string.Empty;

    /// <summary>
    /// IsValid treats a missing date as valid; otherwise the date must be later than local
    /// DateTime.Now, so yesterday's date makes the instrument invalid.
    /// </summary>
    public DateTime? ValidationDate { get; set; }

    public bool IsValid => !ValidationDate.HasValue || ValidationDate.Value > DateTime.Now;
}
