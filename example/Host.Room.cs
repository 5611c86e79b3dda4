using System;
using System.Collections;
using System.Reflection;
using LivingDouble;
using UnityEngine;

namespace Example
{
    // The room's commands: the game's settings and save that the plug-in reads, the local player's
    // view and voice processor, and the lines the voice bank keeps.
    public sealed partial class Host
    {
        partial void AddRoomCommands()
        {
            commands["names"] = a => GameplayManager.instance.playerNames = OnOff(a, 0);
            commands["save"] = a => StatsManager.instance.saveFileCurrent = Arg(a, 0);
            commands["frames"] = a => Local.voiceChat.shortFrames = Arg(a, 0).ToLowerInvariant() switch
            {
                "short" => true,
                "float" => false,
                _ => throw new ArgumentException("say short or float")
            };
            commands["bank"] = a => Bank();
        }

        // One line for each line of speech the bank keeps: its length, the situation it was said in
        // and how it was taken up.
        private static void Bank()
        {
            var bank = typeof(VoiceMemory).GetField("phrases", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            int n = 0;
            foreach (object line in (IEnumerable)Private(bank, "entries"))
            {
                var by = (System.Collections.Generic.Dictionary<int, int>)Private(line, "AnsweredBy");
                Console.WriteLine(string.Format(Inv, "[Bank] line {0}: {1:F1} s, context {2}{3}{4}{5}{6}", ++n,
                    ((byte[])Private(line, "Audio")).Length / 16000f, Private(line, "Context"),
                    (bool)Private(line, "Fragment") ? ", word" : "", (bool)Private(line, "Prompt") ? ", prompt" : "",
                    by.Count > 0 ? ", answered by #" + string.Join(" #", by.Keys) : "", (bool)Private(line, "Closer") ? ", unanswered" : ""));
            }
            if (n == 0) Console.WriteLine("[Bank] no lines");
        }
    }
}
