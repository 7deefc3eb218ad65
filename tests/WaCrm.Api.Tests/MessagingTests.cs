using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace WaCrm.Api.Tests;

/// <summary>
/// All tests share one WaFixture and the same linked number, so each test uses its own phone
/// numbers to keep contacts apart.
/// </summary>
public class MessagingTests(WaFixture app) : IClassFixture<WaFixture>
{
    private const string Me = WaFixture.Phone;
    private static readonly byte[] Png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==");
    private HttpClient Api => app.Api;
    private StandIn Wa => app.WhatsApp;

    private async Task<long> NewContact(string name, string phone) =>
        (await Api.Post("/api/contacts", new { name, phone }).Ok()).GetProperty("id").GetInt64();

    private Task<JsonElement> Messages(long id, string query = "") => Api.GetAsync($"/api/contacts/{id}/messages?{query}").Ok();

    /// <summary>
    /// ContinueWith serializes the array back into one JsonElement; if Until timed out, t.Result
    /// rethrows it inside an AggregateException.
    /// </summary>
    private Task<JsonElement> MessagesUntil(long id, Func<JsonElement[], bool> done) =>
        WaFixture.Until(async () => (await Messages(id)).EnumerateArray().ToArray(), done).ContinueWith(t => JsonSerializer.SerializeToElement(t.Result));

    /// <summary>
    /// Makes the phone receive a message from "from", as if it came in on WhatsApp.
    /// </summary>
    private async Task<JsonElement> Inbound(string from, string text, string? notifyName = null, object? media = null) =>
        await Wa.Post("control/messages", new { phone = Me, from, text, notifyName, media });

    /// <summary>
    /// Search works on a part of the number; the wait lasts until exactly one contact matches.
    /// </summary>
    private async Task<JsonElement> ContactByPhone(string phone) =>
        (await WaFixture.Until(async () => await Api.GetAsync("/api/contacts?search=" + phone).Ok(), a => a.GetArrayLength() == 1))[0];

    [Fact]
    public async Task Send_text_quote_file_and_document_then_the_phone_echo_and_ack()
    {
        await app.Linked();
        // Registers the number on the phone so the send finds it on WhatsApp; saved false leaves
        // it out of the phone's address book.
        await Wa.Post("control/contacts", new { phone = Me, number = "971505550001", name = "Kim", saved = false });
        using var hooks = new Receiver();
        await Api.Post("/api/webhooks", new { url = hooks.Url, events = "message.sent", enabled = true }).Ok();
        var id = await NewContact("Kim Send", "0505550001");

        var sent = await Api.Post($"/api/contacts/{id}/send", new { text = "Hello Kim" }).Ok();
        var waId = sent.GetProperty("waMessageId").GetString()!;
        // Ids of sent messages start with "true_", then the chat id, then an underscore.
        Assert.StartsWith("true_971505550001@c.us_", waId);
        var c = await Api.GetAsync($"/api/contacts/{id}").Ok();
        // The chat id was looked up once and kept; the stage moves on.
        Assert.Equal(("971505550001@c.us", "Contacted", "Hello Kim"), (c.GetProperty("waId").GetString(), c.GetProperty("stage").GetString(), c.GetProperty("lastMessagePreview").GetString()));
        Assert.Contains("Hello Kim", (await hooks.Next("message.sent")).Body);

        await Api.Post($"/api/contacts/{id}/send", new { text = "Quoting", quotedWaId = waId }).Ok();
        var form = new MultipartFormDataContent
        {
            { new ByteArrayContent(Png) { Headers = { ContentType = new MediaTypeHeaderValue("image/png") } }, "file", "pic.png" },
            { new StringContent("false"), "asDocument" }, { new StringContent("A picture"), "caption" },
        };
        // asDocument false with image/png is sent as an image, not a document.
        Assert.Equal("image", (await Api.PostAsync($"/api/contacts/{id}/send-file", form).Ok()).GetProperty("type").GetString());
        var doc = await Api.PostAsync("/api/documents", new MultipartFormDataContent { { new ByteArrayContent("menu"u8.ToArray()), "file", "menu.txt" } }).Ok();
        var docSent = await Api.Post($"/api/contacts/{id}/send-document/{doc.GetProperty("id").GetInt64()}", new { caption = "Our menu" }).Ok();
        Assert.Equal(("document", "menu.txt"), (docSent.GetProperty("type").GetString(), docSent.GetProperty("fileName").GetString()));

        var onPhone = (await Wa.Get($"control/messages?phone={Me}&chat=971505550001@c.us")).EnumerateArray().ToArray();
        Assert.Equal(["Hello Kim", "Quoting", "A picture", "Our menu"], onPhone.Select(m => m.GetProperty("body").GetString()));
        // The quoted send points at the id of the first message.
        Assert.Equal(waId, onPhone[1].GetProperty("quotedMsgId").GetString());
        Assert.Equal(("image", "image/png"), (onPhone[2].GetProperty("type").GetString(), onPhone[2].GetProperty("mimetype").GetString()));
        Assert.Equal(("document", "menu.txt"), (onPhone[3].GetProperty("type").GetString(), onPhone[3].GetProperty("filename").GetString()));

        // The phone reports each delivered; its echo of our own sends is not stored again.
        await MessagesUntil(id, m => m.Length == 4 && m.All(x => x.GetProperty("ack").GetInt32() == 2));
        // Three seconds gives the phone's echoes time to arrive; the count must still be four.
        await Task.Delay(3000);
        Assert.Equal(4, (await Messages(id)).GetArrayLength());
    }

