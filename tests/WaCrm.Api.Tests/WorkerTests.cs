using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.SignalR.Client;
using Xunit;

namespace WaCrm.Api.Tests;

public class WorkerTests(WaFixture app) : IClassFixture<WaFixture>
{
    private const string Me = WaFixture.Phone;
    private HttpClient Api => app.Api;
    private StandIn Wa => app.WhatsApp;

    /// <summary>A CRM contact whose number the stand-in knows.</summary>
    private async Task<long> Known(string name, string number, params string[] tags)
    {
        await Wa.Post("control/contacts", new { phone = Me, number, saved = false });
        return (await Api.Post("/api/contacts", new { name, phone = number, tags }).Ok()).GetProperty("id").GetInt64();
    }

    private async Task<string[]> Received(string number) =>
        (await Wa.Get($"control/messages?phone={Me}&chat={number}@c.us")).EnumerateArray()
            .Select(m => m.GetProperty("type").GetString() == "chat" ? m.GetProperty("body").GetString()! : "[file] " + m.GetProperty("filename").GetString()).ToArray();

    /// <summary>
    /// Single fails unless exactly one follow-up in the full list has this id.
    /// </summary>
    private async Task<JsonElement> FollowUp(long id) =>
        (await Api.GetAsync("/api/follow-ups").Ok()).EnumerateArray().Single(f => f.GetProperty("id").GetInt64() == id);

    private async Task<long> NewFollowUp(object body) => (await Api.Post("/api/follow-ups", body).Ok()).GetProperty("id").GetInt64();

    [Fact]
    public async Task Follow_ups_are_listed_edited_cancelled_and_resumed()
    {
        var c = (await Api.Post("/api/contacts", new { name = "Fay List", phone = "971509990010" }).Ok()).GetProperty("id").GetInt64();
        // A follow-up with neither a message nor a document is refused with 400.
        await Api.Post("/api/follow-ups", new { contactId = c, dueAt = DateTime.UtcNow.AddDays(1) }).Ok(400);
        var later = await NewFollowUp(new { contactId = c, dueAt = DateTime.UtcNow.AddDays(3), message = "later" });
        var sooner = await NewFollowUp(new { contactId = c, dueAt = DateTime.UtcNow.AddDays(2), message = "sooner", cancelOnReply = false });
        // cancelOnReply was not sent for this follow-up, so it defaults to true.
        Assert.True((await FollowUp(later)).GetProperty("cancelOnReply").GetBoolean());

        await Api.Post($"/api/follow-ups/{later}/cancel", new { }).Ok();
        var list = (await Api.GetAsync($"/api/follow-ups?contactId={c}").Ok()).EnumerateArray().Select(f => f.GetProperty("id").GetInt64()).ToArray();
        Assert.Equal([sooner, later], list);   // pending first
        Assert.Equal("cancelled", (await FollowUp(later)).GetProperty("status").GetString());

        // Editing puts it back to pending; resume makes it due now.
        await Api.Post($"/api/follow-ups/{later}", new { contactId = c, dueAt = DateTime.UtcNow.AddDays(5), message = "edited" }).Ok();
        Assert.Equal(("pending", "edited"), ((await FollowUp(later)).GetProperty("status").GetString(), (await FollowUp(later)).GetProperty("message").GetString()));
        await Api.Post($"/api/follow-ups/{later}/cancel", new { }).Ok();
        await Api.Post($"/api/follow-ups/{later}/resume", new { }).Ok();
        var resumed = await FollowUp(later);
        Assert.Equal("pending", resumed.GetProperty("status").GetString());
        Assert.True(resumed.GetProperty("dueAt").GetDateTime() < DateTime.UtcNow.AddMinutes(1));
        await Api.Post($"/api/follow-ups/{later}/cancel", new { }).Ok();
    }

