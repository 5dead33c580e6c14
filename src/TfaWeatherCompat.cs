/*
 * Shields characters inside the campfire sanctuary from the TFA weather mod, leaving the weather
 * itself running for everyone else. Install resolves TFA types and private members by name, then
 * walks a fixed table of Spec entries, patching each target with a prefix, postfix or transpiler
 * that points at a same-named handler here. A target is skipped with a warning if it is missing,
 * if a handler's reflected field or delegate is absent, or if the patch throws. Most handlers ask
 * SanctuaryZone.IsProtected about the affected character and, when it is protected, skip the
 * original call or neutralise its result. Uninstall reverses everything and clears the shared
 * static state.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace CampfireSanctuary
{
    // Bridge to the TFA weather assemblies: protects only the sanctuary zone
    // while TFA keeps running globally.
    internal static class TfaWeatherCompat
    {
        /// <summary>
        /// Harmony ID, used both to create the instance and to unpatch only this class's patches.
        /// </summary>
        internal const string Owner = "local.peak.campfireSanctuary.tfa";

        /// <summary>
        /// One patch target: TFA type (without namespace), method name, the name of the handler in
        /// this class, and the exact parameter types.
        /// </summary>
        private sealed class Spec
        {
            internal string Type;
            internal string Name;
            internal string Handler;
            internal Type[] Args;
            /// <summary>
            /// Neither flag set means the handler is applied as a prefix.
            /// </summary>
            internal bool Postfix, Transpiler;

            internal Spec(string type, string name, string handler, Type[] args,
                bool post = false, bool transpiler = false)
            {
                Type = type;
                Name = name;
                Handler = handler;
                Args = args;
                Postfix = post;
                Transpiler = transpiler;
            }
        }

        private static Harmony harmony;
        /// <summary>
        /// Reflected members filled by Install and cleared by Uninstall; the handlers that use them
        /// are only patched when they resolved.
        /// </summary>
        private static FieldInfo carried, climbCharacter;
        private static MethodInfo releaseGrip;
        private static Func<object, bool> gripOn;
        private static Action<object, bool> setGripKick;
        /// <summary>
        /// Number of Spec entries patched successfully during the last Install.
        /// </summary>
        internal static int PatchedCount;

        internal static void Install()
        {
            Install(AccessTools.TypeByName);
        }

        /// <summary>
        /// The resolver maps a full type name to a Type or null; the parameterless overload passes
        /// AccessTools.TypeByName.
        /// </summary>
        internal static void Install(Func<string, Type> resolve)
        {
            // Clearing first makes a repeated Install start from nothing instead of stacking
            // patches.
            Uninstall();
            Type fever = resolve("TrueFinalAscent.FinalAscentHayFever");
            // Without the hay-fever type TFA counts as absent: nothing is patched and nothing is
            // logged.
            if (fever == null) return;
            carried = AccessTools.DeclaredField(fever, "_carried");
            climbCharacter = AccessTools.Field(typeof(CharacterClimbing), "character");
            Type flood = resolve("TrueFinalAscent.FinalAscentFlood");
            releaseGrip = flood == null ? null : AccessTools.DeclaredMethod(
                flood, "ReleaseGrip", new Type[] { typeof(float), typeof(string) });
            FieldInfo grip = flood == null ? null :
                AccessTools.DeclaredField(flood, "_gripOn");
            FieldInfo kick = flood == null ? null :
                AccessTools.DeclaredField(flood, "_gripKick");
            // The emitted IL uses ldfld and stfld on an instance, so both fields must be
            // non-static bools.
            if (grip != null && kick != null && !grip.IsStatic && !kick.IsStatic
                && grip.FieldType == typeof(bool) &&
                kick.FieldType == typeof(bool))
            {
                // Typed delegates are built over the private fields; skipVisibility lets the IL
                // touch them from outside the declaring class.
                var read = new DynamicMethod(
                    "SanctuaryGripRead", typeof(bool),
                    new Type[] { typeof(object) }, typeof(TfaWeatherCompat), true);
                var g = read.GetILGenerator();
                g.Emit(OpCodes.Ldarg_0);
                g.Emit(OpCodes.Castclass, grip.DeclaringType);
                g.Emit(OpCodes.Ldfld, grip);
                g.Emit(OpCodes.Ret);
                gripOn = (Func<object, bool>)read.CreateDelegate(typeof(Func<object, bool>));
                // Writes its bool argument into _gripKick on the given instance.
                var clear = new DynamicMethod(
                    "SanctuaryGripKick", typeof(void),
                    new Type[] { typeof(object), typeof(bool) }, typeof(TfaWeatherCompat), true);
                g = clear.GetILGenerator();
                g.Emit(OpCodes.Ldarg_0);
                g.Emit(OpCodes.Castclass, kick.DeclaringType);
                g.Emit(OpCodes.Ldarg_1);
                g.Emit(OpCodes.Stfld, kick);
                g.Emit(OpCodes.Ret);
                setGripKick = (Action<object, bool>)clear.CreateDelegate(
                    typeof(Action<object, bool>));
            }
            harmony = new Harmony(Owner);
            foreach (Spec spec in Specs())
            {
                // Args of null makes the lookup match by name alone rather than by parameter list.
                Type wanted = resolve("TrueFinalAscent." + spec.Type);
                MethodInfo method = wanted == null ? null : AccessTools.DeclaredMethod(
                    wanted, spec.Name, spec.Args);
                // A handler that depends on a reflected member must not be patched when that
                // member is missing, or it would fail at call time.
                if (method == null || (spec.Handler == "FeverCarry" && carried == null)
                    || (spec.Handler == "ReleaseClam" &&
                        (releaseGrip == null || gripOn == null || setGripKick == null))
                    || (spec.Handler == "SlideResult" && climbCharacter == null))
                {
                    Warn("TFA entry unavailable; skipped " + spec.Type + "." + spec.Name);
                    continue;
                }
                ParameterInfo[] parameters = method.GetParameters();
                // These handlers bind the first parameter as __0 of type Character, so a different
                // first parameter would not bind.
                if ((spec.Handler == "AllowCharacter" || spec.Handler == "CoveredSneeze" ||
                     spec.Handler == "NoScalar" || spec.Handler == "NoTow" ||
                     spec.Handler == "NoClam" || spec.Handler == "AntigravSpared")
                    && (parameters.Length == 0 || parameters[0].ParameterType != typeof(Character)))
                {
                    Warn("TFA parameter changed; skipped " + method);
                    continue;
                }
                MethodInfo handler = AccessTools.DeclaredMethod(
                    typeof(TfaWeatherCompat), spec.Handler);
                var patch = new HarmonyMethod(handler);
                try
                {
                    // A transpiler throwing here is caught below; the matching Unpatch removes
                    // anything this owner left half-applied on that method.
                    harmony.Patch(method,
                        prefix: spec.Postfix || spec.Transpiler ? null : patch,
                        postfix: spec.Postfix ? patch : null,
                        transpiler: spec.Transpiler ? patch : null);
                    PatchedCount++;
                }
                catch (Exception e)
                {
                    harmony.Unpatch(method, HarmonyPatchType.All, Owner);
                    Warn("TFA entry skipped " + spec.Type + "." + spec.Name + ": " + e.Message);
                }
            }
            // The fixed 23 matches the number of entries Specs yields.
            if (Plugin.Log != null)
                Plugin.Log.LogInfo("[camp-sanctuary] TFA weather integration: "
                    + PatchedCount + "/23 entries active.");
        }

        /// <summary>
        /// UnpatchAll(Owner) removes only patches made under Owner.
        /// </summary>
        internal static void Uninstall()
        {
            if (harmony != null) harmony.UnpatchAll(Owner);
            harmony = null;
            climbCharacter = null;
            carried = null;
            releaseGrip = null;
            gripOn = null;
            setGripKick = null;
            PatchedCount = 0;
        }

        private static void Warn(string text)
        {
            if (Plugin.Log != null) Plugin.Log.LogWarning("[camp-sanctuary] " + text);
        }

        /// <summary>
        /// Each entry's handler is looked up by name, so a rename here must match a method in this
        /// class.
        /// </summary>
        private static IEnumerable<Spec> Specs()
        {
            yield return new Spec("FinalAscentHayFever", "Sneeze", "CoveredSneeze",
                new Type[] { typeof(Character), typeof(bool) });
            yield return new Spec("FinalAscentHayFever", "Push", "AllowCharacter",
                new Type[] { typeof(Character), typeof(Vector3), typeof(bool) });
            yield return new Spec("FinalAscentHayFever", "FixedUpdate", "FeverCarry",
                Type.EmptyTypes);
            yield return new Spec("FinalAscentHayFeverLook", "Sneeze", "SneezeForces",
                new Type[] { typeof(Character), typeof(Vector3), typeof(byte) },
                transpiler: true);
            yield return new Spec("FinalAscentHayFeverLook", "HeadJerk", "AllowCharacter",
                new Type[] { typeof(Character), typeof(int) });
            yield return new Spec("FinalAscentWindStorm", "AddWindForceToCharacter",
                "AllowCharacter", new Type[] { typeof(Character), typeof(float) });
            yield return new Spec("FinalAscentWindStorm", "SlideFor", "SlideResult",
                new Type[] { typeof(CharacterClimbing) }, post: true);
            // Null Args: these targets are looked up by name alone, so any overload shape is
            // accepted.
            yield return new Spec("FinalAscentTsunami", "Hit", "AllowCharacter", null);
            yield return new Spec("FinalAscentTsunami", "Carry", "AllowCharacter",
                new Type[] { typeof(Character), typeof(float) });
            yield return new Spec("FinalAscentAvalanche", "Carry", "AllowCharacter",
                new Type[] { typeof(Character), typeof(Vector3), typeof(float) });
            yield return new Spec("FinalAscentAvalanche", "Wobble", "AllowCharacter",
                new Type[] { typeof(Character) });
            yield return new Spec("FinalAscentQuake", "Toss", "QuakeTargets",
                Type.EmptyTypes, transpiler: true);
            yield return new Spec("FinalAscentQuake", "Push", "AllowCharacter", null);
            yield return new Spec("FinalAscentSlipSync", "Push", "AllowCharacter", null);
            yield return new Spec("FinalAscentFlood", "PullOn", "NoScalar",
                new Type[] { typeof(Character) });
            yield return new Spec("FinalAscentFlood", "TowPull", "NoTow",
                new Type[] { typeof(Character), typeof(float) });
            yield return new Spec("FinalAscentFlood", "EelSinkStep", "AllowLocal",
                Type.EmptyTypes);
            yield return new Spec("FinalAscentFlood", "ClamCan", "NoClam",
                new Type[] { typeof(Character) });
            yield return new Spec("FinalAscentFlood", "GripStep", "ReleaseClam",
                Type.EmptyTypes);
            yield return new Spec("FinalAscentShockFrostSlide", "Pulls", "NoClam",
                new Type[] { typeof(Character) });
            yield return new Spec("FinalAscentShockFrostSlide", "Glide", "GlideInput",
                new Type[] { typeof(CharacterMovement), typeof(Character),
                    typeof(CharacterData), typeof(bool), typeof(float) });
            yield return new Spec("FinalAscentAntigrav", "Submerged", "AntigravSpared",
                new Type[] { typeof(Character) });
            yield return new Spec("FinalAscentAntigrav", "Surface", "AllowCharacter",
                new Type[] { typeof(Character), typeof(float) });
        }

        /// <summary>
        /// Prefix: returning false skips the original call for a protected first argument.
        /// </summary>
        private static bool AllowCharacter(Character __0)
        {
            return !SanctuaryZone.IsProtected(__0);
        }

        /// <summary>
        /// EelSinkStep has no character parameter, so the local player is checked instead.
        /// </summary>
        private static bool AllowLocal()
        {
            return !SanctuaryZone.IsProtected(Character.localCharacter);
        }

        /// <summary>
        /// Prefix that forces the second argument to true before the original runs, for a protected
        /// character only.
        /// </summary>
        private static void CoveredSneeze(Character __0, ref bool __1)
        {
            if (SanctuaryZone.IsProtected(__0)) __1 = true;
        }

        /// <summary>
        /// Reads _carried as a static field; a protected carried character is dropped by nulling
        /// it, and that frame's FixedUpdate is skipped.
        /// </summary>
        private static bool FeverCarry()
        {
            if (!SanctuaryZone.IsProtected(carried.GetValue(null) as Character)) return true;
            carried.SetValue(null, null);
            return false;
        }

        /// <summary>
        /// Postfix on SlideFor; the character comes from the climbing component's private field.
        /// </summary>
        private static void SlideResult(CharacterClimbing __0, ref float __result)
        {
            Character c = __0 == null || climbCharacter == null ? null :
                climbCharacter.GetValue(__0) as Character;
            // Only negative results are replaced: -0.4 becomes 0, while 0.3 is left unchanged.
            if (__result < 0f && SanctuaryZone.IsProtected(c)) __result = 0f;
        }

        /// <summary>
        /// The protected case skips the original and returns 0.
        /// </summary>
        private static bool NoScalar(Character __0, ref float __result)
        {
            if (!SanctuaryZone.IsProtected(__0)) return true;
            __result = 0f;
            return false;
        }

        private static bool NoTow(Character __0, ref Vector3 __result)
        {
            if (!SanctuaryZone.IsProtected(__0)) return true;
            __result = Vector3.zero;
            return false;
        }

        private static bool NoClam(Character __0, ref bool __result)
        {
            if (!SanctuaryZone.IsProtected(__0)) return true;
            __result = false;
            return false;
        }

        /// <summary>
        /// Prefix on GripStep gated on the local player, as the step is instance-driven rather than
        /// per character.
        /// </summary>
        private static bool ReleaseClam(object __instance)
        {
            if (!SanctuaryZone.IsProtected(Character.localCharacter)) return true;
            // An active grip is let go through TFA's own ReleaseGrip with the current time and a
            // reason string.
            if (gripOn(__instance))
                releaseGrip.Invoke(__instance,
                    new object[] { Time.time, "campfire sanctuary" });
            // The kick flag is cleared even when no grip was on, and the step itself is skipped.
            setGripKick(__instance, false);
            return false;
        }

        /// <summary>
        /// Glide's second parameter is the Character and its fourth the bool input, which is forced
        /// false.
        /// </summary>
        private static void GlideInput(Character __1, ref bool __3)
        {
            if (SanctuaryZone.IsProtected(__1)) __3 = false;
        }

        /// <summary>
        /// Reports the character as already satisfying Submerged and skips the original.
        /// </summary>
        private static bool AntigravSpared(Character __0, ref bool __result)
        {
            if (!SanctuaryZone.IsProtected(__0)) return true;
            __result = true;
            return false;
        }

        /// <summary>
        /// Redirects the single Rigidbody.AddForce(Vector3, ForceMode) call in Sneeze to
        /// SneezeForce, pushing argument 0 as the extra fourth parameter.
        /// </summary>
        private static IEnumerable<CodeInstruction> SneezeForces(
            IEnumerable<CodeInstruction> instructions)
        {
            var add = AccessTools.DeclaredMethod(typeof(Rigidbody), "AddForce",
                new Type[] { typeof(Vector3), typeof(ForceMode) });
            var replacement = AccessTools.DeclaredMethod(typeof(TfaWeatherCompat),
                "SneezeForce");
            int changed = 0;
            foreach (CodeInstruction instruction in instructions)
            {
                if (instruction.Calls(add))
                {
                    // Labels and exception blocks move to the inserted load, so a jump aimed at
                    // the call still pushes the extra argument first.
                    var arg = new CodeInstruction(OpCodes.Ldarg_0);
                    arg.labels.AddRange(instruction.labels);
                    instruction.labels.Clear();
                    arg.blocks.AddRange(instruction.blocks);
                    instruction.blocks.Clear();
                    yield return arg;
                    // Call rather than the original opcode, since the replacement is static.
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = replacement;
                    changed++;
                }
                yield return instruction;
            }
            // Any count other than one throws, which makes Patch fail and Install skip this entry.
            if (changed != 1)
                throw new InvalidOperationException("TFA sneeze force layout changed");
        }

        /// <summary>
        /// Target of the rewritten call; stack order rig, force, mode, who matches the parameters.
        /// </summary>
        public static void SneezeForce(Rigidbody rig, Vector3 force,
            ForceMode mode, Character who)
        {
            if (!SanctuaryZone.IsProtected(who)) rig.AddForce(force, mode);
        }

        /// <summary>
        /// Swaps the player-list call in Toss for UnprotectedQuakeTargets; exactly one call must
        /// match.
        /// </summary>
        private static IEnumerable<CodeInstruction> QuakeTargets(
            IEnumerable<CodeInstruction> instructions)
        {
            var getPlayers = AccessTools.DeclaredMethod(typeof(PlayerHandler),
                "GetAllPlayerCharacters");
            var replacement = AccessTools.DeclaredMethod(typeof(TfaWeatherCompat),
                "UnprotectedQuakeTargets");
            int changed = 0;
            foreach (CodeInstruction instruction in instructions)
            {
                if (instruction.Calls(getPlayers))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = replacement;
                    changed++;
                }
                yield return instruction;
            }
            if (changed != 1)
                throw new InvalidOperationException("TFA quake player loop changed");
        }

        /// <summary>
        /// Copies only once a protected player appears. With [A, B, C] and B protected: at i=1
        /// targets becomes [A], then C is added, giving [A, C]. If nobody is protected, the
        /// original list is returned.
        /// </summary>
        public static List<Character> UnprotectedQuakeTargets()
        {
            List<Character> all = PlayerHandler.GetAllPlayerCharacters();
            List<Character> targets = null;
            for (int i = 0; i < all.Count; i++)
            {
                if (SanctuaryZone.IsProtected(all[i]))
                {
                    if (targets == null) targets = all.GetRange(0, i);
                }
                else if (targets != null) targets.Add(all[i]);
            }
            return targets != null ? targets : all;
        }
    }
}
