using System.Net.Http.Json;
using System.Text.Json;
using Xunit;

namespace WaCrm.Api.Tests;

public class AutomationTests(AiFixture app) : IClassFixture<AiFixture>
{
    private const string Me = WaFixture.Phone;
    private HttpClient Api => app.Api;
    private StandIn Wa => app.WhatsApp;

    /// <summary>A message from someone to the stand-in phone; answers the CRM contact once it is stored.</summary>
    private async Task<long> Inbound(string from, string text, string? group = null, string? notifyName = null)
    {
        await Wa.Post("control/messages", new { phone = Me, from, text, group, notifyName });
        var chat = group ?? from + "@c.us";
        var contact = await WaFixture.Until(async () => await Api.GetAsync("/api/contacts?limit=1000").Ok(),
            a => a.EnumerateArray().Any(c => c.GetProperty("waId").GetString() == chat));
        var id = contact.EnumerateArray().First(c => c.GetProperty("waId").GetString() == chat).GetProperty("id").GetInt64();
        await WaFixture.Until(async () => await Api.GetAsync($"/api/contacts/{id}/messages").Ok(), m => m.EnumerateArray().Any(x => x.GetProperty("body").GetString() == text));
        return id;
    }

    /// <summary>What the stand-in phone received from the CRM in that chat.</summary>
    private async Task<string[]> Sent(string chat) =>
        (await Wa.Get($"control/messages?phone={Me}&chat={chat}")).EnumerateArray()
            .Where(m => m.GetProperty("id").GetProperty("fromMe").GetBoolean())
            .Select(m => m.GetProperty("type").GetString() == "chat" ? m.GetProperty("body").GetString()! : "[file] " + m.GetProperty("filename").GetString()).ToArray();

    private Task<string[]> SentUntil(string chat, int count) => WaFixture.Until(() => Sent(chat), s => s.Length >= count, 30);

    private Task<JsonElement> Contact(long id) => Api.GetAsync($"/api/contacts/{id}").Ok();

    private async Task<long> Document(string title, string keywords) =>
        (await Api.PostAsync("/api/documents", new MultipartFormDataContent
        {
            { new ByteArrayContent("doc"u8.ToArray()), "file", title.Replace(' ', '-') + ".pdf" },
            { new StringContent(title), "title" }, { new StringContent(keywords), "keywords" },
        }).Ok()).GetProperty("id").GetInt64();

    [Fact]
    public async Task AI_routes_answer_through_Claude_and_refuse_without_a_key_or_when_off()
    {
        await app.Linked();
        await app.SaveSettings();
        await Api.PutAsJsonAsync("/api/settings/ai-key", new { key = "" }).Ok();
        await Api.Post("/api/settings/ai-test", new { }).Ok(412);
        await Api.PutAsJsonAsync("/api/settings/ai-key", new { key = "sk-stand-in" }).Ok();
        Assert.Equal("OK", (await Api.Post("/api/settings/ai-test", new { }).Ok()).GetProperty("reply").GetString());
        Assert.Equal("make it short", (await Api.Post("/api/ai/rewrite", new { text = "make it short", instruction = "friendlier" }).Ok()).GetProperty("text").GetString());

        var priceList = await Document("Price list", "prices, cost");
        var id = await Inbound("971508880001", "Can I get the price list please?");
        await Api.PutAsJsonAsync($"/api/contacts/{id}", new { name = "Nora Quinn" }).Ok();
        Assert.StartsWith("Hi Nora,", (await Api.Post($"/api/contacts/{id}/ai/draft", new { }).Ok()).GetProperty("text").GetString());

        // The decision goes out: reply, the document the customer named, stage, tags, follow-up.
        await Api.Post($"/api/contacts/{id}/ai/reply", new { instruction = "stage=Quoted; tags=Hot; follow_up_hours=24; follow_up_message=Any questions on the prices?" }).Ok();
        var sent = await SentUntil("971508880001@c.us", 2);
        Assert.Contains("Can I get the price list please?", sent[0]);
        Assert.Equal("[file] Price-list.pdf", sent[1]);
        var c = await Contact(id);
        Assert.Equal(("Quoted", "hot"), (c.GetProperty("stage").GetString(), string.Join(',', c.GetProperty("tags").EnumerateArray().Select(t => t.GetString()))));
        var fu = (await Api.GetAsync($"/api/follow-ups?contactId={id}").Ok()).EnumerateArray().Single();
        Assert.Equal(("pending", "ai", "Any questions on the prices?"), (fu.GetProperty("status").GetString(), fu.GetProperty("origin").GetString(), fu.GetProperty("message").GetString()));

        // Asking for a person hands over: the bot pauses and the hook hears it; Won stays Won.
        using var hooks = new Receiver();
        await Api.Post("/api/webhooks", new { url = hooks.Url, events = "handoff.requested", enabled = true }).Ok();
        await Api.PutAsJsonAsync($"/api/contacts/{id}", new { stage = "Won" }).Ok();
        await Inbound("971508880001", "I want to talk to a human");
        await Api.Post($"/api/contacts/{id}/ai/reply", new { instruction = "stage=Interested" }).Ok();
        c = await Contact(id);
        Assert.Equal(("Won", true), (c.GetProperty("stage").GetString(), c.GetProperty("botPaused").GetBoolean()));
        Assert.Contains("Nora Quinn", (await hooks.Next("handoff.requested")).Body);

        var insight = await Api.Post($"/api/contacts/{id}/analyze", new { }).Ok();
        Assert.True(insight.GetProperty("score").GetInt32() > 0);
        c = await Contact(id);
        Assert.Equal((insight.GetProperty("score").GetInt32(), insight.GetProperty("next_action").GetString()), (c.GetProperty("leadScore").GetInt32(), c.GetProperty("aiNextAction").GetString()));

        await app.SaveSettings(new { aiEnabled = false });
        await Api.Post($"/api/contacts/{id}/ai/draft", new { }).Ok(409);
        await app.SaveSettings();
    }

