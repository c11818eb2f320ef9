/*
 * Wraps one Harmony transpiler so that it is applied under its own owner id, checked after
 * patching, and removed with a logged error if the IL rewrite did not match. Patch records the
 * target and sets Pending, and Harmony then runs the transpiler, which is expected to call
 * Transpile to record whether the edit matched. Verify must follow Patch to promote Pending to
 * Applied or to unpatch. A later non-matching Transpile run turns Applied into Lost.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;

namespace RenneVio
{
    internal sealed class TranspilerGroup
    {
        private enum State { Inactive, Pending, Applied, Lost }

        private readonly MethodInfo transpiler;
        private readonly string applied;
        private MethodBase target;
        private State state;
        /// <summary>
        /// Set by the latest Transpile run and reset by Patch, so Verify sees only runs since the
        /// last Patch.
        /// </summary>
        private bool matched;

        internal TranspilerGroup(string name, MethodInfo transpiler,
            string applied)
        {
            Name = name;
            // Owner is the Harmony id, so Installed and UnpatchSelf cover only this group's
            // patches.
            Owner = "RenneVio." + name;
            this.transpiler = transpiler;
            this.applied = applied;
        }

        internal string Name { get; }
        internal string Owner { get; }
        internal bool Installed => Harmony.HasAnyPatches(Owner);

        internal void Patch(MethodBase method)
        {
            target = method;
            matched = false;
            state = State.Pending;
            try
            {
                new Harmony(Owner).Patch(method,
                    transpiler: new HarmonyMethod(transpiler));
            }
            catch
            {
                // Inactive makes a later Verify return early instead of judging a failed patch.
                state = State.Inactive;
                throw;
            }
        }

        internal void Verify()
        {
            if (state != State.Pending) return;
            var info = Harmony.GetPatchInfo(target);
            bool registered = info != null && info.Transpilers.Count(
                p => p.owner == Owner && p.PatchMethod == transpiler) == 1;
            if (matched && registered)
            {
                state = State.Applied;
                CompatibilityInstaller.Info(Name + ": APPLIED; " + applied);
                return;
            }
            state = State.Inactive;
            new Harmony(Owner).UnpatchSelf();
            CompatibilityInstaller.Error(Name + ": NOT APPLIED; " + (registered
                ? "the rewrite did not run or did not match the audited IL"
                : "the transpiler is not registered exactly once")
                + "; vendor behavior retained.");
        }

        internal IEnumerable<CodeInstruction> Transpile(
            IEnumerable<CodeInstruction> instructions, string lost,
            Func<List<CodeInstruction>, bool> edit)
        {
            var original = instructions.ToList();
            // Each instruction is copied, so an edit that changes some instructions and then
            // returns false still leaves the original list untouched.
            var rewrite = original.Select(i => new CodeInstruction(i))
                .ToList();
            matched = edit(rewrite);
            if (matched) return rewrite;
            // Only a drop from Applied is logged here, because Verify reports failures while
            // Pending.
            if (state == State.Applied)
            {
                state = State.Lost;
                CompatibilityInstaller.Error(Name + ": NO LONGER APPLIED; "
                    + lost + "; vendor behavior retained.");
            }
            return original;
        }
    }
}
