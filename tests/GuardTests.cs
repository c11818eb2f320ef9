/*
 * Tests the Guard helpers that the compatibility groups rely on: hashing a file to uppercase hex,
 * refusing an assembly whose hash is not listed, resolving types and methods only by exact name
 * and signature, and capturing a single Harmony patch and registering it again. The patch test
 * runs inside a Host, which clears loaded plugins and removes Harmony patches when disposed, so
 * patches made here do not reach later tests.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using HarmonyLib;
using Xunit;

namespace RenneVio.Tests;

public class GuardTests
{
    /// <summary>
    /// The plugin's own assembly; the build test hashes its file on disk and checks that hash
    /// against the build lists.
    /// </summary>
    private static readonly Assembly Plugin = typeof(Guard).Assembly;

    [Fact]
    public void Sha256IsTheUppercaseHexOfTheFile()
    {
        string path = Path.GetTempFileName();
        // Writes exactly three ASCII bytes, so the expected digest does not depend on an encoding
        // preamble or on line endings.
        File.WriteAllText(path, "abc", Encoding.ASCII);
        Assert.Equal("BA7816BF8F01CFEA414140DE5DAE2223B00361A396177A9CB410FF61F20015AD", Guard.Sha256(path));
        File.Delete(path);
    }

    [Fact]
    public void BuildRefusesAnUnlistedBuildNamingItsHashAndPassesAListedOne()
    {
        // The test expects this assembly's hash to be absent from the Valheim list, so the first
        // call must refuse and quote that hash in its message.
        string hash = Guard.Sha256(Plugin.Location);
        NotSupportedException refused = Assert.Throws<NotSupportedException>(() => Guard.Build(Plugin, ExpectedBuilds.Valheim));
        Assert.Contains(hash, refused.Message);
        // A lowercase copy of the same hash is still refused, so the comparison is case-sensitive
        // and expects the uppercase form that Sha256 returns.
        Assert.Throws<NotSupportedException>(() => Guard.Build(Plugin, hash.ToLowerInvariant()));
        // Giving the real hash as an extra accepted value lets the check return without throwing.
        Guard.Build(Plugin, ExpectedBuilds.OdinShip, hash);
        // Passing a plugin's build check does not make KnownServerBuild true.
        Assert.False(Guard.KnownServerBuild());
    }

    [Fact]
    public void TypeAndMethodResolveOnlyExactNamesAndSignatures()
    {
        // Nested types are named with the runtime's '+' separator, as reflection reports them.
        Assert.Equal(typeof(Sample.Nested), Guard.Type(typeof(Sample).Assembly, typeof(Sample).FullName + "+Nested"));
        Assert.Throws<TypeLoadException>(() => Guard.Type(Plugin, "RenneVio.Missing"));
        // The ref parameter must be given as int&, built with MakeByRefType.
        MethodInfo byRef = Guard.Method(typeof(Sample), "Target", typeof(bool), typeof(int).MakeByRefType());
        Assert.Equal("Target", byRef.Name);
        // Each of the next three calls changes one part (a plain int parameter, a void return, a
        // type without the method), and each must fail.
        Assert.Throws<MissingMethodException>(() => Guard.Method(typeof(Sample), "Target", typeof(bool), typeof(int)));
        Assert.Throws<MissingMethodException>(() => Guard.Method(typeof(Sample), "Target", typeof(void), typeof(int).MakeByRefType()));
        Assert.Throws<MissingMethodException>(() => Guard.Method(typeof(Sample.Nested), "Target", typeof(bool), typeof(int).MakeByRefType()));
        // Hook refuses Target even though Sample has a public instance method with that name.
        Assert.Throws<MissingMethodException>(() => Guard.Hook(typeof(Sample), "Target"));
    }

    [Fact]
    public void SoleCapturesTheOwnersOnlyPatchAndRestoreRegistersItAgain()
    {
        using Host host = new Host();
        MethodInfo target = Guard.Method(typeof(Sample), "Target", typeof(bool), typeof(int).MakeByRefType());
        // Registered throws while the method carries no patch, and returns normally once the
        // vendor has patched it.
        Assert.Throws<InvalidOperationException>(() => Guard.Registered(target));
        HarmonyMethod hook = Guard.Hook(typeof(Sample), "Prefix", Priority.First);
        new Harmony("vendor").Patch(target, prefix: hook);
        Guard.Registered(target);

        // Sole returns the patch only when the method, owner and patch kind all match; changing
        // any one of them makes it throw.
        Patch captured = Guard.Sole(target, hook.method, "vendor", HarmonyPatchType.Prefix);
        Assert.Throws<InvalidOperationException>(() => Guard.Sole(target, hook.method, "other", HarmonyPatchType.Prefix));
        Assert.Throws<InvalidOperationException>(() => Guard.Sole(target, hook.method, "vendor", HarmonyPatchType.Postfix));
        Assert.Throws<InvalidOperationException>(() => Guard.Sole(target, typeof(Sample).GetMethod("Target"), "vendor", HarmonyPatchType.Prefix));

        // Removing the vendor's patch first lets Restore register it again as if it had never been
        // removed.
        new Harmony("vendor").Unpatch(target, hook.method);
        Guard.Restore(target, captured, HarmonyPatchType.Prefix);
        // A second Restore still leaves a single prefix, so restoring an already present patch
        // adds no duplicate.
        Guard.Restore(target, captured, HarmonyPatchType.Prefix);
        Patch restored = Assert.Single(Harmony.GetPatchInfo(target).Prefixes);
        // The restored patch keeps the vendor's owner id and its Priority.First.
        Assert.Equal(("vendor", Priority.First), (restored.owner, restored.priority));
        int calls = 0;
        // Without the prefix, Target would return true (++0 > 0), so false shows that the restored
        // prefix ran and skipped the original.
        Assert.False(new Sample().Target(ref calls));
    }

    /// <summary>
    /// Patch target for these tests: Target takes a ref int so that signatures must match exactly,
    /// and Prefix forces a false result.
    /// </summary>
    public class Sample
    {
        public bool Target(ref int calls) => ++calls > 0;

        /// <summary>
        /// Harmony fills __result by name; returning false skips Target itself.
        /// </summary>
        private static bool Prefix(ref bool __result)
        {
            __result = false;
            return false;
        }

        /// <summary>
        /// Empty type, used only to check how nested type names resolve.
        /// </summary>
        public class Nested
        {
        }
    }
}
