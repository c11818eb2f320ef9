// Vendor classes that a group looks up by full name in the vendor's assembly; the test assembly
// stands in for that assembly behind the build guard.
using System.Collections.Generic;

namespace MagicRevamp.Patches
{
    public static class HudPatch
    {
        public static readonly List<string> Runs = new List<string>();

        public static void UpdateCrosshair_Postfix(Hud __instance, Player player) => Runs.Add("vendor");
    }
}
