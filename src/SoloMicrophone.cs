using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using BepInEx.Logging;
using UnityEngine;

namespace LivingDouble;

/// The microphone read directly, for play without the game's voice chat - opened only when
/// the game is not already recording from it.
internal sealed class SoloMicrophone
{
    /// <summary>
    /// Private game fields, read by reflection.
    /// </summary>
    private static readonly FieldInfo Device = AccessTools.Field(typeof(SessionManager), "micDeviceCurrent");
    private static readonly FieldInfo Muted = AccessTools.Field(typeof(DataDirector), "toggleMute");

    private readonly ManualLogSource log;
    private AudioClip input;
    private string device;
    private float nextCheck;
    private float lastRead;
    private bool wasPlayback;
    private int readHead;
    private float[] block;

    public SoloMicrophone(ManualLogSource log) { this.log = log; }

    public void Stop()
    {
        if (input) { Microphone.End(device); UnityEngine.Object.Destroy(input); }
        input = null; block = null; device = null; nextCheck = 0;
    }

    public void Tick(bool playback)
    {
        // Nothing is recorded before the game's settings exist or while the player is muted.
        var director = DataDirector.instance;
        // A destroyed or absent director tests false, so nothing is recorded until settings exist.
        if (!director || (bool)Muted.GetValue(director))
        {
            if (input) Stop();
            return;
        }

        // The chosen device is checked every few seconds, since it can change or vanish.
        if (Time.unscaledTime >= nextCheck)
        {
            var chosen = SessionManager.instance ? (string)Device.GetValue(SessionManager.instance) : null;
            var devices = Microphone.devices;
            // A device no longer listed becomes null, which Unity takes as the default microphone.
            var gone = Array.IndexOf(devices, chosen) < 0;
            if (gone) chosen = null;
            // Reopened when the choice changes or the recording has stopped by itself.
            if (input && (chosen != device || !Microphone.IsRecording(device))) Stop();
            nextCheck = Time.unscaledTime + 3f;
            // Not opened while something already records from that device.
            if (!input && devices.Length > 0 && !Microphone.IsRecording(chosen))
            {
                device = chosen;
                // A looping two-second clip at 16 kHz, read as a ring buffer.
                input = Microphone.Start(device, true, 2, VoiceMemory.Rate);
                // One block is 20 ms, 320 frames times the clip's channels.
                if (input) { block = new float[VoiceMemory.Rate / 50 * input.channels]; readHead = 0; lastRead = Time.unscaledTime; log.LogInfo("Solo microphone opened"); }
            }
        }
        if (!input) return;
        var position = Microphone.GetPosition(device);
        if (position < 0) return;

        // The player counts as speaking while no line is being played back, and push-to-talk
        // is either off or held.
        var pressed = !playback && (director.SettingValueFetch(DataDirector.Setting.PushToTalk) != 1
            || SemiFunc.InputHold(InputKey.PushToTalk));

        // Not speaking, or after a stall longer than the clip: the recorder hears a silent
        // frame and what the microphone holds is skipped. A line starting to play back throws
        // away what is being recorded.
        if (!pressed || Time.unscaledTime - lastRead > input.length)
        {
            // Only on the tick playback begins, not on every tick of it.
            if (playback && !wasPlayback) VoiceMemory.Drop();
            // A silent frame counts only its length, so at 16 kHz each such tick adds 20 ms of
            // pause.
            VoiceMemory.Feed(null, block, false, input.frequency, input.channels);
            // The backlog is skipped by jumping to the write position.
            readHead = position;
        }
        wasPlayback = playback; lastRead = Time.unscaledTime;

        // Counts samples written since 'readHead', across the wrap. With a clip of 32000, readHead
        // 31800 and position 200 this is 400, read as one block with 80 left for the next tick.
        for (var behind = (position - readHead + input.samples) % input.samples; behind >= VoiceMemory.Rate / 50; behind -= VoiceMemory.Rate / 50)
        {
            if (input.GetData(block, readHead)) VoiceMemory.Feed(null, block, true, input.frequency, input.channels);
            readHead = (readHead + VoiceMemory.Rate / 50) % input.samples;
        }
    }
}
