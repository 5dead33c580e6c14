/*
 * Checks the plugin's Harmony patches. Loading must patch exactly 17 named methods under the
 * plugin's own ID and 23 under the weather compatibility owner, and unloading must remove them
 * all. If a patch fails during Awake, nothing may stay patched and the HarmonyException must reach
 * the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace CampfireSanctuary.Tests
{
    public class LoadTests
    {
        /// <summary>
        /// The Harmony ID under which the plugin's patches are counted.
        /// </summary>
        private const string PluginOwner = "local.peak.campfireSanctuary";

        [Fact]
        public void LoadPatchesEverythingAndUnloadRemovesIt()
        {
            using var world = new World();
            world.Load();
            // The names are sorted ordinally, so patch order does not matter. Because the list
            // must match exactly, any extra or missing patch fails the test.
            Assert.Equal(new[] {
                "Action_LaunchPlayer.RunAction", "Character.AddForce", "Character.AddForceAtPosition",
                "Character.AddForceToBodyPart", "Character.RPCA_AddForceAtPosition", "Character.RPCA_AddForceToBodyPart",
                "CharacterAfflictions.AddStatus", "CharacterAfflictions.AdjustStatus", "CharacterAfflictions.SetStatus",
                "CharacterClimbing.Climbing", "CharacterClimbing.HandleClimbHandle", "CharacterGrabbing.EnviroGrab",
                "CharacterRopeHandling.Climbing", "CharacterVineClimbing.Climbing", "RescueHook.FixedUpdate",
                "ScoutCannon.RPCA_LaunchTarget", "StaminaBar.Update",
            }, World.PatchedBy(PluginOwner).Select(m => m.DeclaringType.Name + "." + m.Name).OrderBy(n => n, StringComparer.Ordinal));
            Assert.Equal(23, World.PatchedBy(TfaWeatherCompat.Owner).Count());

            // Destroy runs OnDestroy at once, so the patches can be checked straight afterwards.
            UnityEngine.Object.Destroy(world.Host);
            Assert.Empty(World.PatchedBy(PluginOwner));
            Assert.Empty(World.PatchedBy(TfaWeatherCompat.Owner));
        }

        [Fact]
        public void APatchFailingInAwakeLeavesNothingPatchedAndReachesTheCaller()
        {
            // A separate Harmony instance rewrites CharacterRopeHandling.Climbing first, leaving
            // the plugin's transpiler without the AddForce call it looks for.
            var breaker = new Harmony("tests.breaker");
            breaker.Patch(AccessTools.Method(typeof(CharacterRopeHandling), "Climbing"),
                transpiler: new HarmonyMethod(typeof(LoadTests), nameof(DropForce)) { priority = Priority.First });
            // Harmony patches are process-wide, so the finally block removes the breaker's patch
            // to spare the other tests.
            try {
                using var world = new World();
                Assert.Throws<HarmonyException>(() => world.Load());
                // Both owners must be empty, so a failure part way through may not leave earlier
                // patches in place.
                Assert.Empty(World.PatchedBy(PluginOwner));
                Assert.Empty(World.PatchedBy(TfaWeatherCompat.Owner));
            }
            finally { breaker.UnpatchAll(breaker.Id); }
        }

        /// <summary>
        /// Routes the method's Character.AddForce call elsewhere, so the plugin's transpiler finds none.
        /// </summary>
        private static IEnumerable<CodeInstruction> DropForce(IEnumerable<CodeInstruction> instructions)
        {
            var addForce = AccessTools.Method(typeof(Character), "AddForce");
            foreach (CodeInstruction instruction in instructions) {
                if (instruction.Calls(addForce)) {
                    // The call must be a static call, since Ignore is static. It takes the
                    // receiver plus AddForce's three arguments, so the evaluation stack stays
                    // balanced.
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(LoadTests), nameof(Ignore));
                }
                yield return instruction;
            }
        }

        /// <summary>
        /// The parameters mirror the stack at the replaced call: the Character instance, the
        /// Vector3 and the two multipliers.
        /// </summary>
        private static void Ignore(Character character, Vector3 move, float min, float max) { }
    }
}
