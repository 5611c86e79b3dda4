/*
 * Draws the settings window with Unity's immediate-mode GUI: Update flips it open and shut, and
 * OnGUI draws it while open. On each pass Draw reads the current Plugin config entries, changes
 * them through Set when a control is used, and calls Plugin.SaveSettings once at the end of any
 * pass that changed something. The labels come from a per-language table that the menu language
 * setting selects, so only the text shown varies by language and the stored values do not.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace LivingDouble
{
    /// <summary>
    /// The in-game settings window: F8 opens and closes it. It shows the settings that
    /// Plugin.SaveSettings logs, and saves after every change.
    /// </summary>
    public sealed class ModMenu : MonoBehaviour
    {
        /// <summary>
        /// The stored difficulty values, in English whatever the labels; their order matches labels
        /// 2 to 5.
        /// </summary>
        private static readonly string[] Levels = { "Auto", "Easy", "Medium", "Hard" };

        /// <summary>
        /// Labels per language, keyed by the names of Unity's SystemLanguage: title, difficulty,
        /// the four levels, mimics per level, voice, answers, damage, hit points.
        /// </summary>
        private static readonly Dictionary<string, string[]> Words = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            ["English"] = new[] { "Living Double settings", "Difficulty", "Auto", "Easy", "Medium", "Hard",
                "Mimics per level", "Voice", "Answer when spoken to", "Damage", "Hit points" },
            ["Russian"] = new[] { "Настройки Living Double", "Сложность", "Авто", "Легко", "Средне", "Сложно",
                "Мимиков за уровень", "Голос", "Отвечать, когда к нему обращаются", "Урон", "Здоровье" },
            ["Ukrainian"] = new[] { "Налаштування Living Double", "Складність", "Авто", "Легко", "Середньо", "Складно",
                "Мімиків за рівень", "Голос", "Відповідати, коли до нього звертаються", "Шкода", "Здоров'я" },
            ["German"] = new[] { "Living Double: Einstellungen", "Schwierigkeit", "Auto", "Leicht", "Mittel", "Schwer",
                "Mimics pro Level", "Stimme", "Antworten, wenn angesprochen", "Schaden", "Trefferpunkte" },
            ["French"] = new[] { "Réglages de Living Double", "Difficulté", "Auto", "Facile", "Moyen", "Difficile",
                "Mimics par niveau", "Voix", "Répondre quand on lui parle", "Dégâts", "Points de vie" },
            ["Spanish"] = new[] { "Ajustes de Living Double", "Dificultad", "Auto", "Fácil", "Media", "Difícil",
                "Mimics por nivel", "Voz", "Responder cuando le hablan", "Daño", "Puntos de vida" },
            ["Portuguese"] = new[] { "Configurações do Living Double", "Dificuldade", "Auto", "Fácil", "Média", "Difícil",
                "Mimics por nível", "Voz", "Responder quando falam com ele", "Dano", "Pontos de vida" },
            ["Polish"] = new[] { "Ustawienia Living Double", "Trudność", "Auto", "Łatwy", "Średni", "Trudny",
                "Mimiki na poziom", "Głos", "Odpowiadaj, gdy ktoś mówi", "Obrażenia", "Punkty życia" },
            ["Turkish"] = new[] { "Living Double ayarları", "Zorluk", "Otomatik", "Kolay", "Orta", "Zor",
                "Bölüm başına taklitçi", "Ses", "Konuşulunca cevap ver", "Hasar", "Can puanı" },
        };

        /// <summary>
        /// Whether the window shows; only F8 changes it.
        /// </summary>
        private bool open;
        /// <summary>
        /// Set raises it, and Draw saves and clears it at the end of the same pass.
        /// </summary>
        private bool changed;
        /// <summary>
        /// A height of 0 lets the layout size the window to its contents.
        /// </summary>
        private Rect window = new Rect(20f, 20f, 380f, 0f);

        private void Update()
        {
            if (Input.GetKeyDown(KeyCode.F8))
            {
                open = !open;
            }
        }

        /// <summary>
        /// Auto takes the system language. A language without labels falls back to English.
        /// </summary>
        private static string[] Labels()
        {
            // The lookup ignores case, so 'german' finds the German labels; a system language with
            // no entry, such as Japanese, gets English.
            string language = Plugin.MenuLanguage.Value;
            if (string.Equals(language, "Auto", StringComparison.OrdinalIgnoreCase))
            {
                language = Application.systemLanguage.ToString();
            }
            return Words.TryGetValue(language, out string[] labels) ? labels : Words["English"];
        }

        private void OnGUI()
        {
            if (open)
            {
                // The rect the window returns is kept for the next pass.
                window = GUILayout.Window(0x4C44, window, Draw, Labels()[0]);
            }
        }

        private void Draw(int id)
        {
            string[] labels = Labels();
            GUILayout.Label(labels[1]);
            GUILayout.BeginHorizontal();
            for (int i = 0; i < Levels.Length; i++)
            {
                // A toggle works as a radio button: only switching one on changes the setting.
                bool current = string.Equals(Plugin.Hints.Value, Levels[i], StringComparison.OrdinalIgnoreCase);
                // Clicking the toggle that is already on returns true with current true, so
                // nothing changes; a stored value matching no level shows every toggle off.
                if (GUILayout.Toggle(current, labels[2 + i]) && !current)
                {
                    Set(Plugin.Hints, Levels[i]);
                }
            }
            GUILayout.EndHorizontal();

            GUILayout.Label(labels[6]);
            GUILayout.BeginHorizontal();
            // Offers 0 to 3; a stored value outside that range leaves all four off until one is
            // picked.
            for (int n = 0; n <= 3; n++)
            {
                bool current = Plugin.MaxPerLevel.Value == n;
                if (GUILayout.Toggle(current, n.ToString()) && !current)
                {
                    Set(Plugin.MaxPerLevel, n);
                }
            }
            GUILayout.EndHorizontal();

            // Toggle returns the state after a click, so a difference from the stored value means
            // a click, which flips it.
            if (GUILayout.Toggle(Plugin.VoiceOn.Value, labels[7]) != Plugin.VoiceOn.Value)
            {
                Set(Plugin.VoiceOn, !Plugin.VoiceOn.Value);
            }
            if (GUILayout.Toggle(Plugin.Answer.Value, labels[8]) != Plugin.Answer.Value)
            {
                Set(Plugin.Answer, !Plugin.Answer.Value);
            }

            // Steps of 5 damage and 25 hit points, never below one step.
            GUILayout.BeginHorizontal();
            GUILayout.Label(labels[9] + ": " + Plugin.Damage.Value);
            if (GUILayout.Button("-5"))
            {
                // From 12, -5 gives 7 and then 5; at 5 it stays 5 but still counts as a change and
                // saves.
                Set(Plugin.Damage, Mathf.Max(5, Plugin.Damage.Value - 5));
            }
            if (GUILayout.Button("+5"))
            {
                Set(Plugin.Damage, Plugin.Damage.Value + 5);
            }
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            GUILayout.Label(labels[10] + ": " + Plugin.Health.Value);
            if (GUILayout.Button("-25"))
            {
                // From 60, -25 gives 35 and then 25, where it stays.
                Set(Plugin.Health, Mathf.Max(25, Plugin.Health.Value - 25));
            }
            if (GUILayout.Button("+25"))
            {
                Set(Plugin.Health, Plugin.Health.Value + 25);
            }
            GUILayout.EndHorizontal();

            if (changed)
            {
                changed = false;
                // One save per pass, however many settings changed in it.
                Plugin.SaveSettings();
            }
        }

        private void Set<T>(ConfigEntry<T> entry, T value)
        {
            // Every change goes through here so that the pass ends with a save.
            entry.Value = value;
            changed = true;
        }
    }
}