    [Fact]
    public async Task The_worker_sends_due_follow_ups_waits_while_not_ready_and_marks_failures()
    {
        await app.Linked();
        using var hooks = new Receiver();
        // Subscribes the local Receiver to followup.sent so the delivery can be checked by its
        // payload.
        await Api.Post("/api/webhooks", new { url = hooks.Url, events = "followup.sent", enabled = true }).Ok();
        var tara = await Known("Tara Jones", "971509990001");
        // Uploads a one-byte file named brochure.pdf to attach to the first follow-up.
        var doc = (await Api.PostAsync("/api/documents", new MultipartFormDataContent { { new ByteArrayContent("x"u8.ToArray()), "file", "brochure.pdf" } }).Ok()).GetProperty("id").GetInt64();

        // Due a minute ago so the worker picks it up on its next pass. {first_name} is replaced by
        // the contact's first name, as the expected text shows.
        var due = await NewFollowUp(new { contactId = tara, dueAt = DateTime.UtcNow.AddMinutes(-1), message = "Hi {first_name}, still interested?", documentId = doc });
        var sent = await WaFixture.Until(() => FollowUp(due), f => f.GetProperty("status").GetString() != "pending");
        Assert.Equal("sent", sent.GetProperty("status").GetString());
        Assert.Equal(JsonValueKind.String, sent.GetProperty("sentAt").ValueKind);
        // The text arrives before the attachment.
        Assert.Equal(["Hi Tara, still interested?", "[file] brochure.pdf"], await Received("971509990001"));
        Assert.Contains("Tara Jones", (await hooks.Next("followup.sent")).Body);

        // Id 987654 matches no uploaded document, so the send ends as failed with a stored error
        // instead of staying pending.
        var broken = await NewFollowUp(new { contactId = tara, dueAt = DateTime.UtcNow.AddMinutes(-1), documentId = 987654 });
        var failed = await WaFixture.Until(() => FollowUp(broken), f => f.GetProperty("status").GetString() != "pending");
        Assert.Equal(("failed", "Document not found"), (failed.GetProperty("status").GetString(), failed.GetProperty("error").GetString()));

        // With WhatsApp stopped, a due follow-up stays pending for at least 6 s, and it is sent
        // once the session is started again.
        await Api.Post("/api/wa/stop", new { }).Ok();
        var waiting = await NewFollowUp(new { contactId = tara, dueAt = DateTime.UtcNow.AddMinutes(-1), message = "After the break" });
        await Task.Delay(6000);
        Assert.Equal("pending", (await FollowUp(waiting)).GetProperty("status").GetString());
        await Api.Post("/api/wa/start", new { }).Ok();
        await WaFixture.Until(() => FollowUp(waiting), f => f.GetProperty("status").GetString() == "sent");
    }

    [Fact]
    public async Task Sequences_enroll_contacts_into_follow_ups_at_accumulated_delays()
    {
        // Created with one step, then replaced by three steps. The response numbers the new steps
        // 1, 2, 3.
        var seq = await Api.Post("/api/sequences", new { name = "Onboarding", enabled = true, stopOnReply = false, steps = new[] { new { delayHours = 24, message = "Day 1" } } }).Ok();
        var id = seq.GetProperty("id").GetInt64();
        var edited = await Api.Post($"/api/sequences/{id}", new
        {
            name = "Onboarding", enabled = true, stopOnReply = true,
            steps = new[] { new { delayHours = 12, message = "A" }, new { delayHours = 12, message = "B" }, new { delayHours = 24, message = "C" } },
        }).Ok();
        Assert.Equal([1, 2, 3], edited.GetProperty("steps").EnumerateArray().Select(s => s.GetProperty("order").GetInt32()));

        var a = (await Api.Post("/api/contacts", new { name = "Seq A", phone = "971509990020" }).Ok()).GetProperty("id").GetInt64();
        var b = (await Api.Post("/api/contacts", new { name = "Seq B", phone = "971509990021" }).Ok()).GetProperty("id").GetInt64();
        var start = DateTime.UtcNow;
        // The repeated id is enrolled once, so three ids add two contacts. Enrolling a contact
        // that is already enrolled adds none.
        Assert.Equal(2, (await Api.Post($"/api/sequences/{id}/enroll", new { contactIds = new[] { a, a, b } }).Ok()).GetProperty("added").GetInt32());
        Assert.Equal(0, (await Api.Post($"/api/sequences/{id}/enroll", new { contactIds = new[] { a } }).Ok()).GetProperty("added").GetInt32());

        var steps = (await Api.GetAsync($"/api/follow-ups?contactId={a}").Ok()).EnumerateArray().ToArray();
        Assert.Equal(["A", "B", "C"], steps.Select(f => f.GetProperty("message").GetString()));
        // Delays add up: steps of 12, 12 and 24 hours fall 12, 24 and 48 hours after enrollment.
        // Rounding to whole hours absorbs the seconds between start and the request.
        Assert.Equal([12.0, 24.0, 48.0], steps.Select(f => Math.Round((f.GetProperty("dueAt").GetDateTime().ToUniversalTime() - start).TotalHours)));
        // stopOnReply on the sequence shows up as cancelOnReply on every generated follow-up.
        Assert.All(steps, f => Assert.True(f.GetProperty("cancelOnReply").GetBoolean()));
        // The first timeline entry records the enrollment together with the step count.
        Assert.Contains("Enrolled in \"Onboarding\" (3 steps)", (await Api.GetAsync($"/api/contacts/{a}/timeline").Ok())[0].GetProperty("text").GetString());

        // Deleting the sequence answers 204 and removes it from the list.
        await Api.DeleteAsync($"/api/sequences/{id}").Ok(204);
        Assert.DoesNotContain((await Api.GetAsync("/api/sequences").Ok()).EnumerateArray(), s => s.GetProperty("id").GetInt64() == id);
    }

