// Stand-in for HarmonyX's Harmony.UnpatchSelf(): hands on to Lib.Harmony's UnpatchAll(Id).
namespace HarmonyLib
{
    public static partial class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony h) => h.UnpatchAll(h.Id);
    }
}
