/*
 * Keeps a set of players standing within a configured radius of the current stage's unlit campfire
 * whose advanceToSegment is the next segment. It uses that set to block gains of injury, hunger
 * and cold and to cancel outside forces on those players. Plugin.Update drives
 * SanctuaryZone.Refresh, which rebuilds the set at most every 0.05 s. Every Harmony prefix then
 * asks SanctuaryZone.IsProtected, which rechecks camp, segment and distance at call time. Forces
 * from the character's own movement code go through NativeMotion, which marks the character as
 * allowed so the AddForce prefix lets them pass. SanctuaryBorder clones the stamina bar's shield
 * object, tints it silver and shows it while the observed character is protected.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.UI;
using Zorro.Core;

namespace CampfireSanctuary
{
    /// <summary>
    /// A soft dependency only orders loading after that plugin when it is present; the sanctuary
    /// still loads without it.
    /// </summary>
    [BepInDependency("com.CptPICHU.peak.truefinalascent", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInPlugin("local.peak.campfireSanctuary", "Campfire Sanctuary", "0.13.0")]
    public sealed class Plugin : BaseUnityPlugin
    {
        internal static Plugin Instance;
        internal static BepInEx.Logging.ManualLogSource Log;
        internal static ConfigEntry<bool> Enabled;
        /// <summary>
        /// The AcceptableValueRange keeps the radius between 1 and 100 m; callers compare against
        /// its square.
        /// </summary>
        internal static ConfigEntry<float> Radius;
        internal static ConfigEntry<bool> Verbose;
        private Harmony harmony;

        private void Awake()
        {
            Instance = this;
            Log = BepInEx.Logging.Logger.CreateLogSource("CampfireSanctuary");
            Enabled = Config.Bind("Sanctuary", "Enabled", true, "开启/关闭营地三项免疫区");
            Radius = Config.Bind("Sanctuary", "RadiusMeters", 20f,
                new ConfigDescription("以当前关卡未点燃推进篝火为中心的半径（米）",
                    new AcceptableValueRange<float>(1f, 100f)));
            Verbose = Config.Bind("Sanctuary", "VerboseLog", false, "打印进入/离开安全区和拦截日志");
            harmony = new Harmony("local.peak.campfireSanctuary");
            // If any patch or the compat install throws, everything applied so far is undone and
            // zone state is cleared before rethrowing, so the game never runs half patched.
            try {
                harmony.PatchAll(typeof(Plugin).Assembly);
                TfaWeatherCompat.Install();
            }
            catch {
                harmony.UnpatchAll(harmony.Id);
                TfaWeatherCompat.Uninstall();
                SanctuaryZone.Reset();
                throw;
            }
            Log.LogInfo($"Campfire Sanctuary 0.13 ready. Radius={Radius.Value}m.");
        }

        /// <summary>
        /// Refresh throttles itself, so calling it every frame only does real work every 0.05 s.
        /// </summary>
        private void Update() { SanctuaryZone.Refresh(); }

        /// <summary>
        /// Unpatching first stops prefixes from querying the zone while the border and zone state
        /// are torn down.
        /// </summary>
        private void OnDestroy()
        {
            if (harmony != null) harmony.UnpatchAll(harmony.Id);
            TfaWeatherCompat.Uninstall();
            SanctuaryBorder.Cleanup();
            SanctuaryZone.Reset();
        }
    }

    internal static class SanctuaryZone
    {
        /// <summary>
        /// Photon view IDs of players found inside the radius at the last scan; ViewID 0 is never
        /// added.
        /// </summary>
        private static readonly HashSet<int> ProtectedViews = new HashSet<int>();
        private static float nextScan;
        /// <summary>
        /// Set only when the last Refresh found a usable unlit camp; null otherwise.
        /// </summary>
        private static Campfire activeCamp;
        /// <summary>
        /// cachedRoot, cachedSegment and cachedCamp remember the campfire root, segment and camp
        /// from the last search, so the child scan is skipped while the camp stays usable.
        /// </summary>
        private static GameObject cachedRoot;
        private static Campfire cachedCamp;
        /// <summary>
        /// When no usable camp is cached, child scans are throttled to one every 0.5 s.
        /// </summary>
        private static float nextCampSearch;
        /// <summary>
        /// Holds the GetInstanceID of the last logged camp, or -1 when none; together with
        /// lastCount it only decides when a verbose log line is written.
        /// </summary>
        private static int lastCampInstanceId = -1;
        private static int lastCount = -1;
        private static int cachedSegment = -1;

        internal static void Reset()
        {
            ProtectedViews.Clear();
            activeCamp = null;
            cachedRoot = null;
            cachedCamp = null;
            cachedSegment = -1;
            // Zero times make the next Refresh and camp search run at once.
            nextScan = nextCampSearch = 0f;
            lastCampInstanceId = lastCount = -1;
        }

        /// <summary>
        /// Membership in ProtectedViews is not enough: the camp must still be usable and unlit, the
        /// segment unchanged, and the distance is measured again now. With radius 20 the limit is
        /// 400, so an offset of (12, 0, 16) gives 144 + 256 = 400 and counts as inside, because the
        /// boundary is inclusive.
        /// </summary>
        internal static bool IsProtected(Character ch)
        {
            if (Plugin.Enabled == null || !Plugin.Enabled.Value) return false;
            if (ch == null || ch.photonView == null || ch.photonView.ViewID == 0) return false;
            if (ch.data == null || ch.data.dead || ch.isBot || ch.isZombie) return false;
            if (!ProtectedViews.Contains(ch.photonView.ViewID)) return false;
            // A camp lit between scans ends protection at once, without waiting for the next
            // Refresh.
            if (!UsableCamp(activeCamp, cachedSegment) || activeCamp.Lit) return false;
            MapHandler map = Singleton<MapHandler>.Instance;
            if (map == null || (int)map.GetCurrentSegment() != cachedSegment) return false;
            return (ch.Center - activeCamp.Center()).sqrMagnitude <= RadiusSquared();
        }

        internal static bool IsProtected(CharacterAfflictions afflictions)
        {
            return afflictions != null && IsProtected(afflictions.character);
        }

        private static float RadiusSquared()
        {
            // Falls back to 20 m if the config has not been bound yet.
            float r = Plugin.Radius == null ? 20f : Plugin.Radius.Value;
            return r * r;
        }

        internal static void Refresh()
        {
            // Uses unscaled time so a zero timescale does not freeze the scan; a scan at 10.00 s
            // blocks further scans until 10.05 s.
            if (Time.unscaledTime < nextScan) return;
            nextScan = Time.unscaledTime + 0.05f;
            // Clearing before the Enabled check means that turning the feature off empties the set
            // on the next scan.
            ProtectedViews.Clear();
            activeCamp = null;
            if (Plugin.Enabled == null || !Plugin.Enabled.Value) return;
            MapHandler map = Singleton<MapHandler>.Instance;
            if (map == null) return;
            int segment = (int)map.GetCurrentSegment();
            Campfire camp = FindCurrentExit(segment);
            // Resetting lastCampInstanceId to -1 makes the "no active" line appear once, on the
            // transition, rather than on every scan.
            if (camp == null || camp.Lit) {
                if (lastCampInstanceId != -1 && Plugin.Verbose != null && Plugin.Verbose.Value)
                    Plugin.Log.LogInfo("[camp-sanctuary] no active unlit progression campfire.");
                lastCampInstanceId = -1; lastCount = 0;
                return;
            }
            activeCamp = camp;
            Vector3 center = camp.Center();
            float r2 = RadiusSquared();
            foreach (Character ch in PlayerHandler.GetAllPlayerCharacters()) {
                if (ch == null || ch.data == null || ch.data.dead || ch.isBot || ch.isZombie ||
                    ch.photonView == null || ch.photonView.ViewID == 0) continue;
                if ((ch.Center - center).sqrMagnitude <= r2) ProtectedViews.Add(ch.photonView.ViewID);
            }
            // Logs only when the camp or the protected count changes; both trackers advance only
            // while verbose logging is on.
            int trackedProtected = ProtectedViews.Count;
            if (Plugin.Verbose != null && Plugin.Verbose.Value &&
                (lastCampInstanceId != camp.GetInstanceID() || lastCount != trackedProtected)) {
                lastCampInstanceId = camp.GetInstanceID(); lastCount = trackedProtected;
                Plugin.Log.LogInfo("[camp-sanctuary] camp=" + camp.name +
                    " segment=" + segment + " protected=" + trackedProtected);
            }
        }

        /// <summary>
        /// Returns the cached camp while it is still usable, and otherwise scans the segment's
        /// campfire root for an active Campfire that leads to the next segment.
        /// </summary>
        private static Campfire FindCurrentExit(int segment)
        {
            MapHandler map = Singleton<MapHandler>.Instance;
            if (map == null || map.segments == null || segment < 0 || segment >= map.segments.Length) return null;
            GameObject root = MapHandler.GetCampfireRoot(segment);
            if (root == null || !root.activeInHierarchy) return null;
            // Moving to a new segment or a new root drops the cached camp and clears the search
            // throttle, so the new stage is scanned at once.
            if (cachedRoot != root || cachedSegment != segment) {
                cachedRoot = root; cachedSegment = segment; cachedCamp = null; nextCampSearch = 0f;
            }
            if (UsableCamp(cachedCamp, segment)) return cachedCamp;
            // Inside the throttle window this returns null, so Refresh leaves the set empty for
            // that scan.
            if (Time.unscaledTime < nextCampSearch) return null;
            nextCampSearch = Time.unscaledTime + 0.5f;
            // Inactive children are skipped, and the first usable camp found is cached and
            // returned.
            foreach (Campfire camp in root.GetComponentsInChildren<Campfire>(false)) {
                if (UsableCamp(camp, segment)) { cachedCamp = camp; return camp; }
            }
            return null;
        }

        /// <summary>
        /// For segment 2, only a camp whose advanceToSegment is 3 counts.
        /// </summary>
        private static bool UsableCamp(Campfire camp, int segment)
        {
            return camp != null && camp.isActiveAndEnabled && camp.gameObject.activeInHierarchy &&
                   (int)camp.advanceToSegment == segment + 1;
        }
    }

    internal static class StatusPolicy
    {
        internal static bool IsProtectedStatus(CharacterAfflictions.STATUSTYPE t)
        {
            return t == CharacterAfflictions.STATUSTYPE.Injury ||
                   t == CharacterAfflictions.STATUSTYPE.Hunger ||
                   t == CharacterAfflictions.STATUSTYPE.Cold;
        }
    }

    [HarmonyPatch(typeof(CharacterAfflictions), "AddStatus")]
    internal static class PatchAddStatus
    {
        /// <summary>
        /// Only positive gains of the three protected types on a protected player are stopped;
        /// __result is false and the original is skipped. Amounts of zero or less pass through, so
        /// recovery still works.
        /// </summary>
        private static bool Prefix(CharacterAfflictions __instance,
            CharacterAfflictions.STATUSTYPE statusType, float amount, ref bool __result)
        {
            if (amount <= 0f || !StatusPolicy.IsProtectedStatus(statusType) ||
                !SanctuaryZone.IsProtected(__instance)) return true;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(CharacterAfflictions), "AdjustStatus")]
    internal static class PatchAdjustStatus
    {
        /// <summary>
        /// Follows the same rule as AddStatus; returning false skips the original adjustment.
        /// </summary>
        private static bool Prefix(CharacterAfflictions __instance,
            CharacterAfflictions.STATUSTYPE statusType, float amount)
        {
            return amount <= 0f || !StatusPolicy.IsProtectedStatus(statusType) ||
                   !SanctuaryZone.IsProtected(__instance);
        }
    }

    [HarmonyPatch(typeof(CharacterAfflictions), "SetStatus")]
    internal static class PatchSetStatus
    {
        /// <summary>
        /// The original always runs, but the target is clamped to the current value, so a status
        /// can fall but never rise. With current 0.3, setting 0.5 becomes 0.3, while setting 0.1
        /// stays 0.1.
        /// </summary>
        private static void Prefix(CharacterAfflictions __instance,
            CharacterAfflictions.STATUSTYPE statusType, ref float amount)
        {
            if (!StatusPolicy.IsProtectedStatus(statusType) ||
                !SanctuaryZone.IsProtected(__instance)) return;
            float current = __instance.GetCurrentStatus(statusType);
            if (amount > current) amount = current;
        }
    }

    [HarmonyPatch(typeof(Character), "AddForce",
        new[] { typeof(Vector3), typeof(float), typeof(float) })]
    internal static class PatchAddForce
    {
        // Priority.First runs this before other prefixes. Calls routed through NativeMotion are
        // let through first, so a protected player's own climbing and grabbing still move them.
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(Character __instance, ref Vector3 move)
        {
            if (NativeMotion.IsAllowed(__instance) || !SanctuaryZone.IsProtected(__instance)) return true;
            move = Vector3.zero;
            return false;
        }
    }

    [HarmonyPatch(typeof(Character), "AddForceAtPosition")]
    internal static class PatchAddForceAtPosition
    {
        /// <summary>
        /// No NativeMotion exemption here: every call on a protected player is zeroed and skipped.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(Character __instance, ref Vector3 force)
        {
            if (!SanctuaryZone.IsProtected(__instance)) return true;
            force = Vector3.zero;
            return false;
        }
    }

    [HarmonyPatch(typeof(Character), "RPCA_AddForceAtPosition")]
    internal static class PatchRpcAddForceAtPosition
    {
        /// <summary>
        /// The RPC path is blocked too, so a force that arrives over the network does not move a
        /// protected player on the receiving client.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(Character __instance, ref Vector3 force)
        {
            if (!SanctuaryZone.IsProtected(__instance)) return true;
            force = Vector3.zero;
            return false;
        }
    }

    [HarmonyPatch(typeof(Character), "AddForceToBodyPart")]
    internal static class PatchAddForceToBodyPart
    {
        /// <summary>
        /// Both the part force and the whole-body force are zeroed.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(Character __instance, ref Vector3 partForce, ref Vector3 wholeBodyForce)
        {
            if (!SanctuaryZone.IsProtected(__instance)) return true;
            partForce = wholeBodyForce = Vector3.zero;
            return false;
        }
    }

    [HarmonyPatch(typeof(Character), "RPCA_AddForceToBodyPart")]
    internal static class PatchRpcAddForceToBodyPart
    {
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(Character __instance, ref Vector3 force, ref Vector3 wholeBodyForce)
        {
            if (!SanctuaryZone.IsProtected(__instance)) return true;
            force = wholeBodyForce = Vector3.zero;
            return false;
        }
    }

    internal static class NativeMotion
    {
        /// <summary>
        /// Per thread, holds the character whose AddForce calls are exempt while a NativeMotion
        /// wrapper runs.
        /// </summary>
        [ThreadStatic]
        private static Character allowedCharacter;

        /// <summary>
        /// Open-instance delegate over Character.AddForce; the patched method still runs its
        /// prefix, which sees allowedCharacter and passes. The true argument makes binding failure
        /// throw when the type is initialised.
        /// </summary>
        private static readonly Action<Character, Vector3, float, float> applyForce =
            (Action<Character, Vector3, float, float>)Delegate.CreateDelegate(
                typeof(Action<Character, Vector3, float, float>),
                AccessTools.DeclaredMethod(typeof(Character), "AddForce",
                    new[] { typeof(Vector3), typeof(float), typeof(float) }), true);

        /// <summary>
        /// Any AddForce reached while DragTowards runs for this character is exempt as well.
        /// </summary>
        private static readonly Action<Character, Vector3, float> dragTowards =
            (Action<Character, Vector3, float>)Delegate.CreateDelegate(
                typeof(Action<Character, Vector3, float>),
                AccessTools.DeclaredMethod(typeof(Character), "DragTowards",
                    new[] { typeof(Vector3), typeof(float) }), true);

        /// <summary>
        /// ReferenceEquals skips Unity's overloaded equality; a null character never matches.
        /// </summary>
        internal static bool IsAllowed(Character character)
        {
            return !object.ReferenceEquals(character, null) &&
                   object.ReferenceEquals(allowedCharacter, character);
        }

        /// <summary>
        /// The previous value is saved and restored, so nested wrapper calls keep the outer
        /// exemption, and finally restores it even if the force call throws.
        /// </summary>
        public static void AddForce(Character character, Vector3 move, float min, float max)
        {
            Character previous = allowedCharacter;
            allowedCharacter = character;
            try { applyForce(character, move, min, max); }
            finally { allowedCharacter = previous; }
        }

        public static void DragTowards(Character character, Vector3 position, float force)
        {
            Character previous = allowedCharacter;
            allowedCharacter = character;
            try { dragTowards(character, position, force); }
            finally { allowedCharacter = previous; }
        }
    }

    [HarmonyPatch]
    internal static class PatchNativeMotion
    {
        /// <summary>
        /// Throwing on a missing method makes PatchAll fail, and Awake then unpatches everything.
        /// </summary>
        private static MethodInfo Require(Type type, string name, params Type[] parameters)
        {
            MethodInfo method = AccessTools.DeclaredMethod(type, name, parameters);
            if (method == null) throw new MissingMethodException(type.FullName, name);
            return method;
        }

        /// <summary>
        /// Each of these methods applies movement through Character.AddForce, and the transpiler
        /// routes those calls through NativeMotion.
        /// </summary>
        internal static IEnumerable<MethodBase> TargetMethods()
        {
            yield return Require(typeof(CharacterClimbing), "Climbing");
            yield return Require(typeof(CharacterClimbing), "HandleClimbHandle");
            yield return Require(typeof(CharacterRopeHandling), "Climbing");
            yield return Require(typeof(CharacterVineClimbing), "Climbing");
            yield return Require(typeof(CharacterGrabbing), "EnviroGrab", typeof(GameObject), typeof(float));
            yield return Require(typeof(RescueHook), "FixedUpdate");
            yield return Require(typeof(ScoutCannon), "RPCA_LaunchTarget", typeof(int));
            yield return Require(typeof(Action_LaunchPlayer), "RunAction");
        }

        /// <summary>
        /// The instance is already on the stack as the first argument, so swapping an instance call
        /// for the static wrapper keeps the stack shape. DragTowards is rewired only inside
        /// CharacterGrabbing.
        /// </summary>
        internal static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            MethodInfo baseForce = Require(typeof(Character), "AddForce",
                new[] { typeof(Vector3), typeof(float), typeof(float) });
            MethodInfo baseDrag = Require(typeof(Character), "DragTowards",
                new[] { typeof(Vector3), typeof(float) });
            MethodInfo allowedForce = Require(typeof(NativeMotion), "AddForce",
                new[] { typeof(Character), typeof(Vector3), typeof(float), typeof(float) });
            MethodInfo allowedDrag = Require(typeof(NativeMotion), "DragTowards",
                new[] { typeof(Character), typeof(Vector3), typeof(float) });
            int replaced = 0;
            foreach (CodeInstruction instruction in instructions) {
                // The wrappers are static, so the call opcode replaces any callvirt.
                if (instruction.Calls(baseForce)) {
                    instruction.opcode = OpCodes.Call; instruction.operand = allowedForce; replaced++;
                } else if (__originalMethod.DeclaringType == typeof(CharacterGrabbing) &&
                           instruction.Calls(baseDrag)) {
                    instruction.opcode = OpCodes.Call; instruction.operand = allowedDrag; replaced++;
                }
                yield return instruction;
            }
            // This throws once Harmony has consumed every instruction, which fails the patch when
            // no expected call was found.
            if (replaced == 0)
                throw new InvalidOperationException("Native movement call changed: " + __originalMethod);
        }
    }

    internal sealed class SanctuaryBorder : MonoBehaviour
    {
        /// <summary>
        /// Every attached border, so Cleanup can remove them all on unload.
        /// </summary>
        private static readonly HashSet<SanctuaryBorder> views = new HashSet<SanctuaryBorder>();
        /// <summary>
        /// The silver tint; each graphic keeps its own alpha.
        /// </summary>
        private static readonly Color silver = new Color(0.80f, 0.83f, 0.87f, 1f);
        private StaminaBar bar;
        /// <summary>
        /// The shield the frame was cloned from; a different shield object forces a fresh clone.
        /// </summary>
        private GameObject source;
        private GameObject frame;

        /// <summary>
        /// Called after every StaminaBar.Update; the component is added only once, and the HashSet
        /// ignores repeats.
        /// </summary>
        internal static void Ensure(StaminaBar staminaBar)
        {
            if (staminaBar == null) return;
            SanctuaryBorder view = staminaBar.GetComponent<SanctuaryBorder>();
            if (view == null) view = staminaBar.gameObject.AddComponent<SanctuaryBorder>();
            view.bar = staminaBar;
            views.Add(view);
        }

        /// <summary>
        /// The game's own shield takes priority: silver shows only while that shield is hidden and
        /// the observed character is protected.
        /// </summary>
        internal static bool ShouldShow(Character observed, bool nativeGoldActive)
        {
            if (observed == null || observed.data == null) return false;
            if (nativeGoldActive) return false;
            return SanctuaryZone.IsProtected(observed);
        }

        private void LateUpdate()
        {
            GameObject nativeGold = bar == null ? null : bar.shield;
            // Without a shield to copy, or when the frame should not show, it is hidden but kept
            // for reuse.
            if (nativeGold == null ||
                !ShouldShow(Character.observedCharacter, nativeGold.activeSelf)) { Hide(); return; }
            if (frame == null || source != nativeGold) {
                ReleaseFrame();
                source = nativeGold;
                // The clone shares the shield's parent and starts inactive. It takes the shield's
                // sibling index, which moves the shield one place after it.
                frame = UnityEngine.Object.Instantiate(nativeGold, nativeGold.transform.parent, false);
                frame.name = "CampfireSanctuary.SilverBorder";
                frame.SetActive(false);
                frame.transform.SetSiblingIndex(nativeGold.transform.GetSiblingIndex());
                // Inactive children are included; raycastTarget is cleared so the frame never
                // catches pointer input.
                foreach (Graphic graphic in frame.GetComponentsInChildren<Graphic>(true)) {
                    Color color = silver; color.a = graphic.color.a; graphic.color = color;
                    graphic.raycastTarget = false;
                }
                foreach (Shadow shadow in frame.GetComponentsInChildren<Shadow>(true)) {
                    Color color = silver; color.a = shadow.effectColor.a;
                    shadow.effectColor = color;
                }
            }
            if (!frame.activeSelf) frame.SetActive(true);
        }

        /// <summary>
        /// Hide keeps the frame object, while ReleaseFrame destroys it.
        /// </summary>
        private void Hide() { if (frame != null && frame.activeSelf) frame.SetActive(false); }

        private void ReleaseFrame()
        {
            // Destroy is deferred to the end of the frame, so the frame is deactivated first to
            // stop it drawing for the rest of this frame.
            if (frame != null) { frame.SetActive(false); UnityEngine.Object.Destroy(frame); }
            frame = null;
            source = null;
        }

        /// <summary>
        /// A disabled bar does not leave the silver frame visible.
        /// </summary>
        private void OnDisable() { Hide(); }
        private void OnDestroy() { views.Remove(this); ReleaseFrame(); }

        /// <summary>
        /// Iterates over a copy because each destroyed view removes itself from views in OnDestroy;
        /// destroyed entries compare equal to null and are skipped.
        /// </summary>
        internal static void Cleanup()
        {
            foreach (SanctuaryBorder view in new List<SanctuaryBorder>(views)) {
                if (view == null) continue;
                view.ReleaseFrame(); UnityEngine.Object.Destroy(view);
            }
            views.Clear();
        }
    }

    [HarmonyPatch(typeof(StaminaBar), "Update")]
    internal static class PatchSanctuaryBorder
    {
        /// <summary>
        /// Runs after each StaminaBar update, so bars created later also get a border.
        /// </summary>
        private static void Postfix(StaminaBar __instance) { SanctuaryBorder.Ensure(__instance); }
    }
}