    [Fact]
    public async Task Broadcast_audience_floors_and_state_rules()
    {
        var a = (await Api.Post("/api/contacts", new { name = "Bc A", phone = "971509990030", tags = new[] { "bc" }, stage = "Quoted" }).Ok()).GetProperty("id").GetInt64();
        await Api.Post("/api/contacts", new { name = "Bc B", phone = "971509990031", tags = new[] { "bc" } }).Ok();
        var opted = (await Api.Post("/api/contacts", new { name = "Bc C", phone = "971509990032", tags = new[] { "bc" }, optOut = true }).Ok()).GetProperty("id").GetInt64();
        async Task<int> Preview(object body) => (await Api.Post("/api/broadcasts/preview", body).Ok()).GetProperty("count").GetInt32();
        // One of the three tagged contacts opted out, so the tag alone yields 2 and the stage
        // filter yields 1. An explicit list of one normal contact and the opted-out one also
        // yields 1.
        Assert.Equal(2, await Preview(new { name = "p", message = "m", tagFilter = "bc", onlyEngaged = false }));
        Assert.Equal(1, await Preview(new { name = "p", message = "m", tagFilter = "bc", stageFilter = "Quoted", onlyEngaged = false }));
        Assert.Equal(1, await Preview(new { name = "p", message = "m", contactIds = new[] { a, opted }, onlyEngaged = false }));
        Assert.Equal(0, await Preview(new { name = "p", message = "m", tagFilter = "bc" }));   // nobody has written in

        // Creating is refused with 400 when the default engaged-only audience is empty, and when
        // account id 999 matches no account.
        await Api.Post("/api/broadcasts", new { name = "none", message = "m", tagFilter = "bc" }).Ok(400);
        await Api.Post("/api/broadcasts", new { name = "bad number", message = "m", tagFilter = "bc", onlyEngaged = false, accountId = 999 }).Ok(400);
        var b = await Api.Post("/api/broadcasts", new { name = "Promo", message = "m", tagFilter = "bc", onlyEngaged = false, minDelaySeconds = 1, maxDelaySeconds = 2 }).Ok();
        var id = b.GetProperty("id").GetInt64();
        // The requested 1 and 2 s delays come back as 5 and 5, so both bounds are raised to at
        // least 5 s. The draft counts the two recipients who have not opted out.
        Assert.Equal((5, 5, 2, "draft"), (b.GetProperty("minDelaySeconds").GetInt32(), b.GetProperty("maxDelaySeconds").GetInt32(), b.GetProperty("total").GetInt32(), b.GetProperty("status").GetString()));
        Assert.Equal(2, (await Api.GetAsync($"/api/broadcasts/{id}/recipients").Ok()).GetArrayLength());

        // Posts the action, expecting the given status code, and returns the response's status
        // field, or null when the body is not an object with one.
        async Task<string?> Act(string action, int status = 200) => (await Api.Post($"/api/broadcasts/{id}/{action}", new { }).Ok(status)) is { ValueKind: JsonValueKind.Object } r && r.TryGetProperty("status", out var s) ? s.GetString() : null;
        // A draft cannot be paused.
        await Act("pause", 400);
        var scheduled = (await Api.Post("/api/broadcasts", new { name = "Later", message = "m", tagFilter = "bc", onlyEngaged = false, scheduledAt = DateTime.UtcNow.AddDays(1) }).Ok()).GetProperty("id").GetInt64();
        // Starting a broadcast scheduled for tomorrow leaves it scheduled. It can then be paused
        // and cancelled, and once cancelled it cannot be started again.
        Assert.Equal("scheduled", (await Api.Post($"/api/broadcasts/{scheduled}/start", new { }).Ok()).GetProperty("status").GetString());
        Assert.Equal("paused", (await Api.Post($"/api/broadcasts/{scheduled}/pause", new { }).Ok()).GetProperty("status").GetString());
        Assert.Equal("cancelled", (await Api.Post($"/api/broadcasts/{scheduled}/cancel", new { }).Ok()).GetProperty("status").GetString());
        await Api.Post($"/api/broadcasts/{scheduled}/start", new { }).Ok(400);
        // Deleting a broadcast that is not running answers 204 and removes it.
        await Api.DeleteAsync($"/api/broadcasts/{scheduled}").Ok(204);
        Assert.DoesNotContain((await Api.GetAsync("/api/broadcasts").Ok()).EnumerateArray(), x => x.GetProperty("id").GetInt64() == scheduled);

        // A running broadcast is not deleted.
        Assert.Equal("running", await Act("start"));
        // The delete still answers 204, yet the running broadcast stays listed until it is
        // cancelled.
        await Api.DeleteAsync($"/api/broadcasts/{id}").Ok(204);
        Assert.Contains((await Api.GetAsync("/api/broadcasts").Ok()).EnumerateArray(), x => x.GetProperty("id").GetInt64() == id);
        Assert.Equal("cancelled", await Act("cancel"));
    }

