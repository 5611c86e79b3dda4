/*
 * Tests sound loading and the reveal cry: WAV files are written next to the plug-in's assembly,
 * where Load looks them up by name, and each answer, a clip or null, is kept, so a second Load
 * returns it even after the file changed or went away. The reveal test catches console output to
 * see which sound played.
 */
using System;
using Object = UnityEngine.Object;
using System.IO;
using LivingDouble;
using UnityEngine;
using Xunit;

public class SoundTests
{
    private static string PathOf(string name) =>
        Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), name + ".wav");

    // A mono 16-bit PCM WAV of the given length and rate.
    private static void WriteWav(string name, int samples, int rate)
    {
        using BinaryWriter w = new BinaryWriter(File.Create(PathOf(name)));
        // A RIFF header: the chunk size is the file size minus eight, the 36 header bytes after it
        // plus two bytes a sample.
        w.Write("RIFF".ToCharArray()); w.Write(36 + samples * 2); w.Write("WAVE".ToCharArray());
        w.Write("fmt ".ToCharArray()); w.Write(16); w.Write((short)1); w.Write((short)1);
        w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
        w.Write("data".ToCharArray()); w.Write(samples * 2);
        // A sine at 0.1 radians a sample, with an amplitude of 10000 out of the 32767 a 16-bit
        // sample allows.
        for (int i = 0; i < samples; i++) w.Write((short)(Math.Sin(i * 0.1) * 10000));
    }

    [Fact]
    public void LoadReadsAWavAndKeepsItsAnswer()
    {
        WriteWav("srcown_tone", 11025, 11025);
        AudioClip clip = CustomSound.Load("srcown_tone");
        File.Delete(PathOf("srcown_tone"));
        // Uses Unity's object truth test, so a destroyed or missing clip fails.
        Assert.True(clip);
        Assert.Equal(11025, clip.frequency);
        // 11025 samples at 11025 Hz make one second.
        Assert.Equal(1f, clip.length, 3);
        Assert.Same(clip, CustomSound.Load("srcown_tone"));
    }

    [Fact]
    public void LoadGivesNullForAMissingOrBrokenFileAndKeepsIt()
    {
        Assert.Null(CustomSound.Load("srcown_missing"));
        WriteWav("srcown_missing", 100, 8000);
        // Still null although a valid file now exists: the first answer, for the missing file, is
        // kept.
        Assert.Null(CustomSound.Load("srcown_missing"));
        File.Delete(PathOf("srcown_missing"));
        File.WriteAllText(PathOf("srcown_broken"), "RIFF not really");
        Assert.Null(CustomSound.Load("srcown_broken"));
        File.Delete(PathOf("srcown_broken"));
    }

    [Fact]
    public void RevealWithoutFileOrGameClipPlaysTheShriek()
    {
        GameObject body = new GameObject("Shell");
        AvatarShell shell = body.AddComponent<AvatarShell>();
        TextWriter console = Console.Out;
        StringWriter output = new StringWriter();
        Console.SetOut(output);
        try { shell.SetAction(Activity.Reveal, 0); }
        finally { Console.SetOut(console); Object.DestroyImmediate(body); }
        Assert.Contains("Mimic shriek", output.ToString());
    }
}
