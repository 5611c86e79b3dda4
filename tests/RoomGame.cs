using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

// One example game in a process of its own, as a player starts it with its own config folder: the
// room tests run two of them, joined through the Photon stand-in.
internal sealed class RoomGame : IDisposable
{
    private readonly Process process;
    private readonly StringBuilder output = new StringBuilder();
    private readonly string config = Path.Combine(Path.GetTempPath(), "ld_game_" + Guid.NewGuid().ToString("N"));
    private readonly string port;

    private RoomGame(string port, params string[] args)
    {
        this.port = port;
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        foreach (string a in new[] { Path.Combine(AppContext.BaseDirectory, "Example.dll"), "--config", config, "--seed", "1", "--port", port }) start.ArgumentList.Add(a);
        foreach (string a in args) start.ArgumentList.Add(a);
        process = Process.Start(start);
        process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    // The master opens room R on a free port of this machine.
    public static RoomGame Master()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        string port = ((IPEndPoint)probe.LocalEndpoint).Port.ToString(CultureInfo.InvariantCulture);
        probe.Stop();
        return new RoomGame(port, "--room", "R");
    }

    // Another game joins the master's room (or asks for another one).
    public RoomGame Joiner(string room = "R") => new RoomGame(port, "--room", room, "--join");

    // What the game printed by the time it ended by itself.
    public string Ended() => process.WaitForExit(20000) ? Output : throw new TimeoutException("still running\n" + Output);

    public string Output { get { lock (output) return output.ToString(); } }

    // Runs the commands and returns what they printed, with the `status` that closes them.
    public string Run(params string[] lines)
    {
        const string closing = "[Status] voice bank";
        string before = Output;
        int seen = Regex.Matches(before, Regex.Escape(closing)).Count;
        foreach (string line in lines) process.StandardInput.WriteLine(line);
        process.StandardInput.WriteLine("status");
        for (var clock = Stopwatch.StartNew(); Regex.Matches(Output, Regex.Escape(closing)).Count <= seen; Thread.Sleep(10))
            if (clock.Elapsed.TotalSeconds > 60 || process.HasExited) throw new TimeoutException("no answer to: " + string.Join(" / ", lines) + "\n" + Output);
        return Output.Substring(before.Length);
    }

    // Runs the game until its output shows the text, at most the given seconds of game time.
    public bool WaitFor(string text, float seconds)
    {
        for (float t = 0f; t < seconds && !Output.Contains(text); t += 1f) Run("wait 1");
        return Output.Contains(text);
    }

    // The nearest mimic's place from `status`.
    public (float x, float z) Mimic()
    {
        Match at = Regex.Match(Run(), @"\[Status\] mimic 1 at \(([-0-9.]+), [-0-9.]+, ([-0-9.]+)\)");
        return (float.Parse(at.Groups[1].Value, CultureInfo.InvariantCulture), float.Parse(at.Groups[2].Value, CultureInfo.InvariantCulture));
    }

    // The player steps to this many metres east of the mimic, facing it.
    public void Meet(string player, float distance)
    {
        var (x, z) = Mimic();
        Run(FormattableString.Invariant($"move {player} {x + distance} {z}"), FormattableString.Invariant($"face {player} {x} {z}"));
    }

    public void Dispose()
    {
        try { process.StandardInput.WriteLine("quit"); } catch (IOException) { }
        if (!process.WaitForExit(10000)) process.Kill(true);
        if (Directory.Exists(config)) Directory.Delete(config, true);
    }
}
