// Stand-in for the members that only BepInEx's Harmony fork (HarmonyX) has, written over Lib.Harmony.
using System.Collections.ObjectModel;

namespace HarmonyLib
{
    public static class HarmonyXMembers
    {
        /// <summary>Removes every patch registered under this instance's id.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);

        extension(Patches patches)
        {
            /// <summary>Lib.Harmony has no IL manipulators, so there are never any.</summary>
            public ReadOnlyCollection<Patch> ILManipulators => new ReadOnlyCollection<Patch>(new Patch[0]);
        }
    }
}
