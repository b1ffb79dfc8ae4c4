/*
 * Holds a client record owned by a user through UserId, with the same sync fields as every other
 * ISyncableEntity type. Name is the only field that validation requires.
 */
using System.ComponentModel.DataAnnotations;

namespace IxdaNo.Shared;

public class Customer : ISyncableEntity
{
    public int Id { get; set; }
    public bool IsDeleted { get; set; }

    public string UserId { get; set; } = string.Empty; // Powiązanie z Supabase Auth
    /// <summary>
    /// Each new object gets its own Guid and the current UTC time as defaults.
    /// </summary>
    public Guid SyncId { get; set; } = Guid.NewGuid();
    public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;

    [Required(ErrorMessage = "Nazwa jest wymagana")]
    public string Name { get; set; } = string.Empty;
    public string Address { get; set; } = string.Empty;
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public string? Notes { get; set; }
}
