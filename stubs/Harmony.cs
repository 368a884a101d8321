// Stand-in for HarmonyX's UnpatchSelf, which Lib.Harmony lacks: removes only this instance's patches.
namespace HarmonyLib;

public static class HarmonyExtensions
{
    public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}
