/*
 * Drives the owner-facing REST API of one signed-in Desktop application end to end: contacts with
 * search, filters, bot pausing and timeline, CSV export and import, dashboard totals, documents
 * and file downloads, templates, settings and the AI key, external API keys and signed webhooks.
 * Calls go through the owner's cookie-carrying client, and the Ok extension asserts the status and
 * hands back the parsed JSON. xUnit shares one fixture, and so one database, across every test in
 * the class. The tests therefore use distinct names, phones and tags, and assert on differences or
 * filtered subsets rather than absolute totals.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using WaCrm.Api.Services;
using Xunit;

namespace WaCrm.Api.Tests;

/// <summary>
/// xUnit builds the OwnerFixture once for the whole class, so contacts created by one test stay
/// visible to the others.
/// </summary>
public class CrmApiTests(OwnerFixture app) : IClassFixture<OwnerFixture>
{
    /// <summary>
    /// The owner client signed in during fixture initialisation; its cookie jar carries the session
    /// on every call.
    /// </summary>
    private HttpClient Api => app.Api;

    /// <summary>
    /// Ok asserts a 200 before the id is read, so a rejected contact fails here with the response
    /// body in the message.
    /// </summary>
    private async Task<long> NewContact(object body) => (await Api.Post("/api/contacts", body).Ok()).GetProperty("id").GetInt64();

    /// <summary>
    /// Names are sorted so the assertions do not depend on the order the server lists contacts in.
    /// </summary>
    private async Task<string[]> Names(string query) =>
        (await Api.GetAsync("/api/contacts?" + query).Ok()).EnumerateArray().Select(c => c.GetProperty("name").GetString()!).Order().ToArray();

    [Fact]
    public async Task Contacts_create_filter_get_update_bot_delete_and_timeline()
    {
        // The duplicate "vip" and the blank tag check that the stored tag list collapses to just
        // ["vip"].
        var ada = await NewContact(new { name = "Ada Filter", phone = "0501110001", email = "ada@filters.test", company = "Lovelace Ltd", tags = new[] { "vip", "vip", " " }, notes = "likes engines" });
        // Bob's phone carries a plus sign and spaces; stage, externalRef and source give the
        // searches below distinct fields to hit.
        var bob = await NewContact(new { name = "Bob Filter", phone = "+971 50 111 0002", stage = "Quoted", tags = new[] { "vip" }, externalRef = "ORD-77", source = "fair" });
        var got = await Api.GetAsync($"/api/contacts/{ada}").Ok();
        // Normalised with the default country code; tags trimmed and deduplicated; source defaults to manual.
        Assert.Equal(("971501110001", "New", "manual"), (got.GetProperty("phone").GetString(), got.GetProperty("stage").GetString(), got.GetProperty("source").GetString()));
        Assert.Equal(["vip"], got.GetProperty("tags").EnumerateArray().Select(t => t.GetString()));

        // Search matches the company ignoring case ("LOVELACE" finds "Lovelace Ltd"), the notes,
        // and the externalRef ("ord-77" finds "ORD-77"). It also matches "1110002", a digit run
        // that only exists in Bob's phone once its spaces are dropped.
        Assert.Equal(["Ada Filter"], await Names("search=LOVELACE"));
        Assert.Equal(["Ada Filter"], await Names("search=engines"));
        Assert.Equal(["Bob Filter"], await Names("search=ord-77"));
        Assert.Equal(["Bob Filter"], await Names("search=1110002"));
        // "filter" is in both names, so only the Quoted stage narrows the result to Bob.
        Assert.Equal(["Bob Filter"], await Names("stage=Quoted&search=filter"));
        // Exact equality depends on no other contact in this class being tagged vip; filter=groups
        // expects none, since only people are created here.
        Assert.Equal(["Ada Filter", "Bob Filter"], await Names("tag=vip&filter=people"));
        Assert.Empty(await Names("filter=groups"));

        // Pausing puts Ada under filter=paused and resuming takes her out again, so the filter
        // follows the current bot state.
        await Api.Post($"/api/contacts/{ada}/bot", new { paused = true }).Ok();
        Assert.Equal(["Ada Filter"], await Names("filter=paused"));
        await Api.Post($"/api/contacts/{ada}/bot", new { paused = false }).Ok();
        Assert.Empty(await Names("filter=paused"));

        // A stage change writes an activity; an unknown stage is ignored.
        var updated = await Api.PutAsJsonAsync($"/api/contacts/{ada}", new { stage = "Interested", dealValue = 1200.5m }).Ok();
        Assert.Equal("Interested", updated.GetProperty("stage").GetString());
        // The unknown stage still answers 200, but the re-read shows the earlier "Interested" is
        // kept.
        await Api.PutAsJsonAsync($"/api/contacts/{ada}", new { stage = "Bogus" }).Ok();
        Assert.Equal("Interested", (await Api.GetAsync($"/api/contacts/{ada}").Ok()).GetProperty("stage").GetString());
        // Only the first entry the timeline endpoint returns is checked for the stage-change text.
        Assert.Contains("Stage New → Interested", (await Api.GetAsync($"/api/contacts/{ada}/timeline").Ok())[0].GetProperty("text").GetString());

        var summary = await Api.GetAsync("/api/pipeline/summary").Ok();
        // The check uses at least 2 rather than exactly 2, so other vip contacts in the shared
        // database would not break it.
        Assert.Contains(summary.EnumerateArray(), t => t.GetProperty("tag").GetString() == "vip" && t.GetProperty("count").GetInt32() >= 2);

        // A 204 has an empty body, so Ok returns a default JsonElement; the follow-up GET confirms
        // the contact is gone with a 404.
        await Api.DeleteAsync($"/api/contacts/{bob}").Ok(204);
        await Api.GetAsync($"/api/contacts/{bob}").Ok(404);
    }

    [Fact]
    public async Task Export_then_import_gives_back_the_contacts_and_updates_by_phone()
    {
        // The comma and double quotes in Cara's name make the exporter quote and escape the field,
        // and the round trip proves the importer reads them back. Every exported column is filled,
        // including optOut.
        await NewContact(new { name = "Cara, \"CSV\"", phone = "971502220001", email = "cara@csv.test", company = "Quote Co", stage = "Won", tags = new[] { "csv", "gold" }, dealValue = 99.95m, externalRef = "C-1", optOut = true });
        await NewContact(new { name = "Dan Csv", phone = "971502220002", tags = new[] { "csv" } });
        // The body is read as raw text because it is CSV, not JSON, so Ok is not used.
        var csv = await (await Api.GetAsync("/api/contacts/export")).Content.ReadAsStringAsync();
        // TrimStart drops a leading byte order mark if the export writes one, so the header check
        // holds either way.
        Assert.StartsWith("name,phone,email,company,stage,tags,deal_value", csv.TrimStart('\uFEFF'));

        // The snapshot is taken before deletion; each contact becomes one string via Row and is
        // sorted so that order does not matter.
        var before = (await Api.GetAsync("/api/contacts?tag=csv").Ok()).EnumerateArray().Select(Row).Order().ToArray();
        // Every csv-tagged contact is deleted, so the import has to create them all again; updated
        // = 0 confirms no phone matched an existing contact.
        foreach (var c in (await Api.GetAsync("/api/contacts?tag=csv").Ok()).EnumerateArray())
            await Api.DeleteAsync($"/api/contacts/{c.GetProperty("id").GetInt64()}").Ok(204);

        var result = await Api.Post("/api/contacts/import", new { csv, tag = (string?)null }).Ok();
        Assert.Equal(0, result.GetProperty("updated").GetInt32());
        // Row leaves out ids, which change when contacts are recreated, so the snapshot and the
        // re-imported rows can be compared directly.
        Assert.Equal(before, (await Api.GetAsync("/api/contacts?tag=csv").Ok()).EnumerateArray().Select(Row).Order().ToArray());

        // Same phone again: updated with the row's non-empty values; rows without a phone skipped.
        var again = await Api.Post("/api/contacts/import", new { csv = "Phone,Name,Company\n0502220002,,New Co\nno phone,Eve,\n", tag = "fair-2026" }).Ok();
        Assert.Equal((0, 1, 1), (again.GetProperty("created").GetInt32(), again.GetProperty("updated").GetInt32(), again.GetProperty("skipped").GetInt32()));
        var dan = (await Api.GetAsync("/api/contacts?search=Dan Csv").Ok())[0];
        // The import tag is appended after Dan's existing csv tag, and the non-empty Company cell
        // replaces his company.
        Assert.Equal(("New Co", "csv,fair-2026"), (dan.GetProperty("company").GetString(), string.Join(',', dan.GetProperty("tags").EnumerateArray().Select(t => t.GetString()))));

        // JsonElement.ToString gives a string's value or a number's or bool's raw JSON text, so
        // dealValue 99.95 and optOut true compare as text; tags are joined with ';' in their
        // listed order.
        static string Row(JsonElement c) => string.Join('|', new[] { "name", "phone", "email", "company", "stage", "dealValue", "externalRef", "optOut" }
            .Select(k => c.GetProperty(k).ToString()).Append(string.Join(';', c.GetProperty("tags").EnumerateArray().Select(t => t.GetString()))));
    }

    [Fact]
    public async Task Dashboard_counts_the_data_made()
    {
        // Taking a before snapshot lets the counts left by other tests cancel out in the
        // differences below.
        var before = await Api.GetAsync("/api/dashboard").Ok();
        await NewContact(new { name = "Dash Won", phone = "971503330001", stage = "Won", dealValue = 500m });
        await NewContact(new { name = "Dash Open", phone = "971503330002", stage = "Quoted", dealValue = 200m });
        var after = await Api.GetAsync("/api/dashboard").Ok();
        decimal D(JsonElement e, string k) => e.GetProperty(k).GetDecimal();
        Assert.Equal(2, after.GetProperty("totalContacts").GetInt32() - before.GetProperty("totalContacts").GetInt32());
        Assert.Equal(2, after.GetProperty("contactsToday").GetInt32() - before.GetProperty("contactsToday").GetInt32());
        // Only the Won contact adds to wonValue (+500), while the Quoted one adds to inPipeline
        // (+200).
        Assert.Equal(500m, D(after, "wonValue") - D(before, "wonValue"));
        Assert.Equal(200m, D(after, "inPipeline") - D(before, "inPipeline"));
        // The check uses at least 500 because other Won contacts in the shared database, such as
        // Cara, also add to that stage's value.
        Assert.Contains(after.GetProperty("stages").EnumerateArray(), s => s.GetProperty("stage").GetString() == "Won" && s.GetProperty("value").GetDecimal() >= 500m);
    }

    [Fact]
    public async Task Documents_and_templates()
    {
        // The upload part must be named "file"; "keywords" is sent as an ordinary form field
        // beside it.
        var form = new MultipartFormDataContent
        {
            { new ByteArrayContent("%PDF-1.4 price list"u8.ToArray()) { Headers = { ContentType = new MediaTypeHeaderValue("application/pdf") } }, "file", "prices.pdf" },
            { new StringContent("Keywords here"), "keywords" },
        };
        var doc = await Api.PostAsync("/api/documents", form).Ok();
        var id = doc.GetProperty("id").GetInt64();
        // The title defaults to the file name without its extension. The size of 19 is the byte
        // count of "%PDF-1.4 price list": 8 + 1 + 5 + 1 + 4.
        Assert.Equal(("prices", 19L), (doc.GetProperty("title").GetString(), doc.GetProperty("size").GetInt64()));
        await Api.PutAsJsonAsync($"/api/documents/{id}", new { title = "Price list", keywords = "price, cost" }).Ok();
        Assert.Contains((await Api.GetAsync("/api/documents").Ok()).EnumerateArray(), d => d.GetProperty("title").GetString() == "Price list");

        // Without inline, the file comes back as an attachment whose disposition names the
        // original "prices.pdf".
        var named = await Api.GetAsync($"/api/files/{id}");
        Assert.Equal(("%PDF-1.4 price list", "prices.pdf"), (await named.Content.ReadAsStringAsync(), named.Content.Headers.ContentDisposition?.FileName));
        // With inline=true, a PDF comes back with no Content-Disposition header at all.
        Assert.Null((await Api.GetAsync($"/api/files/{id}?inline=true")).Content.Headers.ContentDisposition);
        await Api.DeleteAsync($"/api/files/{id}").Ok(204);
        await Api.GetAsync($"/api/files/{id}").Ok(404);

        // A page uploaded as HTML is only ever a download, so it can't run on the app's origin.
        var page = new MultipartFormDataContent { { new ByteArrayContent("<p>Hi</p>"u8.ToArray()) { Headers = { ContentType = new MediaTypeHeaderValue("text/html") } }, "file", "page.html" } };
        var pageId = (await Api.PostAsync("/api/documents", page).Ok()).GetProperty("id").GetInt64();
        // Even when inline=true is asked for, the HTML file still comes back with an attachment
        // file name.
        Assert.Equal("page.html", (await Api.GetAsync($"/api/files/{pageId}?inline=true")).Content.Headers.ContentDisposition?.FileName);

        var t = await Api.Post("/api/templates", new { title = "Hello", body = "Hi {name}", category = "greet", shortcut = "/hi" }).Ok();
        var tid = t.GetProperty("id").GetInt64();
        // The update goes as a POST to the template's id, with the whole template resent.
        await Api.Post($"/api/templates/{tid}", new { title = "Hello!", body = "Hi {first_name}", category = "greet", shortcut = "/hi" }).Ok();
        // Single also asserts that exactly one template carries this id after the update.
        Assert.Equal("Hi {first_name}", (await Api.GetAsync("/api/templates").Ok()).EnumerateArray().Single(x => x.GetProperty("id").GetInt64() == tid).GetProperty("body").GetString());
        await Api.DeleteAsync($"/api/templates/{tid}").Ok(204);
        Assert.DoesNotContain((await Api.GetAsync("/api/templates").Ok()).EnumerateArray(), x => x.GetProperty("id").GetInt64() == tid);
    }

    [Fact]
    public async Task Settings_and_the_AI_key()
    {
        // A whole AppSettings object is sent, so its properties serialise with their defaults
        // apart from the three set here.
        await Api.PutAsJsonAsync("/api/settings", new AppSettings { BusinessName = "Saved Biz", DailySendLimit = 42, Hours = new BusinessHours { TimeZone = "UTC" } }).Ok();
        var read = await Api.GetAsync("/api/settings").Ok();
        // The saved values are read back nested under the "settings" property of the response.
        Assert.Equal(("Saved Biz", 42, "UTC"), (read.GetProperty("settings").GetProperty("businessName").GetString(),
            read.GetProperty("settings").GetProperty("dailySendLimit").GetInt32(), read.GetProperty("settings").GetProperty("hours").GetProperty("timeZone").GetString()));

        // The presence of a key is reported as the hasAiKey flag, and the key text itself must
        // never appear in the settings response.
        await Api.PutAsJsonAsync("/api/settings/ai-key", new { key = "sk-test-secret" }).Ok();
        var withKey = await (await Api.GetAsync("/api/settings")).Content.ReadAsStringAsync();
        Assert.Contains("\"hasAiKey\":true", withKey);
        Assert.DoesNotContain("sk-test-secret", withKey);
        // Saving a blank key clears it, and hasAiKey returns to false.
        await Api.PutAsJsonAsync("/api/settings/ai-key", new { key = " " }).Ok();
        Assert.False((await Api.GetAsync("/api/settings").Ok()).GetProperty("hasAiKey").GetBoolean());
    }

    [Fact]
    public async Task Api_keys_open_ext_v1_until_revoked()
    {
        // The raw key is read from the creation response; the listing checked below shows neither
        // it nor its hash.
        var created = await Api.Post("/api/api-keys", new { name = "Shop site" }).Ok();
        var key = created.GetProperty("key").GetString()!;
        // A fresh client without the owner's cookie, so access to /ext/v1 rests on the X-Api-Key
        // header alone.
        var ext = app.CreateClient();
        ext.DefaultRequestHeaders.Add("X-Api-Key", key);
        await ext.GetAsync("/ext/v1/status").Ok();

        var listed = await Api.GetAsync("/api/api-keys").Ok();
        Assert.DoesNotContain(key, listed.ToString());
        Assert.DoesNotContain(ExternalApiHash(key), listed.ToString());
        // lastUsedAt is a string here because the status call above used the key.
        Assert.Equal(JsonValueKind.String, listed[0].GetProperty("lastUsedAt").ValueKind);

        await Api.DeleteAsync($"/api/api-keys/{created.GetProperty("id").GetInt64()}").Ok(204);
        // After the key is revoked, the same header is refused with 401.
        await ext.GetAsync("/ext/v1/status").Ok(401);
    }

    /// <summary>
    /// ExternalApi.Hash is used to confirm that the listing exposes no derived form of the key
    /// either.
    /// </summary>
    private static string ExternalApiHash(string raw) => WaCrm.Api.Api.ExternalApi.Hash(raw);

    [Fact]
    public async Task Webhooks_deliver_signed_events_filtered_by_their_list_and_test_reports_the_status()
    {
        using var all = new Receiver();
        using var stages = new Receiver { Status = 202 };
        // An empty secret makes the server create one, which the response returns so the signature
        // can be checked.
        var hook = await Api.Post("/api/webhooks", new { url = all.Url, events = "*", secret = "", enabled = true }).Ok();
        var secret = hook.GetProperty("secret").GetString()!;
        Assert.NotEmpty(secret);
        var stageHook = await Api.Post("/api/webhooks", new { url = stages.Url, events = "lead.stage_changed", secret = "s3", enabled = true }).Ok();
        // An event list naming an unknown event is refused with 400.
        await Api.Post("/api/webhooks", new { url = all.Url, events = "no.such.event" }).Ok(400);

        var id = await NewContact(new { name = "Hook Hank", phone = "971504440001" });
        var hit = await all.Next("contact.created");
        // The signature header is "sha256=" followed by WebhookService.Sign over the exact body
        // received, using the hook's secret.
        Assert.Equal("sha256=" + WebhookService.Sign(secret, hit.Body), hit.Signature);
        Assert.Contains("Hook Hank", hit.Body);

        await Api.PutAsJsonAsync($"/api/contacts/{id}", new { stage = "Won" }).Ok();
        var stageHit = await stages.Next("lead.stage_changed");
        Assert.Equal("sha256=" + WebhookService.Sign("s3", stageHit.Body), stageHit.Signature);
        // The stage hook's list leaves the other events out.
        Assert.DoesNotContain(stages.Hits, h => h.Event != "lead.stage_changed");

        var stageHookId = stageHook.GetProperty("id").GetInt64();
        // The test delivery reports the receiver's own status code, 202 for this receiver.
        Assert.Equal(202, (await Api.Post($"/api/webhooks/{stageHookId}/test", new { }).Ok()).GetProperty("status").GetInt32());
        // Setting enabled to false is checked through the listing; the hook is then deleted.
        await Api.PutAsJsonAsync($"/api/webhooks/{stageHookId}", new { url = stages.Url, events = "*", secret = "s3", enabled = false }).Ok();
        Assert.False((await Api.GetAsync("/api/webhooks").Ok()).EnumerateArray().Single(w => w.GetProperty("id").GetInt64() == stageHookId).GetProperty("enabled").GetBoolean());
        await Api.DeleteAsync($"/api/webhooks/{stageHookId}").Ok(204);
    }
}
