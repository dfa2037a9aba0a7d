// Stand-in for the one Harmony call that src/ makes and Lib.Harmony does not have: PatchAll(Type).
// It hands on to Lib.Harmony, which does the patching.
using System;

namespace HarmonyLib
{
    public static class HarmonyPatchAllTypeExtension
    {
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}
