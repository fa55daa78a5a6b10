/*
 * Gives the Repair action priority over Take All and Store All in the inventory screen at a
 * crafting station. A prefix on UIGamePad.ButtonPressed makes the Take All hint, and any other
 * hint bound to the repair button's gamepad key, report not pressed. Prefixes on
 * InventoryGui.OnTakeAll and, when the quick_stack_store plugin is loaded, on its Take All and
 * Store All methods skip those actions. Every prefix decides through SuppressionApplies, gated by
 * the RepairOverTakeAll setting and optionally by gamepad use. Each patch is installed in its own
 * try block, so one failed patch leaves the others in place. Any exception inside a prefix lets
 * the original method run. With Verbose on, a postfix on InventoryGui.Show logs the hint bindings
 * once per session.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace RepairPriority
{
    [BepInPlugin(GUID, NAME, VERSION)]
    [BepInDependency("goldenrevolver.quick_stack_store", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID = "dordaren.repairpriority";
        public const string NAME = "RepairPriority";
        public const string VERSION = "1.3.0";

        /// <summary>
        /// AtStation suppresses whenever the Repair button is active; WhenRepairable also needs the
        /// button to be interactable.
        /// </summary>
        public enum SuppressionMode { AtStation, WhenRepairable }

        private static ConfigEntry<SuppressionMode> Mode;
        private static ConfigEntry<bool> RepairOverTakeAll;
        private static ConfigEntry<bool> OnlyWhenGamepadActive;
        private static ConfigEntry<bool> Verbose;
        private static ManualLogSource Log;

        /// <summary>
        /// These three flags make each warning or binding dump happen at most once per session.
        /// </summary>
        private static bool _loggedButtonException;
        private static bool _loggedTakeAllException;
        private static bool _loggedBindings;
        /// <summary>
        /// Each Take All or Store All path is logged at most once per second; negative infinity
        /// lets the first call log.
        /// </summary>
        private static float _lastOnTakeAllLog = float.NegativeInfinity;
        private static float _lastStoreTakeAllLog = float.NegativeInfinity;
        private static float _lastStoreAllLog = float.NegativeInfinity;
        /// <summary>
        /// Cached repair button and its UIGamePad, found again when InventoryGui's repair button
        /// changes.
        /// </summary>
        private static Button _repairButton;
        private static UIGamePad _repairGamepad;

        private void Awake()
        {
            Log = Logger;
            RepairOverTakeAll = Config.Bind("Gamepad", "RepairOverTakeAll", true,
                "Prioritize Repair over Take All, Store All, and any container hint sharing the repair button key according to Mode.");
            Mode = Config.Bind("Gamepad", "Mode", SuppressionMode.AtStation,
                "AtStation: suppress while the Repair button is active (a crafting station is in range), even when nothing needs repair. WhenRepairable: suppress only while the active Repair button is interactable.");
            OnlyWhenGamepadActive = Config.Bind("Gamepad", "OnlyWhenGamepadActive", true,
                "Only intervene while the gamepad is active. Disable to also block mouse/keyboard Take All and Store All when the selected Mode applies.");
            Verbose = Config.Bind("Gamepad", "Verbose", false,
                "Log Take All calls and caller stacks, plus Store All suppressions, once per second per path, and gamepad bindings once per session.");

            var harmony = new Harmony(GUID);
            try
            {
                // Type.EmptyTypes selects the parameterless overload.
                var method = AccessTools.Method(typeof(UIGamePad), "ButtonPressed", Type.EmptyTypes);
                if (method == null) Log.LogWarning("UIGamePad.ButtonPressed() not found; skipping gamepad hint patch.");
                else harmony.Patch(method, prefix: new HarmonyMethod(typeof(Plugin), nameof(ButtonPressedPrefix)));
            }
            catch (Exception e) { Log.LogWarning("Could not patch UIGamePad.ButtonPressed(): " + e); }
            try
            {
                var method = AccessTools.Method(typeof(InventoryGui), "OnTakeAll", Type.EmptyTypes);
                if (method == null) Log.LogWarning("InventoryGui.OnTakeAll() not found; skipping Take All patch.");
                else harmony.Patch(method, prefix: new HarmonyMethod(typeof(Plugin), nameof(OnTakeAllPrefix)) { priority = Priority.First });
            }
            catch (Exception e) { Log.LogWarning("Could not patch InventoryGui.OnTakeAll(): " + e); }
            try
            {
                // This postfix feeds only the binding diagnostics.
                var method = AccessTools.Method(typeof(InventoryGui), "Show", new Type[] { typeof(Container), typeof(int) });
                if (method == null) Log.LogWarning("InventoryGui.Show(Container, int) not found; skipping binding diagnostics.");
                else harmony.Patch(method, postfix: new HarmonyMethod(typeof(Plugin), nameof(ShowPostfix)));
            }
            catch (Exception e) { Log.LogWarning("Could not patch InventoryGui.Show(Container, int): " + e); }
            // Resolve the mod dynamically so the DLL has no compile-time dependency on it.
            try
            {
                BepInEx.PluginInfo info;
                // If the plugin is not loaded, nothing is patched and nothing is logged.
                if (BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("goldenrevolver.quick_stack_store", out info))
                {
                    // A type that cannot be found gives a null method, which is logged as a
                    // warning.
                    var type = info.Instance.GetType().Assembly.GetType("QuickStackStore.StoreTakeAllModule");
                    var method = type == null ? null : AccessTools.Method(type, "TakeAllItemsInOrder", new Type[] { typeof(Player) });
                    if (method == null)
                    {
                        Log.LogWarning("QuickStackStore.StoreTakeAllModule.TakeAllItemsInOrder(Player) not found; skipping patch.");
                    }
                    else
                    {
                        // First priority runs this prefix before other prefixes on the same
                        // method.
                        harmony.Patch(method, prefix: new HarmonyMethod(typeof(Plugin), nameof(StoreTakeAllPrefix)) { priority = Priority.First });
                    }
                }
            }
            catch (Exception e) { Log.LogWarning("Could not patch QuickStackStore.StoreTakeAllModule.TakeAllItemsInOrder(Player): " + e); }
            try
            {
                BepInEx.PluginInfo info;
                // The lookup is repeated here so a failure in the Take All block does not stop
                // this patch.
                if (BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("goldenrevolver.quick_stack_store", out info))
                {
                    var type = info.Instance.GetType().Assembly.GetType("QuickStackStore.StoreTakeAllModule");
                    var method = type == null ? null : AccessTools.Method(type, "DoStoreAllWithKeybind", new Type[] { typeof(Player) });
                    if (method == null)
                    {
                        Log.LogWarning("QuickStackStore.StoreTakeAllModule.DoStoreAllWithKeybind(Player) not found; skipping patch.");
                    }
                    else
                    {
                        harmony.Patch(method, prefix: new HarmonyMethod(typeof(Plugin), nameof(StoreAllPrefix)) { priority = Priority.First });
                    }
                }
            }
            catch (Exception e) { Log.LogWarning("Could not patch QuickStackStore.StoreTakeAllModule.DoStoreAllWithKeybind(Player): " + e); }
            Log.LogInfo(NAME + " " + VERSION + " loaded.");
        }

        /// <summary>
        /// True only when InventoryGui exists and its repair button is active in the hierarchy,
        /// and, in WhenRepairable mode, also interactable; an exception counts as false, so nothing
        /// is suppressed.
        /// </summary>
        private static bool SuppressionApplies()
        {
            try
            {
                InventoryGui instance = InventoryGui.instance;
                return instance != null && instance.m_repairButton != null
                    && instance.m_repairButton.gameObject.activeInHierarchy
                    && (Mode.Value == SuppressionMode.AtStation || instance.m_repairButton.interactable);
            }
            catch { return false; }
        }

        private static bool ButtonPressedPrefix(UIGamePad __instance, ref bool __result)
        {
            try
            {
                // && binds tighter than ||, so vanilla runs when the feature is off, when
                // gamepad-only is set and no gamepad is active, or when the mode does not apply.
                if (!RepairOverTakeAll.Value || OnlyWhenGamepadActive.Value && !ZInput.IsGamepadActive() || !SuppressionApplies())
                    return true;
                InventoryGui instance = InventoryGui.instance;
                if (instance == null || instance.m_repairButton == null) return true;
                // GetComponentInChildren with true also finds inactive children; the lookup is
                // retried while no UIGamePad was found.
                if (_repairButton != instance.m_repairButton || _repairGamepad == null)
                {
                    _repairButton = instance.m_repairButton;
                    _repairGamepad = _repairButton.GetComponentInChildren<UIGamePad>(true);
                }
                // The Take All hint matches either by sharing the button's GameObject or by
                // carrying the Take All Button itself.
                bool takeAll = instance.m_takeAllButton != null
                    && (__instance.gameObject == instance.m_takeAllButton.gameObject
                        || __instance.GetComponent<Button>() == instance.m_takeAllButton);
                // Other hints on the repair key are blocked, but the repair button's own object
                // and its UIGamePad are excluded so Repair still fires.
                bool sameKey = _repairGamepad != null && __instance.m_zinputKey == _repairGamepad.m_zinputKey
                    && __instance.gameObject != instance.m_repairButton.gameObject && __instance != _repairGamepad;
                // Sets the result to false and skips the original, so the hint reads as not
                // pressed.
                if (takeAll || sameKey) { __result = false; return false; }
            }
            catch (Exception e)
            {
                // Only the first failure is logged; execution then falls through to the vanilla
                // return.
                if (!_loggedButtonException)
                {
                    _loggedButtonException = true;
                    Log.LogWarning("RepairPriority gamepad hint check failed; falling back to vanilla: " + e);
                }
            }
            return true;
        }

        private static void ShowPostfix(InventoryGui __instance)
        {
            // The flag is set before the try, so a failed dump is not retried.
            if (!Verbose.Value || _loggedBindings) return;
            _loggedBindings = true;
            try
            {
                LogBindings("m_repairButton", __instance.m_repairButton);
                LogBindings("m_takeAllButton", __instance.m_takeAllButton);
                InventoryGui instance = InventoryGui.instance;
                // m_container is read from the static instance rather than from the patched one.
                LogBindings("m_container", instance == null ? null : instance.m_container);
            }
            catch (Exception e) { Log.LogWarning("RepairPriority binding diagnostics failed: " + e); }
        }

        private static void LogBindings(string label, Component root)
        {
            // A null root gives an empty array, which logs a single "none" line.
            UIGamePad[] components = root == null ? Array.Empty<UIGamePad>() : root.GetComponentsInChildren<UIGamePad>(true);
            if (components.Length == 0) Log.LogInfo("RepairPriority: " + label + " UIGamePad bindings: none");
            foreach (UIGamePad component in components)
                Log.LogInfo("RepairPriority: " + label + " UIGamePad binding: name=" + component.name
                    + ", m_zinputKey=" + component.m_zinputKey + ", m_keyCode=" + component.m_keyCode);
        }

        /// <summary>
        /// OnTakeAll and the plugin's Take All share AllowTakeAll but keep separate log timestamps.
        /// </summary>
        private static bool OnTakeAllPrefix() => AllowTakeAll("OnTakeAll", ref _lastOnTakeAllLog);

        private static bool StoreTakeAllPrefix()
        {
            return AllowTakeAll("StoreTakeAllModule.TakeAllItemsInOrder", ref _lastStoreTakeAllLog);
        }

        private static bool StoreAllPrefix()
        {
            try
            {
                // Uses the same gating as the hint prefix, so keyboard and gamepad Store All
                // follow the same rules.
                bool suppress = RepairOverTakeAll.Value && (!OnlyWhenGamepadActive.Value || ZInput.IsGamepadActive()) && SuppressionApplies();
                // Only suppressions are logged here; unscaled time keeps the one-second throttle
                // independent of time scale.
                if (suppress && Verbose.Value && Time.unscaledTime - _lastStoreAllLog >= 1f)
                {
                    _lastStoreAllLog = Time.unscaledTime;
                    Log.LogInfo("RepairPriority: suppressed Store All (" + (Mode.Value == SuppressionMode.AtStation ? "at station" : "repair available") + ")");
                }
                return !suppress;
            }
            catch (Exception e)
            {
                // Shares its flag with AllowTakeAll, so only the first failure across the Take All
                // and Store All paths is logged.
                if (!_loggedTakeAllException)
                {
                    _loggedTakeAllException = true;
                    Log.LogWarning("RepairPriority Store All check failed; falling back to vanilla: " + e);
                }
                return true;
            }
        }

        private static bool AllowTakeAll(string source, ref float lastLog)
        {
            try
            {
                // Both values are computed even when the feature is off, so the verbose log always
                // reports them.
                bool gamepad = ZInput.IsGamepadActive();
                bool applies = SuppressionApplies();
                bool suppress = (RepairOverTakeAll.Value && (!OnlyWhenGamepadActive.Value || gamepad)) && applies;
                // Logs every call, allowed or suppressed, at most once per second per source.
                if (Verbose.Value && Time.unscaledTime - lastLog >= 1f)
                {
                    lastLog = Time.unscaledTime;
                    // Keeps the first 12 non-empty lines of the current stack trace to show which
                    // caller triggered Take All.
                    string[] frames = Environment.StackTrace.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                    string stack = String.Join(Environment.NewLine, frames, 0, Math.Min(12, frames.Length));
                    Log.LogInfo("RepairPriority: " + source + " called (gamepad=" + gamepad + ", mode=" + Mode.Value + ", modeApplies=" + applies + ", suppressed=" + suppress + ")" + Environment.NewLine + stack);
                }
                // A false return skips the original Take All.
                return !suppress;
            }
            catch (Exception e)
            {
                if (!_loggedTakeAllException)
                {
                    _loggedTakeAllException = true;
                    Log.LogWarning("RepairPriority Take All check failed; falling back to vanilla: " + e);
                }
                return true;
            }
        }
    }
}
