using System;
using System.IO;
using Example;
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

    public void Dispose()
    {
        EngineLoop.Reset();
        Console.SetOut(previous);
        if (ownConfig && Directory.Exists(ConfigDir)) Directory.Delete(ConfigDir, true);
    }
}
