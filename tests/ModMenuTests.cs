/*
 * Drives the plug-in's settings menu through its drawn screen lines: a click on Hard must change
 * the setting, reach the saved config file and show as ticked a frame later, and a language switch
 * must redraw the labels in place. Each test removes the plug-in object and its config folder in
 * finally, so a failing assertion still leaves nothing behind.
 */
using System;
using Object = UnityEngine.Object;
using System.IO;
using BepInEx;
using LivingDouble;
using UnityEngine;
using Xunit;

public class ModMenuTests
{
    // A plug-in with its config in a fresh folder, the menu opened with F8.
    private static Plugin Open(string language)
    {
        // Set before the component is added, so the config the plug-in creates lands in this
        // unique folder, which the tests delete afterwards.
        Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "srcown_menu_" + Guid.NewGuid().ToString("N"));
        Plugin plugin = new GameObject("Menu plug-in").AddComponent<Plugin>();
        Plugin.MenuLanguage.Value = language;
        Input.Press(KeyCode.F8);
        EngineLoop.Step(0.02f);
        return plugin;
    }

    [Fact]
    public void ClickingHardChangesTheSettingAndTheSavedFile()
    {
        Plugin plugin = Open("English");
        try
        {
            Assert.Contains(GUI.Screen(), line => line.Contains("[ ] Hard"));
            GUI.Click("Hard");
            // One step lets the click be handled before the setting and the file are read.
            EngineLoop.Step(0.02f);
            Assert.Equal("Hard", Plugin.Hints.Value);
            Assert.Contains("HintDifficulty = Hard", File.ReadAllText(plugin.Config.ConfigFilePath));
            // The menu needs another frame before it draws the box as ticked.
            EngineLoop.Step(0.02f);
            Assert.Contains(GUI.Screen(), line => line.Contains("[x] Hard"));
        }
        finally
        {
            Object.DestroyImmediate(plugin.gameObject);
            Directory.Delete(Path.GetDirectoryName(plugin.Config.ConfigFilePath), true);
        }
    }

    [Fact]
    public void RussianAndEnglishMenusDiffer()
    {
        Plugin plugin = Open("Russian");
        try
        {
            string russian = string.Join("\n", GUI.Screen());
            // Only the setting changes; the menu stays open and is redrawn in English on the next
            // step.
            Plugin.MenuLanguage.Value = "English";
            EngineLoop.Step(0.02f);
            string english = string.Join("\n", GUI.Screen());
            Assert.Contains("Difficulty", english);
            Assert.DoesNotContain("Difficulty", russian);
            Assert.Contains("Сложность", russian);
        }
        finally
        {
            Object.DestroyImmediate(plugin.gameObject);
            Directory.Delete(Path.GetDirectoryName(plugin.Config.ConfigFilePath), true);
        }
    }
}
