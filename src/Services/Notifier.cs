namespace WaCrm.Api.Services;

using Microsoft.AspNetCore.SignalR;
using WaCrm.Api.Data;

/// <summary>Everyone on the desk hears events for workspaces they are allowed
/// to see. SignalR groups are per tenant (<see cref="CrmHub.Group"/>), so a
/// message for tenant 1 never reaches a connection authorised for tenant 2
/// even when both run in one process.
///
/// Call sites already have the entity in hand, so the tenant is taken from it.
/// Where there is no entity (status changes, ticks), the current workspace is
/// used — those only happen while a request or job is bound to one.</summary>
public class Notifier(IHubContext<CrmHub> hub)
{
    /// <summary>
    /// Without an explicit tenant, falls back to the ambient workspace and then to tenant 1, so a
    /// call made outside any scope goes to tenant 1.
    /// </summary>
    IClientProxy Clients(long? tenantId = null) =>
        hub.Clients.Group(CrmHub.Group(tenantId ?? TenantScope.Current ?? 1));
    public Task Status(object snapshot, long tenantId) => Clients(tenantId).SendAsync("status", snapshot);
    public Task Message(Message m, Contact c) => Clients(c.TenantId).SendAsync("message", Dto.Message(m), Dto.Contact(c));
    /// <summary>
    /// Uses the ambient workspace, so it must run while bound to the message's tenant or the tick
    /// goes to the wrong group.
    /// </summary>
    public Task Ack(long messageId, long contactId, int ack) => Clients().SendAsync("ack", new { id = messageId, contactId, ack });
    public Task ContactChanged(Contact c) => Clients(c.TenantId).SendAsync("contact", Dto.Contact(c));
    public Task Toast(string kind, string text, long? contactId = null) => Clients().SendAsync("toast", new { kind, text, contactId });
    /// <summary>A live tick for a sending broadcast.</summary>
    public Task BroadcastProgress(Broadcast b) => Clients(b.TenantId).SendAsync("broadcast", b);
}

public static class Dto
{
    public static object Contact(Data.Contact c) => new
    {
        c.Id, c.AccountId, c.WaId, c.Phone, c.Name, c.PushName, c.DisplayName, c.Email, c.Company, c.Stage, Tags = c.Tags, c.DealValue, c.Notes, c.LeadScore,
        c.AiSummary, c.AiNextAction, c.Source, c.ExternalRef, c.IsGroup, c.OptOut,
        botPaused = c.BotPaused || (c.BotPausedUntil is { } t && t > DateTime.UtcNow),
        c.BotPausedUntil, c.AssignedTo, c.UnreadCount,
        c.LastMessageAt, c.LastInboundAt, c.LastOutboundAt, c.LastMessagePreview,
        c.CreatedAt, c.UpdatedAt,
    };

    public static object Message(Data.Message m) => new
    {
        m.Id, m.WaMessageId, m.ContactId, m.AccountId, m.FromMe, m.Body, m.Type, m.HasMedia, m.MimeType, m.FileName,
        MediaPath = m.MediaPath != null,
        m.Ack, m.Timestamp, m.Origin, m.Status, m.Error,
        m.AuthorPhone,
        QuotedWaId = m.QuotedWaId,
    };
}
