using System.Net.Http.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;

namespace WaCrm.Api.Tests;

/// <summary>The real Program on a database of its own (in the cluster scripts/test.sh starts) and
/// a data folder of its own. Settings go in through UseSetting so Program reads them at start.</summary>
public class CrmFactory : WebApplicationFactory<Program>
{
    public string DataDir { get; } = Directory.CreateTempSubdirectory("wacrm-test-").FullName;
    public Dictionary<string, string?> Settings { get; } = new();

    public CrmFactory(string mode, params (string Key, string? Value)[] settings)
    {
        var pg = Environment.GetEnvironmentVariable("WACRM_TEST_PG")
            ?? throw new InvalidOperationException("WACRM_TEST_PG is not set: run the tests with scripts/test.sh");
        Settings["ConnectionStrings:Crm"] = $"{pg};Database=wacrm_{Guid.NewGuid():N}";
        Settings["App:Mode"] = mode;
        Settings["WhatsApp:DataDir"] = DataDir;
        Settings["WhatsApp:AutoStart"] = "false";
        foreach (var (k, v) in settings) Settings[k] = v;
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        foreach (var (k, v) in Settings) builder.UseSetting(k, v);
    }

    /// <summary>A client with its own cookie jar, over https so SaaS's secure cookie comes back.</summary>
    public HttpClient Client() => CreateClient(new WebApplicationFactoryClientOptions { BaseAddress = new Uri("https://localhost") });

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        try { Directory.Delete(DataDir, true); } catch { }
    }
}

public static class Http
{
    public static async Task<HttpResponseMessage> Post(this HttpClient c, string url, object body) => await c.PostAsJsonAsync(url, body);

    /// <summary>Posts and asserts the status, answering the JSON body.</summary>
    public static async Task<System.Text.Json.JsonElement> Ok(this Task<HttpResponseMessage> call, int status = 200)
    {
        var r = await call;
        var text = await r.Content.ReadAsStringAsync();
        Xunit.Assert.True((int)r.StatusCode == status, $"{r.RequestMessage?.Method} {r.RequestMessage?.RequestUri} answered {(int)r.StatusCode}, wanted {status}: {text}");
        return text.Length == 0 ? default : System.Text.Json.JsonDocument.Parse(text).RootElement.Clone();
    }
}
