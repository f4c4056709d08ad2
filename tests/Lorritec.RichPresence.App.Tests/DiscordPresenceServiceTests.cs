using Lorritec.RichPresence.App.Services;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using Xunit;

namespace Lorritec.RichPresence.App.Tests;

public sealed class DiscordPresenceServiceTests
{
    [Fact]
    public void ProfilePresenceReachesDiscordAndClearSendsAnEmptyActivity()
    {
        // A new folder per run keeps the discord-ipc-0 path from clashing with other runs.
        var runtimeFolder = Path.Combine(Path.GetTempPath(), "rp-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        Directory.CreateDirectory(runtimeFolder);
        Environment.SetEnvironmentVariable("XDG_RUNTIME_DIR", runtimeFolder);
        var repository = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(repository.FullName, "stubs")))
        {
            repository = repository.Parent!;
        }

        var start = new ProcessStartInfo(Path.Combine(repository.FullName, "stubs/Discord/bin/Debug/net10.0/Discord"))
        {
            UseShellExecute = false,
            RedirectStandardOutput = true
        };
        start.EnvironmentVariables["XDG_RUNTIME_DIR"] = runtimeFolder;
        // Carries output lines from the process event thread to the test thread.
        var lines = new BlockingCollection<string>();
        using var discord = Process.Start(start)!;
        discord.OutputDataReceived += (_, line) => lines.Add(line.Data ?? "");
        discord.BeginOutputReadLine();
        // Skips lines without the prefix and throws TimeoutException if no line arrives within 15
        // seconds.
        string NextLine(string prefix)
        {
            while (lines.TryTake(out var line, TimeSpan.FromSeconds(15)))
            {
                if (line.StartsWith(prefix))
                {
                    return line.Substring(prefix.Length);
                }
            }

            throw new TimeoutException(prefix);
        }

        try
        {
            // Waiting for LISTENING ensures the socket exists before the service tries to connect.
            NextLine("LISTENING");
            using var service = new DiscordPresenceService();
            var presence = new DestinyPresenceData("Crogiolo • Cresta di Brace", "Controllo", "", "logo", "titan", "", "Crogiolo");
            service.SetDestinyProfilePresence(new DestinyProfileSummary(
                "Guardiano#0001", 3, "4611686018400000001", "2305843009200000001", "Titano", 2010, null,
                11, 10, 51, null, null, null, null, null, null, presence, null));

            var activity = JsonDocument.Parse(NextLine("ACTIVITY ")).RootElement;
            Assert.Equal("Crogiolo • Cresta di Brace", activity.GetProperty("details").GetString());
            Assert.Equal("Controllo", activity.GetProperty("state").GetString());
            Assert.Equal("titan", activity.GetProperty("assets").GetProperty("small_image").GetString());
            // The small image text is built from the class name and power: "Titano" and 2010 give
            // "Titano · Potere 2010".
            Assert.Equal("Titano · Potere 2010", activity.GetProperty("assets").GetProperty("small_text").GetString());
            var buttons = activity.GetProperty("buttons").EnumerateArray().Select(button => button.GetProperty("label").GetString()).ToArray();
            Assert.Equal(new[] { "ĿυΜΞΝ", "PROFILO BUNGIE" }, buttons);

            service.ClearPresence();
            Assert.Equal("null", NextLine("ACTIVITY "));
        }
        finally
        {
            discord.Kill();
            discord.WaitForExit();
        }
    }

    [Fact]
    public void WithoutADiscordProcessItDoesNotConnect()
    {
        using var service = new DiscordPresenceService();

        Assert.False(service.EnsureConnected());
        Assert.False(service.IsConnected);
    }
}