    [Fact]
    public async Task The_broadcast_worker_paces_sends_skips_opt_outs_and_reports_progress()
    {
        await app.Linked();
        var progress = new ConcurrentQueue<JsonElement>();
        // Joins the crm hub through the test server's handler over long polling and collects every
        // broadcast event. A concurrent queue is used because the handler runs off the test
        // thread.
        await using var hub = new HubConnectionBuilder()
            .WithUrl(new Uri(app.Server.BaseAddress, "hubs/crm"), o => { o.HttpMessageHandlerFactory = _ => app.Server.CreateHandler(); o.Transports = HttpTransportType.LongPolling; })
            .Build();
        hub.On<JsonElement>("broadcast", b => progress.Enqueue(b));
        await hub.StartAsync();

        var ids = new[] { await Known("Uma Drip", "971509990040"), await Known("Vic Drip", "971509990041"), await Known("Wes Drip", "971509990042") };
        // Fixed 5 s spacing and no sending window, so only the delay paces the three sends.
        var id = (await Api.Post("/api/broadcasts", new { name = "Drip", message = "Hello {first_name}!", contactIds = ids, onlyEngaged = false, minDelaySeconds = 5, maxDelaySeconds = 5, windowStart = (string?)null, windowEnd = (string?)null }).Ok()).GetProperty("id").GetInt64();
        await Api.Post($"/api/broadcasts/{id}/start", new { }).Ok();
        // The opt-out is set right after start. With 5 s between sends the third recipient is
        // reached about 10 s later, and it is skipped rather than sent.
        await Api.PutAsJsonAsync($"/api/contacts/{ids[2]}", new { optOut = true }).Ok();

        var done = await WaFixture.Until(async () => (await Api.GetAsync("/api/broadcasts").Ok()).EnumerateArray().Single(b => b.GetProperty("id").GetInt64() == id),
            b => b.GetProperty("status").GetString() == "done");
        Assert.Equal((2, 0), (done.GetProperty("sent").GetInt32(), done.GetProperty("failed").GetInt32()));
        var recipients = (await Api.GetAsync($"/api/broadcasts/{id}/recipients").Ok()).EnumerateArray().ToArray();
        Assert.Equal(["sent", "sent", "skipped"], recipients.Select(r => r.GetProperty("status").GetString()));
        var gap = recipients[1].GetProperty("sentAt").GetDateTime() - recipients[0].GetProperty("sentAt").GetDateTime();
        // Half a second below the 5 s delay is allowed for timing jitter.
        Assert.True(gap >= TimeSpan.FromSeconds(4.5), $"only {gap} between sends");
        Assert.Equal(["Hello Uma!"], await Received("971509990040"));
        Assert.Empty(await Received("971509990042"));
        // Messages sent by a broadcast are stored with origin campaign.
        Assert.Equal("campaign", (await Api.GetAsync($"/api/contacts/{ids[1]}/messages").Ok())[0].GetProperty("origin").GetString());
        // The hub must also have pushed a done event for this broadcast. Until polls the queue
        // until one appears.
        await WaFixture.Until(() => Task.FromResult(progress.Any(p => p.GetProperty("id").GetInt64() == id && p.GetProperty("status").GetString() == "done")), x => x);
    }

