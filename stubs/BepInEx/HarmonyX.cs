// Stand-in for the loader's own Harmony build, which adds UnpatchSelf to Harmony; it hands on to
// the served Lib.Harmony package.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
