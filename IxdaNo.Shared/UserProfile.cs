/*
 * Maps a row of the profiles table through Postgrest attributes, with Id as the primary key.
 */
using Newtonsoft.Json;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace IxdaNo.Shared;

[Table("profiles")]
public class UserProfile : BaseModel
{
    [PrimaryKey("id")]
    public string? Id { get; set; }

    [Column("email")]
    public string? Email { get; set; }

    [Column("stripe_customer_id")]
    public string? StripeCustomerId { get; set; }

    [Column("subscription_status")]
    public string? SubscriptionStatus { get; set; }

    /// <summary>
    /// This also counts as an active subscription on its own: HasActiveSubscription is true when
    /// the status is exactly "active" or this end lies after DateTime.UtcNow. So a "canceled"
    /// status with a future end still counts.
    /// </summary>
    [Column("current_period_end")]
    public DateTime? CurrentPeriodEnd { get; set; }

    // Helpful calculated properties
    public bool HasActiveSubscription => SubscriptionStatus == "active" || (CurrentPeriodEnd.HasValue && CurrentPeriodEnd.Value > DateTime.UtcNow);
}
