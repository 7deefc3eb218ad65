/*
 * Queues CRM events in memory and, in the background, POSTs each one as signed JSON to the
 * workspace's enabled webhooks that subscribe to it. Publish records the current workspace with
 * each event, and ExecuteAsync restores it before calling DeliverAsync. DeliverAsync loads the
 * webhooks in a fresh service scope, sends them one by one, writes each webhook's outcome to its
 * row and saves once at the end. It can also be called directly with one webhook id to target that
 * webhook whatever its event list.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.EntityFrameworkCore;
using WaCrm.Api.Data;

namespace WaCrm.Api.Services;

/// <summary>Publishes CRM events and POSTs them to subscribed webhooks. Named events
/// plus the "*" wildcard. Delivery is best-effort and fire-and-forget
/// so it never blocks the code path that raised the event.</summary>
public class WebhookService : BackgroundService
{
    public static readonly string[] EventNames =
    {
        "message.received", "message.sent", "message.ack", "contact.created",
        "contact.updated", "lead.stage_changed", "handoff.requested", "followup.sent",
    };

    private const int Cap = 5000;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Publish never waits here: once 5000 events are waiting, the oldest queued event is discarded
    /// to make room for the new one.
    /// </summary>
    private readonly Channel<(long? Tenant, string Event, object Data)> _queue =
        Channel.CreateBounded<(long?, string, object)>(new BoundedChannelOptions(Cap) { FullMode = BoundedChannelFullMode.DropOldest });
    private readonly IServiceScopeFactory _scopes;
    private readonly IHttpClientFactory _http;
    private readonly ILogger<WebhookService> _log;

    public WebhookService(IServiceScopeFactory scopes, IHttpClientFactory http, ILogger<WebhookService> log)
    {
        _scopes = scopes;
        _http = http;
        _log = log;
    }

    /// <summary>
    /// The workspace is captured now because the delivery loop runs later, outside the caller's
    /// context.
    /// </summary>
    public void Publish(string evt, object data) =>
        _queue.Writer.TryWrite((TenantScope.Current, evt, data));

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        await foreach (var (tenant, evt, data) in _queue.Reader.ReadAllAsync(ct))
        {
            // Each event is delivered under the workspace that was current when it was published,
            // so only that workspace's webhooks are loaded; one published outside any workspace is
            // refused by DeliverAsync.
            using var _ = TenantScope.Use(tenant);
            try { await DeliverAsync(evt, data, ct); }
            catch (Exception ex) when (!ct.IsCancellationRequested) { _log.LogWarning(ex, "webhook {Event}", evt); }
        }
    }

    public async Task<int?> DeliverAsync(string evt, object data, CancellationToken ct, long? onlyWebhookId = null)
    {
        if (TenantScope.Current is null) throw new InvalidOperationException("Webhook delivery needs a workspace");
        using var scope = _scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<CrmDb>();
        var hooks = await db.Webhooks
            .Where(w => w.Enabled && (onlyWebhookId == null || w.Id == onlyWebhookId))
            .ToListAsync(ct);
        int? status = null;
        // A targeted webhook skips the event filter; otherwise "*" matches everything, and a list
        // such as "message.sent, lead.stage_changed" matches either name after trimming.
        foreach (var h in hooks.Where(w => onlyWebhookId != null || w.Events == "*" ||
                                           w.Events.Split(',').Select(e => e.Trim()).Contains(evt)))
        {
            var body = JsonSerializer.Serialize(new { @event = evt, ts = DateTime.UtcNow, data }, Json);
            using var req = new HttpRequestMessage(HttpMethod.Post, h.Url);
            req.Content = new StringContent(body, Encoding.UTF8, "application/json");
            req.Headers.Add("X-Talroria-Event", evt);
            // The signature covers the exact body string sent, so receivers must verify it against
            // the raw request body.
            req.Headers.Add("X-Talroria-Signature", "sha256=" + Sign(h.Secret, body));
            try
            {
                var client = _http.CreateClient("webhooks");
                using var resp = await client.SendAsync(req, ct);
                h.LastStatus = (int)resp.StatusCode;
                h.LastError = resp.IsSuccessStatusCode ? null : $"HTTP {(int)resp.StatusCode}";
            }
            catch (Exception ex)
            {
                // Zero marks a send that threw, such as a network failure, as opposed to an HTTP
                // status.
                h.LastStatus = 0;
                h.LastError = ex.Message;
            }
            h.LastAt = DateTime.UtcNow;
            // The result is the last matched webhook's status, or null when none matched.
            status = h.LastStatus;
        }
        await db.SaveChangesAsync(ct);
        return status;
    }

    public static string Sign(string secret, string body)
    {
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret));
        // Produces 64 lowercase hex characters, the HMAC-SHA256 of the UTF-8 body keyed with the
        // UTF-8 secret.
        return Convert.ToHexStringLower(hmac.ComputeHash(Encoding.UTF8.GetBytes(body)));
    }
}
