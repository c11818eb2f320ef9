using System.Reflection;

namespace RenneVio
{
    /// <summary>
    /// Build checks shared by the ship mod's groups.
    /// </summary>
    internal static class OdinShipPatch
    {
        /// <summary>
        /// Throws unless the ship mod and the game are audited builds.
        /// </summary>
        internal static void CheckBuild(Assembly assembly)
        {
            Guard.Build(assembly, ExpectedBuilds.OdinShip);
            Guard.Build(typeof(ZNet).Assembly, ExpectedBuilds.OdinShipGame);
        }
    }
}