    [Fact]
    public async Task Rule_tester_follows_each_match_type_and_priority()
    {
        await app.SaveSettings(new { hours = new { enabled = true, timeZone = "UTC", days = Array.Empty<int>() } });
        async Task<string?> Hit(string text, bool first = false) =>
            (await Api.Post("/api/rules/test", new { text, firstMessage = first }).Ok()).GetProperty("matched") is { ValueKind: JsonValueKind.Object } m ? m.GetProperty("name").GetString() : null;
        var ids = new List<long>();
        async Task Rule(string name, string matchType, string keywords, int priority) =>
            ids.Add((await Api.Post("/api/rules", new { name, matchType, keywords, response = "r", priority, enabled = true }).Ok()).GetProperty("id").GetInt64());
        try
        {
            await Rule("greeting", "contains", "hi, مرحبا", 10);
            await Rule("hours", "exact", "opening hours", 20);
            await Rule("order", "regex", @"order\s*#?\d+", 30);
            await Rule("welcome", "welcome", "", 40);
            await Rule("away", "away", "", 50);
            Assert.Equal("greeting", await Hit("Hi there"));
            Assert.Equal("greeting", await Hit("وامرحبا بكم"));            // Arabic keywords match inside words
            Assert.Equal("hours", await Hit("Opening hours?"));
            Assert.Equal("order", await Hit("where is ORDER #123"));
            Assert.Equal("welcome", await Hit("this is new", first: true));  // "hi" inside "this" is no word
            Assert.Equal("away", await Hit("opening hours please"));          // no working day: away
            await Rule("catch-all", "any", "", 5);
            Assert.Equal("catch-all", await Hit("Hi there"));
        }
        finally
        {
            foreach (var id in ids) await Api.DeleteAsync($"/api/rules/{id}");
            await app.SaveSettings();
        }
    }

