using System.Net.Http;
using System.Text.Json;

#nullable enable
namespace Hud.Api;

/// <summary>Eine Nachricht im Verlauf eines Support-Tickets.</summary>
public sealed record TicketNachricht(long Id, string AuthorType, string AuthorName, string Body, string CreatedAt);

public sealed record SupportData(IReadOnlyList<TicketD> Tickets, IReadOnlyList<TicketD> Staff, string Rank, bool Loaded)
{
    public static readonly SupportData Empty = new(Array.Empty<TicketD>(), Array.Empty<TicketD>(), "", false);
}

/// <summary>
/// Support-Status des Spielers: eigene Tickets ("me/support/tickets") plus - bei
/// Staff-Rang - die Tickets des Teams. Tick alle 3 s: bei offenem Support-Panel der geöffnete Verlauf;
/// die Listen alle 30 s, bei offenem Panel alle 15 s.
/// </summary>
public sealed class SupportService : PeriodicService
{
    public volatile bool PanelOffen;

    private volatile SupportData _state = SupportData.Empty;
    private volatile IReadOnlyList<TicketNachricht> _verlauf = Array.Empty<TicketNachricht>();
    private long _naechsteListe;

    public SupportData State => _state;
    public IReadOnlyList<TicketNachricht> Verlauf => _verlauf;
    /// <summary>Die im Panel geöffnete Ticket-ID; null = keine Verlaufs-Ansicht.</summary>
    public long? OffenesTicket { get; private set; }

    public SupportService(BfClient api, Func<bool> auth) : base(api, auth, 3000) { }

    protected override async Task Tick(CancellationToken ct)
    {
        // TickCount64 is monotonic and does not wrap, so the deadline comparison stays valid.
        var now = Environment.TickCount64;
        if (PanelOffen && OffenesTicket is { } id)
        {
            try
            {
                var v = await Api.Bf<VerlaufDto>($"/me/support/tickets/{id}/messages", ct: ct).ConfigureAwait(false);
                _verlauf = v.Messages ?? new List<TicketNachricht>();
            }
            catch { }
        }
        // Before the first successful load, Loaded is false, so the list is fetched on every 3 s
        // tick regardless of the deadline.
        if (now < _naechsteListe && _state.Loaded) return;
        // The deadline is set before the request, so once a list has loaded, a failed fetch waits
        // the full 15 or 30 s before retrying.
        _naechsteListe = now + (PanelOffen ? 15000 : 30000);
        var l = await Api.Bf<ListeDto>("/me/support/tickets", ct: ct).ConfigureAwait(false);
        _state = new SupportData(
            (l.Tickets ?? new List<TicketD>()).OrderByDescending(t => t.CreatedAt).ToList(),
            (l.Staff ?? new List<TicketD>()).OrderByDescending(t => t.CreatedAt).ToList(),
            l.Rank ?? "",
            true);
    }

    public override void ClearState()
    {
        _state = SupportData.Empty;
        _verlauf = Array.Empty<TicketNachricht>();
        OffenesTicket = null;
    }

    public void Oeffne(long ticketId)
    {
        OffenesTicket = ticketId;
        // Cleared so the previous ticket's messages are not shown under the new ID before the
        // first fetch.
        _verlauf = Array.Empty<TicketNachricht>();
        RefreshNow();
    }

    public void SchliesseAnsicht()
    {
        OffenesTicket = null;
        _verlauf = Array.Empty<TicketNachricht>();
    }

    /// <summary>Antwort im geöffneten Ticket; null bei Erfolg, sonst Fehlermeldung.</summary>
    public async Task<string?> Senden(string text)
    {
        // With no open ticket, nothing is sent and null is returned, the same as success.
        if (OffenesTicket is not { } id) return null;
        try
        {
            await Api.Bf<JsonElement>($"/me/support/tickets/{id}/messages", HttpMethod.Post, new { message = text }).ConfigureAwait(false);
            RefreshNow();
            return null;
        }
        catch (Exception ex) { return ex.Message; }
    }

    /// <summary>Neues Ticket im eigenen Namen; null bei Erfolg, sonst Fehlermeldung. reportTarget = gemeldeter Spieler (leer = kein Report).</summary>
    public async Task<string?> Eroeffnen(string category, string message, string reportTarget = "")
    {
        try
        {
            await Api.Bf<JsonElement>("/me/tickets/open", HttpMethod.Post,
                new { category, message, reportTarget, report = reportTarget.Length > 0 }).ConfigureAwait(false);
            RefreshNow();
            return null;
        }
        catch (Exception ex) { return ex.Message; }
    }

    /// <summary>Staff übernimmt ein Ticket - übergibt den Thread-Kanal (ticket.channel); null bei Erfolg.</summary>
    public async Task<string?> Uebernehmen(string channelId)
    {
        if (channelId.Length == 0) return "Ticket ohne Kanal.";
        try
        {
            await Api.Bf<JsonElement>("/me/tickets/claim", HttpMethod.Post, new { channel_id = channelId }).ConfigureAwait(false);
            // Resetting the deadline makes the next tick fetch the list even after a load, so the
            // claimed ticket shows up without waiting 15 to 30 s.
            _naechsteListe = 0;
            RefreshNow();
            return null;
        }
        catch (Exception ex) { return ex.Message; }
    }

    private sealed record ListeDto(List<TicketD>? Tickets, List<TicketD>? Staff, string? Rank);
    private sealed record VerlaufDto(List<TicketNachricht>? Messages);
}
