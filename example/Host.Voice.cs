using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Photon.Pun;
using TMPro;
using UnityEngine;

namespace Example
{
    // The players' voices: spoken WAV files, chat lines, the push-to-talk key and the game's voice
    // settings, and the world-space texts (word bubbles, name tags) for `screen`.
    public sealed partial class Host
    {
        partial void AddVoiceCommands()
        {
            commands["talk"] = a => Talk(Avatar(a), Arg(a, 1));
            commands["chat"] = a =>
            {
                PlayerAvatar p = Avatar(a);
                if (a.Length < 2) throw new ArgumentException("missing text");
                p.photonView.RPC(nameof(PlayerAvatar.ChatMessageRPC), RpcTarget.All, string.Join(" ", a.Skip(1)), "en");
            };
            commands["ptt"] = a => SemiFunc.InputSet(InputKey.PushToTalk, OnOff(a, 0));
        }

        // As the game's settings menu holds them: mute, push-to-talk and the chosen microphone.
        private void VoiceSettings()
        {
            DataDirector.instance.toggleMute = options.Mute;
            DataDirector.instance.settings[DataDirector.Setting.PushToTalk] = options.PushToTalk ? 1 : 0;
            SessionManager.instance.micDeviceCurrent = MicDevice;
            SemiFunc.InputSet(InputKey.PushToTalk, false);
        }

        // The player says the sound of the WAV file: the local player alone speaks into the
        // microphone, which hears it in game time; in a room or for others, the voice chat has it.
        private void Talk(PlayerAvatar player, string file)
        {
            var (samples, rate, channels) = ReadWav(file);
            if (player.isLocal && !PhotonNetwork.InRoom)
            {
                var mono = new float[samples.Length / channels];
                for (int i = 0; i < mono.Length; i++)
                {
                    for (int c = 0; c < channels; c++) mono[i] += samples[i * channels + c];
                    mono[i] /= channels;
                }
                Microphone.Feed(MicDevice, mono, rate);
            }
            player.voiceChat.Speak(samples, rate, channels);
        }

        // A 16-bit PCM WAV file as interleaved samples, with its rate and channel count.
        private static (float[] samples, int rate, int channels) ReadWav(string file)
        {
            byte[] b;
            try { b = File.ReadAllBytes(file); }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { throw new ArgumentException(e.Message); }
            if (b.Length < 12 || BitConverter.ToString(b, 0, 4) != "52-49-46-46" || BitConverter.ToString(b, 8, 4) != "57-41-56-45")
                throw new ArgumentException($"{file} is not a WAV file");
            int rate = 0, channels = 0, bits = 0;
            for (int at = 12; at + 8 <= b.Length;)
            {
                string id = System.Text.Encoding.ASCII.GetString(b, at, 4);
                int size = BitConverter.ToInt32(b, at + 4);
                int body = at + 8;
                if (size < 0) break;
                if (id == "fmt " && size >= 16)
                {
                    int format = BitConverter.ToInt16(b, body);
                    channels = BitConverter.ToInt16(b, body + 2);
                    rate = BitConverter.ToInt32(b, body + 4);
                    bits = BitConverter.ToInt16(b, body + 14);
                    if ((format != 1 && format != -2) || bits != 16 || channels < 1 || rate <= 0)
                        throw new ArgumentException($"{file} is not 16-bit PCM");
                }
                else if (id == "data" && channels > 0)
                {
                    int n = Math.Min(size, b.Length - body) / 2 / channels * channels;
                    var samples = new float[n];
                    for (int i = 0; i < n; i++) samples[i] = BitConverter.ToInt16(b, body + 2 * i) / 32768f;
                    return (samples, rate, channels);
                }
                at = body + size + (size & 1);
            }
            throw new ArgumentException($"{file} has no 16-bit PCM data");
        }

        // For `screen`, after what the GUI draws: each text under the world-space UI, what it belongs
        // to, its words, opacity and place.
        private static void WorldTexts()
        {
            if (!WorldSpaceUIParent.instance) return;
            foreach (TextMeshProUGUI text in WorldSpaceUIParent.instance.GetComponentsInChildren<TextMeshProUGUI>(true))
            {
                var owner = text.GetComponentInParent<WorldSpaceUIChild>(true);
                Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "[World] {0} \"{1}\" alpha {2:F2} at {3}",
                    owner ? owner.GetType().Name : text.name, text.text, text.color.a, text.transform.position.ToString("F1")));
            }
        }
    }
}
