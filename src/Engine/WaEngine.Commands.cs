/*
 * Exposes chat commands that each forward to a ZB function in the page and deserialize its result.
 * Every command gets the page through ReadyPage, so it throws WaNotReadyException unless the
 * engine is Ready; sends are serialized by _sendGate.
 */
using PuppeteerSharp;

namespace WaCrm.Api.Engine;

public sealed partial class WaEngine
{
    /// <summary>
    /// Checks status and page together, so a page that exists while the engine is still syncing is
    /// not used.
    /// </summary>
    private IPage ReadyPage() =>
        (_status == WaStatus.Ready && _page is not null) ? _page : throw new WaNotReadyException(_status);

    public async Task<string> ResolveChatIdAsync(string phoneOrChatId)
    {
        // Any string containing '@' is returned untouched as a chat id, without a readiness check
        // or lookup.
        if (phoneOrChatId.Contains('@')) return phoneOrChatId;
        string digits = new([.. phoneOrChatId.Where(char.IsDigit)]);
        // Fewer than 7 digits is rejected, e.g. "12-34-56" keeps 6 digits and throws
        // ArgumentException.
        if (digits.Length < 7) throw new ArgumentException("Invalid phone number: " + phoneOrChatId);
        var page = ReadyPage();
        return await page.EvaluateFunctionAsync<string?>("p => ZB.lookup(p)", digits)
            ?? throw new WaNotOnWhatsAppException(digits);
    }

    public async Task<bool> IsOnWhatsAppAsync(string phone)
    {
        // Only the not-on-WhatsApp case becomes false. Not-ready and invalid-number exceptions
        // still propagate.
        try { await ResolveChatIdAsync(phone); return true; }
        catch (WaNotOnWhatsAppException) { return false; }
    }

    /// <summary>
    /// Sends a text message through WhatsApp Web, one send at a time.
    /// </summary>
    public async Task<WaMessage> SendTextAsync(string chatId, string text, string? quotedId = null)
    {
        // Readiness is checked before waiting on the gate, so a send queued behind another still
        // uses the page captured here.
        var page = ReadyPage();
        await _sendGate.WaitAsync();
        try
        {
            return await page.EvaluateFunctionAsync<WaMessage>(
                "(c, t, q) => ZB.send(c, t, { quotedId: q })", chatId, text, quotedId);
        }
        finally { _sendGate.Release(); }
    }

    public async Task<WaMessage> SendFileAsync(string chatId, byte[] bytes, string mimeType, string fileName, string? caption, bool asDocument)
    {
        var page = ReadyPage();
        // The file goes to the page as base64 inside an object serialized with the call. A null
        // caption is sent as "".
        var media = new { data = Convert.ToBase64String(bytes), mimetype = mimeType, filename = fileName };
        await _sendGate.WaitAsync();
        try
        {
            return await page.EvaluateFunctionAsync<WaMessage>(
                "(c, t, m, d) => ZB.send(c, t, { media: m, asDocument: d })", chatId, caption ?? "", media, asDocument);
        }
        finally { _sendGate.Release(); }
    }

    public async Task TypingAsync(string chatId, bool on)
    {
        // Typing is best effort: page errors are only logged at debug level, while not-ready still
        // throws.
        try { await ReadyPage().EvaluateFunctionAsync("(c, o) => ZB.typing(c, o)", chatId, on); }
        catch (Exception ex) when (ex is not WaNotReadyException) { log.LogDebug(ex, "typing"); }
    }

    public Task MarkSeenAsync(string chatId) => ReadyPage().EvaluateFunctionAsync("c => ZB.seen(c)", chatId);

    public Task<WaChat[]> GetChatsAsync(int limit = 500) =>
        ReadyPage().EvaluateFunctionAsync<WaChat[]>("n => ZB.chats(n)", limit);

    public Task<WaContact[]> GetContactsAsync() =>
        ReadyPage().EvaluateExpressionAsync<WaContact[]>("ZB.contacts()");

    public Task<WaGroup[]> GetGroupsAsync() =>
        ReadyPage().EvaluateExpressionAsync<WaGroup[]>("ZB.groups()");

    public Task<WaGroupMember[]> GetGroupMembersAsync(string groupId) =>
        ReadyPage().EvaluateFunctionAsync<WaGroupMember[]>("g => ZB.groupMembers(g)", groupId);

    /// <summary>Previous messages from the phone, for the chat view.</summary>
    public Task<WaMessage[]> GetHistoryAsync(string chatId, int count = 50) =>
        ReadyPage().EvaluateFunctionAsync<WaMessage[]>("(c, n) => ZB.history(c, n)", chatId, count);

    public Task<WaMedia?> DownloadMediaAsync(string messageId) =>
        ReadyPage().EvaluateFunctionAsync<WaMedia?>("id => ZB.download(id)", messageId);

    /// <summary>
    /// Sets Stopped first so the Disconnected handler does not report Failed during disposal.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _status = WaStatus.Stopped;
        await CloseBrowserAsync();
    }
}
