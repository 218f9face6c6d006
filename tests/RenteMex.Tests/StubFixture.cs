using Microsoft.AspNetCore.Builder;
using RenteMex.Session;
using RenteMex.Stubs;
using Xunit;

namespace RenteMex.Tests;

/// <summary>
/// One test's world: the server stand-in on 127.0.0.1 (free port), RENTEMEX_CONTROL_URL and
/// RENTEMEX_HOSTED_API pointed at it, and a fresh XDG_DATA_HOME. Disposing stops every hub's sessions.
/// </summary>
public sealed class StubFixture : IDisposable
{
    public WebApplication App { get; }
    public string Url { get; }
    public StubState State => App.State();
    private readonly List<MailboxHub> _hubs = new();
    private readonly List<string> _dirs = new();

    public StubFixture()
    {
        NewDataDir();
        App = StubServer.Start("http://127.0.0.1:0");
        Url = App.Urls.First();
        Environment.SetEnvironmentVariable("RENTEMEX_CONTROL_URL", Url);
        Environment.SetEnvironmentVariable("RENTEMEX_HOSTED_API", Url);
        Environment.SetEnvironmentVariable("RENTEMEX_LAN_BROADCAST", "0");
    }

    /// <summary>Points LocalApplicationData at a fresh folder (a new, empty device).</summary>
    public string NewDataDir()
    {
        var dir = Directory.CreateTempSubdirectory("rentemex-test-").FullName;
        _dirs.Add(dir);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
        return dir;
    }

    public MailboxHub Hub()
    {
        var hub = new MailboxHub();
        _hubs.Add(hub);
        return hub;
    }

    public static string NewWords()
        => string.Join(" ", Enumerable.Range(0, 12).Select(_ => "word" + Random.Shared.Next(100000, 999999)));

    /// <summary>Creates a mesh account through the hub as the app does and returns its session.</summary>
    public async Task<MailSession> CreateMeshAsync(MailboxHub hub, string username, string? words = null)
    {
        await hub.CreateMeshAsync(words ?? NewWords(), username, username, null);
        return hub.Active!;
    }

    /// <summary>Bounded polling for what background pumps deliver.</summary>
    public static async Task Until(Func<bool> done, string what, int seconds = 30)
    {
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !done(); await Task.Delay(100))
            if (DateTime.UtcNow > end) Assert.Fail("Timed out waiting for " + what);
    }

    public void Dispose()
    {
        foreach (var session in _hubs.SelectMany(h => h.Sessions.Values)) session.StopPump();
        App.StopAsync().GetAwaiter().GetResult();
        App.DisposeAsync().AsTask().GetAwaiter().GetResult();
        Environment.SetEnvironmentVariable("RENTEMEX_CONTROL_URL", null);
        Environment.SetEnvironmentVariable("RENTEMEX_HOSTED_API", null);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        foreach (var dir in _dirs)
            try { Directory.Delete(dir, true); } catch { }
    }
}
