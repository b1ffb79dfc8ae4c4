/*
 * Carries dashboard figures: the number for the current month, plus draft and expiring protocol
 * summaries. Each summary holds an id, the protocol number, the client and two dates.
 */
namespace IxdaNo.Shared;

public class DashboardDto
{
    public int ThisMonthCount { get; set; }
    public List<DashboardProtocolDto> Drafts { get; set; } = new();
    public List<DashboardProtocolDto> ExpiringProtocols { get; set; } = new();
}

public class DashboardProtocolDto
{
    public int Id { get; set; }
    public string ProtocolNumber { get; set; } = string.Empty;
    public string ClientName { get; set; } = string.Empty;
    public DateTime CreationDate { get; set; }
    public DateTime? NextExamDate { get; set; }
}
