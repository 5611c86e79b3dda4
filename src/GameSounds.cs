using System;
using System.Linq;
using UnityEngine;

namespace LivingDouble
{
    /// <summary>
    /// The game's own clips for a reveal and a hit, looked up by name among the loaded clips the
    /// first time either is asked for. Null when the game has none.
    /// </summary>
    internal static class GameSounds
    {
        internal const float RevealVolume = 0.5f, HitVolume = 0.6f;

        private static bool searched;
        private static AudioClip reveal, hit;

        internal static AudioClip Reveal
        {
            get
            {
                Search();
                return reveal;
            }
        }

        internal static AudioClip Hit
        {
            get
            {
                Search();
                return hit;
            }
        }

        private static void Search()
        {
            if (searched)
            {
                return;
            }
            searched = true;
            // The plug-in's own clips ("Mimic hit", "Custom hit", ...) are left out. Sorted by
            // name, so the same clip is chosen on every run.
            AudioClip[] clips = Resources.FindObjectsOfTypeAll<AudioClip>()
            .Where(c => c && !c.name.StartsWith("Mimic ") && !c.name.StartsWith("Custom "))
            .OrderBy(c => c.name, StringComparer.Ordinal).ToArray();
            reveal = Named(clips, "reveal");
            hit = Named(clips, "hit");
        }

        private static AudioClip Named(AudioClip[] clips, string word)
        {
            return clips.FirstOrDefault(c => c.name.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0);
        }
    }
}