    [Fact]
    public async Task A_number_not_on_WhatsApp_and_the_daily_limit_are_refused()
    {
        await app.Linked();
        var stranger = await NewContact("Nobody", "971505559999");
        // A contact whose number is not registered on the phone is refused with 409 before any
        // sending.
        var refused = await Api.Post($"/api/contacts/{stranger}/send", new { text = "hi" }).Ok(409);
        Assert.Contains("not on WhatsApp", refused.GetProperty("error").GetString());

        await Wa.Post("control/contacts", new { phone = Me, number = "971505550002" });
        var id = await NewContact("Limited", "971505550002");
        var account = (await Api.GetAsync("/api/wa/accounts").Ok())[0];
        var sentToday = account.GetProperty("sentToday").GetInt32();
        // sentToday already includes sends from other tests on this shared account, so the limit
        // is set exactly one above it.
        await Api.PutAsJsonAsync($"/api/wa/accounts/{account.GetProperty("id").GetInt64()}", new { dailyLimit = sentToday + 1 }).Ok();
        await Api.Post($"/api/contacts/{id}/send", new { text = "one" }).Ok();
        // The one allowed send went through; the next is refused with 409.
        Assert.Contains("Daily send limit", (await Api.Post($"/api/contacts/{id}/send", new { text = "two" }).Ok(409)).GetProperty("error").GetString());
        // Set back to 0 for the other tests on this account.
        await Api.PutAsJsonAsync($"/api/wa/accounts/{account.GetProperty("id").GetInt64()}", new { dailyLimit = 0 }).Ok();
    }