    [Fact]
    public async Task Rules_fire_on_inbound_with_their_actions_cooldown_and_group_rule()
    {
        await app.Linked();
        await app.SaveSettings();
        var doc = await Document("Menu", "menu");
        var seq = (await Api.Post("/api/sequences", new { name = "Nurture", enabled = true, stopOnReply = true, steps = new[] { new { delayHours = 24, message = "Day one" }, new { delayHours = 48, message = "Day three" } } }).Ok()).GetProperty("id").GetInt64();
        var rule = (await Api.Post("/api/rules", new
        {
            name = "menu", matchType = "contains", keywords = "menu", response = "Here is our menu, {first_name}", priority = 1, enabled = true,
            cooldownMinutes = 60, setStage = "Interested", addTag = "menu", documentId = doc, startSequenceId = seq,
        }).Ok()).GetProperty("id").GetInt64();
        try
        {
            var id = await Inbound("971508880002", "Can I see the menu?", notifyName: "Omar Said");
            var sent = await SentUntil("971508880002@c.us", 2);
            Assert.Equal(["Here is our menu, Omar", "[file] Menu.pdf"], sent);
            var c = await WaFixture.Until(() => Contact(id), x => x.GetProperty("stage").GetString() == "Interested");
            Assert.Contains("menu", c.GetProperty("tags").EnumerateArray().Select(t => t.GetString()));
            Assert.Equal(2, (await Api.GetAsync($"/api/follow-ups?contactId={id}").Ok()).EnumerateArray().Count(f => f.GetProperty("origin").GetString() == "sequence"));
            Assert.Equal(1, (await Api.GetAsync("/api/rules").Ok()).EnumerateArray().Single(r => r.GetProperty("id").GetInt64() == rule).GetProperty("hits").GetInt32());

            // Within the cooldown the rule stays quiet; in a group it needs ReplyInGroups.
            await Task.Delay(1100);
            await Inbound("971508880002", "menu again");
            var g = (await Wa.Post("control/groups", new { phone = Me, name = "Lunch", members = new[] { new { number = "971508880003" } } })).GetProperty("id").GetString()!;
            await Inbound("971508880003", "menu?", g);
            await Task.Delay(3500);
            Assert.Equal(2, (await Sent("971508880002@c.us")).Length);
            Assert.Empty(await Sent(g));
        }
        finally { await Api.DeleteAsync($"/api/rules/{rule}"); }
    }

    [Fact]
    public async Task Opt_out_AI_auto_reply_hourly_cap_pause_and_lead_scoring()
    {
        await app.Linked();
        await app.SaveSettings(new { aiAutoReply = true, maxAutoRepliesPerHour = 1, aiLeadScoring = true });
        await Api.PutAsJsonAsync("/api/settings/ai-key", new { key = "sk-stand-in" }).Ok();
        try
        {
            // No rule fires: the AI answers, once per hour at most; the lead gets a score.
            var id = await Inbound("971508880004", "Do you deliver to Sharjah?");
            Assert.Contains("Do you deliver to Sharjah?", (await SentUntil("971508880004@c.us", 1))[0]);
            await WaFixture.Until(() => Contact(id), c => c.GetProperty("leadScore").ValueKind == JsonValueKind.Number);
            await Task.Delay(1100);
            await Inbound("971508880004", "And to Ajman?");
            await Task.Delay(3000);
            Assert.Single(await Sent("971508880004@c.us"));

            // A paused bot stays quiet.
            var paused = await Inbound("971508880005", "hello?");
            await SentUntil("971508880005@c.us", 1);
            await app.SaveSettings(new { aiAutoReply = true, maxAutoRepliesPerHour = 10 });
            await Api.Post($"/api/contacts/{paused}/bot", new { paused = true }).Ok();
            await Task.Delay(1100);
            await Inbound("971508880005", "anyone?");
            await Task.Delay(3000);
            Assert.Single(await Sent("971508880005@c.us"));

            // Opting out cancels follow-ups and confirms; "start" opts back in.
            var leaving = await Inbound("971508880006", "Hello");
            await SentUntil("971508880006@c.us", 1);
            var fu = (await Api.Post("/api/follow-ups", new { contactId = leaving, dueAt = DateTime.UtcNow.AddDays(2), message = "Hi again" }).Ok()).GetProperty("id").GetInt64();
            // WhatsApp stamps messages to the second: the next one must come a second after our reply.
            await Task.Delay(1100);
            await Inbound("971508880006", "STOP");
            await WaFixture.Until(() => Contact(leaving), x => x.GetProperty("optOut").GetBoolean());
            Assert.Equal("cancelled", (await Api.GetAsync($"/api/follow-ups?contactId={leaving}").Ok()).EnumerateArray().Single(f => f.GetProperty("id").GetInt64() == fu).GetProperty("status").GetString());
            Assert.StartsWith("You have been unsubscribed", (await SentUntil("971508880006@c.us", 2))[1]);
            await Task.Delay(1100);
            await Inbound("971508880006", "Start");
            await WaFixture.Until(() => Contact(leaving), x => !x.GetProperty("optOut").GetBoolean());
        }
        finally { await app.SaveSettings(); }
    }
}
