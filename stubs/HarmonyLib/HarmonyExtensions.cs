// Stands in for Harmony's PatchAll(Type) overload, which Lib.Harmony 2.4.3 lacks: patches one class.
using System;

namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type)
        {
            harmony.CreateClassProcessor(type).Patch();
        }
    }
}