    [Fact]
    public async Task Inbound_creates_the_contact_stores_once_counts_unread_cancels_follow_ups_and_goes_live()
    {
        await app.Linked();
        var live = new ConcurrentQueue<JsonElement>();
        await using var hub = new HubConnectionBuilder()
            .WithUrl(new Uri(app.Server.BaseAddress, "hubs/crm"), o => { o.HttpMessageHandlerFactory = _ => app.Server.CreateHandler(); o.Transports = HttpTransportType.LongPolling; })
            .Build();
        // The handler is registered before StartAsync so no event sent just after connecting is
        // missed.
        hub.On<JsonElement, JsonElement>("message", (m, _) => live.Enqueue(m));
        await hub.StartAsync();
        using var hooks = new Receiver();
        await Api.Post("/api/webhooks", new { url = hooks.Url, events = "message.received,contact.created", enabled = true }).Ok();

        var first = await Inbound("971506660001", "Hi, what is the price?", "Lea");
        // Found by the number without its 971 prefix.
        var lea = await ContactByPhone("506660001");
        Assert.Equal(("Lea", 1), (lea.GetProperty("pushName").GetString(), lea.GetProperty("unreadCount").GetInt32()));
        var id = lea.GetProperty("id").GetInt64();
        // This follow-up is created after the first inbound message, so only the later reply can
        // cancel it.
        var fu = (await Api.Post("/api/follow-ups", new { contactId = id, dueAt = DateTime.UtcNow.AddDays(1), message = "Checking in" }).Ok()).GetProperty("id").GetInt64();

        // Delivered twice, stored once.
        await Wa.Post("control/redeliver", new { phone = Me, id = first.GetProperty("id").GetProperty("_serialized").GetString() });
        await Inbound("971506660001", "Still there?");
        await MessagesUntil(id, m => m.Length == 2);
        // Unread counts stored messages, so the redelivery adds nothing: 2, not 3.
        Assert.Equal(2, (await Api.GetAsync($"/api/contacts/{id}").Ok()).GetProperty("unreadCount").GetInt32());
        // Their reply cancels the follow-up that waits for no reply.
        var followUp = (await Api.GetAsync($"/api/follow-ups?contactId={id}").Ok()).EnumerateArray().Single(f => f.GetProperty("id").GetInt64() == fu);
        Assert.Equal("cancelled", followUp.GetProperty("status").GetString());

        Assert.Contains("Lea", (await hooks.Next("contact.created")).Body);
        Assert.Contains("what is the price", (await hooks.Next("message.received")).Body);
        // At least the two stored messages of this contact must have gone out on the hub.
        await WaFixture.Until(() => Task.FromResult(live.Count(m => m.GetProperty("contactId").GetInt64() == id)), n => n >= 2);
    }

    [Fact]
    public async Task Acks_only_move_forward_deleted_messages_are_revoked_and_phone_messages_are_mirrored()
    {
        await app.Linked();
        var inbound = await Inbound("971506660002", "Hello there");
        var id = (await ContactByPhone("506660002")).GetProperty("id").GetInt64();
        var sent = await Api.Post($"/api/contacts/{id}/send", new { text = "Hi back" }).Ok();
        var waId = sent.GetProperty("waMessageId").GetString();
        // Reads the ack of the sent message only, picked by its waMessageId.
        int Ack(JsonElement[] list) => list.Single(m => m.GetProperty("waMessageId").GetString() == waId).GetProperty("ack").GetInt32();

        await MessagesUntil(id, m => Ack(m) == 2);
        await Wa.Post("control/ack", new { phone = Me, id = waId, ack = 3 });
        await MessagesUntil(id, m => Ack(m) == 3);
        // A lower ack after 3 must be ignored.
        await Wa.Post("control/ack", new { phone = Me, id = waId, ack = 2 });
        // Gives the ignored ack time to be handled before the check.
        await Task.Delay(1500);
        Assert.Equal(3, Ack((await Messages(id)).EnumerateArray().ToArray()));

        await Wa.Post("control/revoke", new { phone = Me, id = inbound.GetProperty("id").GetProperty("_serialized").GetString() });
        // The deleted inbound message keeps its row with type "revoked".
        await MessagesUntil(id, m => m.Any(x => x.GetProperty("type").GetString() == "revoked" && !x.GetProperty("fromMe").GetBoolean()));

        // A message written on the phone itself is stored with origin "phone".
        await Wa.Post("control/messages", new { phone = Me, to = "971506660002", fromMe = true, text = "Typed on the phone" });
        var all = await MessagesUntil(id, m => m.Any(x => x.GetProperty("body").GetString() == "Typed on the phone"));
        Assert.Equal("phone", all.EnumerateArray().Single(x => x.GetProperty("body").GetString() == "Typed on the phone").GetProperty("origin").GetString());
        // A human took over from the phone: automation pauses.
        Assert.True((await Api.GetAsync($"/api/contacts/{id}").Ok()).GetProperty("botPaused").GetBoolean());
    }

