namespace Hud.Api;

/// <summary>
/// Wire DTO of an open ticket.
/// </summary>
public sealed record TicketD(
    long TicketId,
    string Category,
    string Status,
    string OpenerName,
    string ClaimedByName,
    string CreatedAt,
    string ChannelId = "",
    string Scope = "",
    string ForwardedRole = "",
    string? StatusText = null,
    string? TopicName = null,
    string? TicketLabel = null
);