    [Fact]
    public async Task The_broadcast_worker_holds_for_the_batch_pause_the_daily_cap_and_the_sending_window()
    {
        await app.Linked();
        // Typing simulation is turned off and the hours time zone is set to UTC, so the window
        // below uses the same clock as DateTime.UtcNow.
        await Api.PutAsJsonAsync("/api/settings", new { simulateTyping = false, hours = new { timeZone = "UTC" } }).Ok();
        var ids = new[] { await Known("Xia Hold", "971509990050"), await Known("Yan Hold", "971509990051") };
        async Task<long> Start(object pacing)
        {
            var body = JsonSerializer.SerializeToNode(new { name = "Hold", message = "Hi", contactIds = ids, onlyEngaged = false, minDelaySeconds = 5, maxDelaySeconds = 5 })!.AsObject();
            // Each pacing field overrides the base body. DeepClone is needed because a JsonNode
            // that already has a parent cannot be added to another object.
            foreach (var p in JsonSerializer.SerializeToNode(pacing)!.AsObject()) body[p.Key] = p.Value?.DeepClone();
            var id = (await Api.Post("/api/broadcasts", body).Ok()).GetProperty("id").GetInt64();
            await Api.Post($"/api/broadcasts/{id}/start", new { }).Ok();
            return id;
        }
        async Task<JsonElement> Get(long id) => (await Api.GetAsync("/api/broadcasts").Ok()).EnumerateArray().Single(b => b.GetProperty("id").GetInt64() == id);

        var now = DateTime.UtcNow.TimeOfDay;
        var batch = await Start(new { batchSize = 1, batchPauseMinutes = 1, windowStart = (string?)null, windowEnd = (string?)null });
        var capped = await Start(new { dailyCap = 1, windowStart = (string?)null, windowEnd = (string?)null });
        // A window from two to three hours ahead is closed now. The hh format wraps past midnight,
        // so 23:30 plus 2 h gives 01:30.
        var closed = await Start(new { windowStart = now.Add(TimeSpan.FromHours(2)).ToString(@"hh\:mm"), windowEnd = now.Add(TimeSpan.FromHours(3)).ToString(@"hh\:mm") });
        try
        {
            var b = await WaFixture.Until(() => Get(batch), x => x.GetProperty("sent").GetInt32() == 1);
            // With batch size 1 and a one-minute pause, the next send after the first is set more
            // than 45 s out.
            Assert.True(b.GetProperty("nextSendAt").GetDateTime().ToUniversalTime() > DateTime.UtcNow.AddSeconds(45));
            // A daily cap of 1 pushes nextSendAt beyond 23 hours once one message is out. The
            // ValueKind check skips polls where it is not yet a string.
            var c = await WaFixture.Until(() => Get(capped), x => x.GetProperty("nextSendAt").ValueKind == JsonValueKind.String && x.GetProperty("nextSendAt").GetDateTime().ToUniversalTime() > DateTime.UtcNow.AddHours(23));
            Assert.Equal(1, c.GetProperty("sent").GetInt32());
            Assert.Equal(0, (await Get(closed)).GetProperty("sent").GetInt32());
        }
        finally
        {
            // Cancels all three even when an assertion above fails.
            foreach (var id in new[] { batch, capped, closed }) await Api.Post($"/api/broadcasts/{id}/cancel", new { }).Ok();
            await Api.PutAsJsonAsync("/api/settings", new { simulateTyping = false }).Ok();
        }
    }
}
