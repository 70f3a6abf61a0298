// Stand-in for the mod loader's own Harmony, whose PatchAll(Type) Lib.Harmony lacks: it applies
// the patch classes nested in that type through Lib.Harmony.
using System;
using System.Reflection;

namespace HarmonyLib
{
    public static class HarmonyPatchAllType
    {
        public static void PatchAll(this Harmony harmony, Type type)
        {
            foreach (Type nested in type.GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic))
            {
                harmony.CreateClassProcessor(nested).Patch();
            }
        }
    }
}
