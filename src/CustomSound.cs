using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace LivingDouble
{
    /// <summary>
    /// Sounds the user puts beside the plug-in's DLL, named after their cue: reveal.wav, hit.wav,
    /// chase.wav, lure.wav. Only 16-bit PCM WAV, mono or stereo.
    /// </summary>
    internal static class CustomSound
    {
        // Each cue's answer, a miss included, so the disk is read once per name.
        private static readonly Dictionary<string, AudioClip> clips = new Dictionary<string, AudioClip>();

        internal static AudioClip Load(string name)
        {
            if (!clips.TryGetValue(name, out AudioClip clip))
            {
                string folder = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
                clips[name] = clip = Read(Path.Combine(folder ?? "", name + ".wav"), name);
            }
            return clip;
        }

        /// <summary>
        /// Null when the file is missing or not a 16-bit PCM WAV. A file that fails is logged.
        /// </summary>
        private static AudioClip Read(string path, string name)
        {
            if (!File.Exists(path))
            {
                return null;
            }
            try
            {
                using (BinaryReader reader = new BinaryReader(File.OpenRead(path)))
                {
                    if (new string(reader.ReadChars(4)) != "RIFF")
                    {
                        throw new InvalidDataException("not a RIFF file");
                    }
                    reader.ReadInt32();
                    if (new string(reader.ReadChars(4)) != "WAVE")
                    {
                        throw new InvalidDataException("not a WAVE file");
                    }
                    int channels = 0, rate = 0, bits = 0;
                    // Chunks come as a four-letter id and a length, padded to an even size. The
                    // format chunk must come before the data.
                    while (true)
                    {
                        string id = new string(reader.ReadChars(4));
                        int size = reader.ReadInt32();
                        if (id == "fmt ")
                        {
                            short format = reader.ReadInt16();
                            channels = reader.ReadInt16();
                            rate = reader.ReadInt32();
                            reader.ReadBytes(6);  // byte rate and block align
                            bits = reader.ReadInt16();
                            reader.ReadBytes(size - 16 + (size & 1));
                            if (format != 1 || bits != 16 || channels < 1 || channels > 2 || rate <= 0)
                            {
                                throw new InvalidDataException("only 16-bit PCM, mono or stereo");
                            }
                        }
                        else if (id == "data" && channels > 0)
                        {
                            // A data length past the end of the file is cut to what is there.
                            byte[] bytes = reader.ReadBytes(size);
                            int frames = bytes.Length / (2 * channels);
                            if (frames == 0)
                            {
                                throw new InvalidDataException("no samples");
                            }
                            float[] samples = new float[frames * channels];
                            for (int i = 0; i < samples.Length; i++)
                            {
                                samples[i] = (short)(bytes[2 * i] | bytes[2 * i + 1] << 8) / 32768f;
                            }
                            AudioClip clip = AudioClip.Create("Custom " + name, frames, channels, rate, false);
                            clip.SetData(samples, 0);
                            return clip;
                        }
                        else
                        {
                            reader.ReadBytes(size + (size & 1));
                        }
                    }
                }
            }
            catch (System.Exception error)
            {
                // A truncated file ends in EndOfStreamException here.
                Plugin.Log($"Living Double: could not read {Path.GetFileName(path)}: {error.Message}");
                return null;
            }
        }
    }
}
