/*
 * Starts the game service's program on a background thread with config arguments, then polls
 * /server/info up to 100 times, 100 ms apart, before giving up. It exposes the service URL, a UDP
 * game port, calls signed with the service key, new player API clients and unique usernames. The
 * collection definition shares one instance across every test class in the game service
 * collection.
 */
using System.Net;
using System.Net.Sockets;
using Casino.Client.Api;
using Casino.Common.Http;
using Xunit;

namespace Casino.Client.Tests;

/// <summary>Runs the game service stand-in in this process on a free loopback port.</summary>
public sealed class GameServiceFixture
{
    /// <summary>
    /// The service is started with this key, and Internal sends it back in the service-key header.
    /// </summary>
    public const string ServiceKey = "test-service-key";
    public string Url { get; }
    /// <summary>
    /// A free UDP port, probed and then released, is passed to the service as its game server port.
    /// </summary>
    public int GamePort { get; } = FreePort(SocketType.Dgram, ProtocolType.Udp);

    public GameServiceFixture()
    {
        var port = FreePort(SocketType.Stream, ProtocolType.Tcp);
        Url = $"http://127.0.0.1:{port}";
        string[] args = ["--urls", Url, "--Casino:ServiceKey=" + ServiceKey, "--Casino:MinAccountAgeDays=0",
            "--Casino:GameServerPort=" + GamePort, "--Casino:Gateway=true"];
        // Invoking the service's entry point on a background thread keeps the blocking host from
        // stopping the test or process exit.
        new Thread(() => typeof(Casino.GameService.Store).Assembly.EntryPoint!.Invoke(null, [args])) { IsBackground = true }.Start();
        using var http = new HttpClient();
        for (var i = 0; i < 100; i++)
        {
            // A refused connection surfaces from Result as an AggregateException, and the fixture
            // simply retries.
            try { if (http.GetAsync(Url + "/server/info").Result.IsSuccessStatusCode) return; }
            catch (AggregateException) { }
            Thread.Sleep(100);
        }
        throw new InvalidOperationException("The game service did not start.");
    }

    /// <summary>Calls the game server's side of the service, as the dedicated server would.</summary>
    public string Internal(string path, object body)
    {
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Add(Shared.InternalApi.ServiceKeyHeader, ServiceKey);
        var response = http.PostAsync(Url + path, new StringContent(ApiJson.Serialize(body), System.Text.Encoding.UTF8, "application/json")).Result;
        // The body is returned whatever the status code.
        return response.Content.ReadAsStringAsync().Result;
    }

    public ApiClient NewClient() => new(new UnityWebRequestTransport(Url), new MemoryTokenStore());

    public static int FreePort(SocketType type, ProtocolType protocol)
    {
        using var probe = new Socket(AddressFamily.InterNetwork, type, protocol);
        // Binding to port 0 lets the OS choose; the socket closes on return, so the port is free
        // but not held.
        probe.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)probe.LocalEndPoint!).Port;
    }

    static int next;
    /// <summary>A username no other test uses.</summary>
    public static string Name(string stem) => stem + "_" + Interlocked.Increment(ref next) + "_" + Environment.ProcessId % 1000;
}

[CollectionDefinition("game service")]
public sealed class GameServiceCollection : ICollectionFixture<GameServiceFixture> { }
