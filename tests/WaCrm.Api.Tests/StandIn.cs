using System.Diagnostics;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using Xunit;

namespace WaCrm.Api.Tests;

/// <summary>A node stand-in from stubs/, on a free loopback port, stopped by its process id.</summary>
public sealed class StandIn : IDisposable
{
    public static readonly string Root = FindRoot();
    private readonly Process _process;
    public int Port { get; }
    public string Url => $"http://127.0.0.1:{Port}/";
    public HttpClient Http { get; }

    public StandIn(string script, params (string Key, string Value)[] env)
    {
        // Binding to port 0 lets the OS choose a free port. The listener is stopped before node
        // starts so the script can bind that port itself.
        var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        l.Start();
        Port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        var psi = new ProcessStartInfo("node", [Path.Combine(Root, "stubs", script), Port.ToString()]) { RedirectStandardOutput = true };
        foreach (var (k, v) in env) psi.Environment[k] = v;
        _process = Process.Start(psi)!;
        Http = new HttpClient { BaseAddress = new Uri(Url) };
        // Allows up to 100 refused connects, 100 ms apart (about 10 s). The 101st failure escapes
        // the filter and the constructor throws.
        for (var i = 0; ; i++)
        {
            try { using var c = new TcpClient("127.0.0.1", Port); break; }
            catch (SocketException) when (i < 100) { Thread.Sleep(100); }
        }
    }

    public async Task<JsonElement> Post(string path, object body) => await Http.PostAsJsonAsync(path, body).Ok();
    public async Task<JsonElement> Get(string path) => await Http.GetAsync(path).Ok();

    public void Dispose()
    {
        try { _process.Kill(true); _process.WaitForExit(5000); } catch { }
        Http.Dispose();
    }

    private static string FindRoot()
    {
        var d = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(d.FullName, "stubs"))) d = d.Parent!;
        return d.FullName;
    }
}