    [Fact]
    public async Task Incoming_media_is_saved_or_fetched_from_the_engine_when_asked()
    {
        await app.Linked();
        var media = new { data = Convert.ToBase64String(Png), mimetype = "image/png", filename = (string?)null };
        await Inbound("971506660003", "photo", media: media);
        var id = (await ContactByPhone("506660003")).GetProperty("id").GetInt64();
        var first = (await MessagesUntil(id, m => m.Length == 1))[0].GetProperty("id").GetInt64();
        // Reads MediaPath straight from the database, blocking on .Result.
        string? Path(long mid) => app.Db(db => db.Messages.Where(m => m.Id == mid).Select(m => m.MediaPath).SingleAsync()).Result;
        // Incoming media is saved in the background, so the path is awaited rather than read once.
        await WaFixture.Until(() => Task.FromResult(Path(first)), p => p != null);
        Assert.Equal(Png, await (await Api.GetAsync($"/api/messages/{first}/media")).Content.ReadAsByteArrayAsync());

        await Api.PutAsJsonAsync("/api/settings", new { simulateTyping = false, saveIncomingMedia = false }).Ok();
        try
        {
            await Inbound("971506660003", "another", media: media);
            var second = (await MessagesUntil(id, m => m.Length == 2))[1].GetProperty("id").GetInt64();
            // Waits a second so a save, if one were made, would already show.
            await Task.Delay(1000);
            Assert.Null(Path(second));
            // With saving off the media endpoint still answers the bytes, taken from the engine.
            Assert.Equal(Png, await (await Api.GetAsync($"/api/messages/{second}/media")).Content.ReadAsByteArrayAsync());
            // After that fetch the file has been stored and the path is set.
            Assert.NotNull(Path(second));
        }
        finally { await Api.PutAsJsonAsync("/api/settings", new { simulateTyping = false }).Ok(); }
    }

    [Fact]
    public async Task History_pages_by_before_and_take_and_seen_clears_unread()
    {
        await app.Linked();
        for (var i = 1; i <= 5; i++) await Inbound("971506660004", "m" + i);
        var id = (await ContactByPhone("506660004")).GetProperty("id").GetInt64();
        await MessagesUntil(id, m => m.Length == 5);

        // take=2 answers the newest two, oldest first.
        var page = (await Messages(id, "take=2")).EnumerateArray().ToArray();
        Assert.Equal(["m4", "m5"], page.Select(m => m.GetProperty("body").GetString()));
        // before takes the id of the oldest message on the page and answers the two older ones.
        var older = (await Messages(id, $"take=2&before={page[0].GetProperty("id").GetInt64()}")).EnumerateArray();
        Assert.Equal(["m2", "m3"], older.Select(m => m.GetProperty("body").GetString()));

        await Api.Post($"/api/contacts/{id}/seen", new { }).Ok();
        Assert.Equal(0, (await Api.GetAsync($"/api/contacts/{id}").Ok()).GetProperty("unreadCount").GetInt32());
        // Marking seen also clears the unread count of the chat on the phone.
        Assert.Equal(0, (await Wa.Get($"control/chats?phone={Me}")).EnumerateArray().Single(c => c.GetProperty("id").GetString() == "971506660004@c.us").GetProperty("unread").GetInt32());
    }

    [Fact]
    public async Task Older_history_from_the_phone_is_stored_once_with_its_origins()
    {
        await app.Linked();
        // Stopped so the next three messages are written while the CRM is not connected.
        await Api.Post("/api/wa/stop", new { }).Ok();
        // Written while the CRM was not connected.
        await Inbound("971506660005", "old question");
        await Wa.Post("control/messages", new { phone = Me, to = "971506660005", fromMe = true, text = "old answer" });
        await Inbound("971506660005", "old thanks");
        await Api.Post("/api/wa/start", new { }).Ok();
        await WaFixture.Until(() => app.Status(null), s => s.GetProperty("status").GetString() == "Ready");

        var id = (await ContactByPhone("506660005")).GetProperty("id").GetInt64();
        // Reconnecting imports nothing by itself; only the history call below adds the missed
        // messages.
        Assert.Equal(0, (await Messages(id)).GetArrayLength());
        Assert.Equal(3, (await Api.Post($"/api/contacts/{id}/history", new { }).Ok()).GetProperty("added").GetInt32());
        // Messages from the contact get origin "contact"; the one typed on the phone gets "phone".
        Assert.Equal(["contact", "phone", "contact"], (await Messages(id)).EnumerateArray().Select(m => m.GetProperty("origin").GetString()));
        // A second history call adds nothing, because all three are already stored.
        Assert.Equal(0, (await Api.Post($"/api/contacts/{id}/history?take=10", new { }).Ok()).GetProperty("added").GetInt32());
    }

