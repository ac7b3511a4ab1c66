using Casino.Player;
using UnityEngine;

namespace Casino.Client.Tests;

/// <summary>The player in this process: its scene, its frame loop and its text commands.</summary>
public sealed class PlayerRun : IDisposable
{
    public Host Host { get; } = new() { Output = new StringWriter() };
    readonly SynchronizationContext? previous = SynchronizationContext.Current;

    public PlayerRun(GameServiceFixture service, string prefs)
    {
        Environment.SetEnvironmentVariable("CASINO_API_URL", service.Url);
        PlayerPrefs.FilePath = prefs;
        PlayerPrefs.Reload();
        Host.Start();
    }

    public static string NewPrefs() => Path.Combine(Path.GetTempPath(), "casino-test-" + Guid.NewGuid().ToString("N") + ".txt");

    public string Screen => Host.Show();

    /// <summary>Runs the commands, frame by frame in real time, until they are done.</summary>
    public PlayerRun Do(params string[] lines)
    {
        foreach (var line in lines) Host.Enqueue(line);
        Frames(() => !Host.HasWork, 20);
        return this;
    }

    /// <summary>Runs frames until the screen shows the text; fails with the screen otherwise.</summary>
    public string Until(string text, double seconds = 15)
    {
        string screen = "";
        if (Frames(() => (screen = Screen).Contains(text), seconds)) return screen;
        throw new Xunit.Sdk.XunitException($"'{text}' did not appear. Screen:\n{screen}\nOutput:\n{Host.Output}");
    }

    bool Frames(Func<bool> done, double seconds)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        var last = 0.0;
        while (clock.Elapsed.TotalSeconds < seconds)
        {
            if (done()) return true;
            var now = clock.Elapsed.TotalSeconds;
            Host.Frame((float)Math.Max(now - last, 0.001));
            last = now;
            Thread.Sleep(5);
        }
        return done();
    }

    public void Dispose()
    {
        PlayerLoop.Shutdown();
        SynchronizationContext.SetSynchronizationContext(previous);
    }
}
