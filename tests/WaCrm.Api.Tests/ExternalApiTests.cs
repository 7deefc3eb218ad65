/*
 * Tests the key-protected /ext/v1 API against a linked WhatsApp number running on the fixture's
 * WhatsApp Web server. Each test creates its own API key through the owner's /api/api-keys and
 * sends it as a Bearer token. Messages go out by phone or external reference, optionally from a
 * chosen sender number, and the test then reads what reached the phone through the server's
 * control endpoints. Contacts are created, merged by phone, looked up by phone or reference, and
 * given follow-ups that appear in the owner's follow-up list with origin "api".
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;

namespace WaCrm.Api.Tests;

public class ExternalApiTests(WaFixture app) : IClassFixture<WaFixture>
{
    /// <summary>
    /// Each call makes a new key, so tests never share credentials; this client sends it as a
    /// Bearer token rather than X-Api-Key.
    /// </summary>
    private async Task<HttpClient> Ext()
    {
        var key = (await app.Api.Post("/api/api-keys", new { name = "shop" }).Ok()).GetProperty("key").GetString()!;
        var c = app.CreateClient();
        c.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", key);
        return c;
    }

    [Fact]
    public async Task Status_check_send_text_file_and_upload_with_a_chosen_sender()
    {
        await app.Linked();
        // Registers this number on the phone side so the WhatsApp check below finds it.
        await app.WhatsApp.Post("control/contacts", new { phone = WaFixture.Phone, number = "971509990060", saved = false });
        var ext = await Ext();
        // Both a request with no key and one with an unknown key are refused with 401.
        await app.CreateClient().GetAsync("/ext/v1/status").Ok(401);
        var wrong = app.CreateClient();
        wrong.DefaultRequestHeaders.Add("X-Api-Key", "wcrm_nope");
        await wrong.GetAsync("/ext/v1/status").Ok(401);

        var status = await ext.GetAsync("/ext/v1/status").Ok();
        Assert.True(status.GetProperty("connected").GetBoolean());
        // The local form 0509990060 is checked as the registered number, while 0509990069 was
        // never registered and answers false. "12" is refused with 400.
        Assert.True((await ext.GetAsync("/ext/v1/check/0509990060").Ok()).GetProperty("onWhatsApp").GetBoolean());
        Assert.False((await ext.GetAsync("/ext/v1/check/0509990069").Ok()).GetProperty("onWhatsApp").GetBoolean());
        await ext.GetAsync("/ext/v1/check/12").Ok(400);

        // The "from" value picks the sending number; externalRef ORD-1 stored here lets the later
        // calls address the contact by reference.
        var text = await ext.Post("/ext/v1/messages/text", new { to = "0509990060", text = "Your order shipped", name = "Zoe", externalRef = "ORD-1", from = WaFixture.Phone }).Ok();
        Assert.Equal("sent", text.GetProperty("status").GetString());
        // mimeType is null, and the phone later shows "application/pdf" for this document.
        await ext.Post("/ext/v1/messages/file", new { to = "ORD-1", fileName = "invoice.pdf", mimeType = (string?)null, base64 = Convert.ToBase64String("%PDF"u8.ToArray()), caption = "Invoice", from = "1" }).Ok();
        // A multipart upload names the recipient in a "to" form field, here again by reference.
        var form = new MultipartFormDataContent { { new ByteArrayContent("a,b"u8.ToArray()), "file", "list.csv" }, { new StringContent("ORD-1"), "to" } };
        await ext.PostAsync("/ext/v1/messages/upload", form).Ok();
        // A "from" number that is not a linked account is refused with 400 and an "Unknown sending
        // number" error.
        Assert.Contains("Unknown sending number", (await ext.Post("/ext/v1/messages/text", new { to = "ORD-1", text = "x", name = "", externalRef = "", from = "971599999999" }).Ok(400)).GetProperty("error").GetString());

        var onPhone = (await app.WhatsApp.Get($"control/messages?phone={WaFixture.Phone}&chat=971509990060@c.us")).EnumerateArray().ToArray();
        // The phone side received the text and then the two files as documents, in the order they
        // were sent.
        Assert.Equal(["chat", "document", "document"], onPhone.Select(m => m.GetProperty("type").GetString()));
        Assert.Equal(("application/pdf", "list.csv"), (onPhone[1].GetProperty("mimetype").GetString(), onPhone[2].GetProperty("filename").GetString()));
        // All three messages are listed under the contact when it is looked up by its reference.
        Assert.Equal(3, (await ext.GetAsync("/ext/v1/contacts/ORD-1/messages").Ok()).GetArrayLength());
    }

    [Fact]
    public async Task Contacts_create_or_update_read_by_phone_or_ref_and_follow_ups()
    {
        var ext = await Ext();
        // A local phone is normalised to 971509990070, and the given stage is kept.
        var made = await ext.Post("/ext/v1/contacts", new { phone = "0509990070", name = "Ida Ext", tags = new[] { "web" }, externalRef = "CUST-9", stage = "Quoted" }).Ok();
        Assert.Equal(("971509990070", "Quoted"), (made.GetProperty("phone").GetString(), made.GetProperty("stage").GetString()));
        // The same number with a plus sign matches the existing contact.
        var again = await ext.Post("/ext/v1/contacts", new { phone = "+971509990070", tags = new[] { "vip", "web" }, stage = "Nope", email = "ida@ext.test" }).Ok();
        Assert.Equal(made.GetProperty("id").GetInt64(), again.GetProperty("id").GetInt64());
        // Tags merge in order (web then vip, no duplicate), the unknown stage "Nope" is ignored,
        // leaving Quoted, and the new email is added.
        Assert.Equal(("web,vip", "Quoted", "ida@ext.test"), (string.Join(',', again.GetProperty("tags").EnumerateArray().Select(t => t.GetString())), again.GetProperty("stage").GetString(), again.GetProperty("email").GetString()));

        // A contact can be read by external reference or by phone, and an unknown reference
        // answers 404.
        Assert.Equal("Ida Ext", (await ext.GetAsync("/ext/v1/contacts/CUST-9").Ok()).GetProperty("name").GetString());
        Assert.Equal("Ida Ext", (await ext.GetAsync("/ext/v1/contacts/0509990070").Ok()).GetProperty("name").GetString());
        await ext.GetAsync("/ext/v1/contacts/NOPE-1").Ok(404);

        var fu = await ext.Post("/ext/v1/followups", new { to = "CUST-9", dueAt = DateTime.UtcNow.AddDays(1), message = "Renewal due" }).Ok();
        var row = (await app.Api.GetAsync("/api/follow-ups?contactId=" + fu.GetProperty("contactId").GetInt64()).Ok())[0];
        // A follow-up made through the API shows origin "api" and is not cancelled on reply.
        Assert.Equal(("api", false, "Renewal due"), (row.GetProperty("origin").GetString(), row.GetProperty("cancelOnReply").GetBoolean(), row.GetProperty("message").GetString()));
    }
}