    [Fact]
    public async Task Groups_members_csv_exports_and_import()
    {
        await app.Linked();
        // The name starts with "=" to exercise the CSV formula guard.
        await Wa.Post("control/contacts", new { phone = Me, number = "971507770001", name = "=SUM(A1)", pushname = "Ann" });
        var gid = (await Wa.Post("control/groups", new
        {
            phone = Me, name = "Buyers, VIP",
            members = new object[] { new { number = "971507770001", superAdmin = true }, new { number = "971507770002", admin = true, pushname = "Ben" }, new { number = "971507770003" }, new { hidden = true } },
        })).GetProperty("id").GetString()!;

        await WaFixture.Until(async () => await Api.GetAsync("/api/wa/groups").Ok(), g => g.EnumerateArray().Any(x => x.GetProperty("id").GetString() == gid));
        var members = await Api.GetAsync("/api/wa/groups/members?groupId=" + gid).Ok();
        // Five members are answered for the four given in control/groups.
        Assert.Equal(5, members.GetArrayLength());
        await Api.GetAsync("/api/wa/groups/members?groupId=nope@g.us").Ok(404);

        // Drops the leading byte-order mark, splits into lines and trims carriage returns.
        async Task<string[]> Csv(string path) => (await (await Api.GetAsync(path)).Content.ReadAsStringAsync()).TrimStart('\uFEFF').Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => l.TrimEnd('\r')).ToArray();
        var group = await Csv("/api/wa/export/group.csv?groupId=" + gid);
        Assert.Equal("group,name,profile_name,phone,whatsapp_id,admin,saved_in_phone,business,number_hidden", group[0]);
        // One header line plus five member rows.
        Assert.Equal(6, group.Length);
        // A formula-like cell gets a leading apostrophe; a cell with a comma is quoted.
        Assert.Contains("\"Buyers, VIP\",'=SUM(A1),Ann,+971507770001,971507770001@c.us,owner,yes,,", group);
        // A member with a hidden number has an @lid id, empty admin, saved and business cells, and
        // "yes" under number_hidden.
        Assert.Contains(group, l => l.EndsWith("@lid,,,,yes"));
        Assert.Contains(await Csv("/api/wa/export/all-groups.csv"), l => l.StartsWith("\"Buyers, VIP\",'=SUM(A1)"));
        Assert.Contains(await Csv("/api/wa/export/chats.csv"), l => l.StartsWith($"\"Buyers, VIP\",,{gid},group"));
        Assert.Contains(await Csv("/api/wa/export/contacts.csv?savedOnly=true"), l => l.StartsWith("'=SUM(A1),Ann,,+971507770001"));

        var imported = await Api.Post("/api/wa/groups/import", new { groupId = gid, stage = "Interested" }).Ok();
        // Three numbers are added and the hidden member is only counted; every import is tagged
        // "group: " plus the group name.
        Assert.Equal((3, 0, 1, "group: Buyers, VIP"), (imported.GetProperty("added").GetInt32(), imported.GetProperty("updated").GetInt32(),
            imported.GetProperty("hidden").GetInt32(), imported.GetProperty("tag").GetString()));
        var again = await Api.Post("/api/wa/groups/import", new { groupId = gid, includeAdminsOnly = true }).Ok();
        // Admins only: the owner and the admin, both already present, are updated and none are
        // added.
        Assert.Equal((0, 2, 0), (again.GetProperty("added").GetInt32(), again.GetProperty("updated").GetInt32(), again.GetProperty("hidden").GetInt32()));
        var ann = (await Api.GetAsync("/api/contacts?search=507770001").Ok())[0];
        // The stage from the first import stays when the second gives none, and the group tag
        // appears once after two imports.
        Assert.Equal(("Interested", 1), (ann.GetProperty("stage").GetString(), ann.GetProperty("tags").EnumerateArray().Count(t => t.GetString() == "group: Buyers, VIP")));
    }
}
