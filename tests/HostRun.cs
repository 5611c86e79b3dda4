using System;
using System.IO;
using System.Linq;
using Example;
using LivingDouble;
using UnityEngine;

// The example host on a fresh world, with its output captured: the tests drive the plug-in as a
// player typing commands would.
internal sealed class HostRun : IDisposable
{
    private readonly TextWriter previous = Console.Out;
    private readonly StringWriter output = new StringWriter();
    private readonly bool ownConfig;
    public readonly string ConfigDir;
    public readonly Host Host;

    public HostRun(string room = null, int seed = 1, string configDir = null, bool mute = false, bool pushToTalk = false)
    {
        EngineLoop.Reset();
        // A new game process: REPOLib's registries start empty.
        EnemyDirector.RegisteredSetups.Clear();
        REPOLib.Modules.NetworkPrefabs.Registered.Clear();
        ownConfig = configDir == null;
        ConfigDir = configDir ?? Path.Combine(Path.GetTempPath(), "ld_test_" + Guid.NewGuid().ToString("N"));
        Console.SetOut(output);
        Host = new Host(new HostOptions { ConfigDir = ConfigDir, Seed = seed, Room = room, Mute = mute, PushToTalk = pushToTalk });
    }

    public string Output => output.ToString();

    // Runs the commands and returns what they printed.
    public string Run(params string[] lines)
    {
        int from = output.GetStringBuilder().Length;
        foreach (string line in lines) Host.Execute(line);
        return output.ToString().Substring(from);
    }

    // Runs the loop until the output shows the text, at most the given seconds.
    public bool WaitFor(string text, float seconds)
    {
        for (float t = 0f; t < seconds && !Output.Contains(text); t += 0.5f) Run("wait 0.5");
        return Output.Contains(text);
    }

    // The player steps to this many metres from the nearest mimic, on their side of it, and looks at it.
    public string Meet(string player, float distance)
    {
        Vector3 me = Host.Avatar(new[] { player }).transform.position, body = Body(Mimic()).position;
        Vector3 away = me - body;
        away.y = 0f;
        Vector3 at = body + (away.sqrMagnitude > 1e-4f ? away.normalized : Vector3.forward) * distance;
        return Run(FormattableString.Invariant($"move {player} {at.x} {at.z}"), FormattableString.Invariant($"face {player} {body.x} {body.z}"));
    }

    public static MimicEnemy Mimic() => MimicEnemy.All.First(m => m && m.gameObject.activeInHierarchy);
    public static Transform Body(MimicEnemy m) => m.GetComponentInParent<EnemyParent>().GetComponentInChildren<EnemyRigidbody>(true).transform;
    // A spoken test line (tests/data, made with espeak-ng).
    public static string Wav(string name) => Path.Combine(AppContext.BaseDirectory, "data", name + ".wav");

    public void Dispose()
    {
        EngineLoop.Reset();
        Console.SetOut(previous);
        if (ownConfig && Directory.Exists(ConfigDir)) Directory.Delete(ConfigDir, true);
    }
}
