using HarmonyLib;

namespace LivingDouble;

// For a Mimic's grab label, show the prompt as a non-enemy prompt, except on Easy
// difficulty, which keeps the stock enemy prompt.
[HarmonyPatch(typeof(ItemInfoUI), nameof(ItemInfoUI.ItemInfoText))]
internal static class MimicGrabLabel
{
    /// <summary>
    /// Clearing the enemy flag here changes how the original method shows the prompt; the Easy
    /// check ignores case.
    /// </summary>
    private static void Prefix(string message, ref bool enemy)
    {
        if (enemy && MimicEnemy.IsMimicLabel(message) &&
            !string.Equals(Plugin.Difficulty, "Easy", System.StringComparison.OrdinalIgnoreCase))
        {
            enemy = false;
        }
    }
}
