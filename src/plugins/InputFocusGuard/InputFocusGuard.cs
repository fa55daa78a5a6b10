/*
 * Suppresses game hotkey queries while a UI text field is being typed into. Awake reads settings,
 * builds the key and button allowlists, and installs Harmony prefixes on the ZInput key and button
 * queries and on the UnityEngine.Input key queries. It also adds postfixes on the focus methods of
 * TMP and legacy input fields. Those postfixes fill two tracking sets, which TextFieldFocused
 * combines with the EventSystem selection and a throttled scene scan, once per frame. Each prefix
 * asks TextFieldFocused and, unless the input is allowlisted or the guard is off, forces the query
 * to return false.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace InputFocusGuard
{
    [BepInPlugin(GUID, NAME, VERSION)]
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID = "dordaren.inputfocusguard";
        public const string NAME = "InputFocusGuard";
        public const string VERSION = "1.0.2";

        static ConfigEntry<bool> GuardEnabled;
        static ConfigEntry<string> AllowedKeys, AllowedButtons;
        static ConfigEntry<bool> Verbose;
        static ManualLogSource Log;
        static readonly HashSet<KeyCode> KeyAllowlist = new HashSet<KeyCode>();
        /// <summary>
        /// Button names are compared exactly, so AllowedButtons entries must match ZInput names
        /// including case.
        /// </summary>
        static readonly HashSet<string> ButtonAllowlist = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Names already warned about, compared ignoring case; nothing clears this set, so a bad
        /// name is reported once even across config reloads.
        /// </summary>
        static readonly HashSet<string> WarnedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        void Awake()
        {
            Log = Logger;
            GuardEnabled = Config.Bind("Guard", "Enabled", true,
                "Block ZInput and raw Input hotkeys while an interactable UI text field has focus.");
            AllowedKeys = Config.Bind("Guard", "AllowedKeys", "Escape, LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt, LeftCommand, RightCommand",
                "Comma-separated KeyCode names that pass through; case-insensitive. Modifiers should stay allowed.");
            AllowedButtons = Config.Bind("Guard", "AllowedButtons", "", "Comma-separated ZInput button names that pass through; case-sensitive.");
            Verbose = Config.Bind("Guard", "Verbose", false,
                "Log focus changes and the first blocked raw Input key per focus session.");
            ParseAllowlists();
            // Reparsing on SettingChanged applies allowlist edits without a restart; each parse
            // clears and refills both sets.
            AllowedKeys.SettingChanged += delegate { ParseAllowlists(); };
            AllowedButtons.SettingChanged += delegate { ParseAllowlists(); };

            var harmony = new Harmony(GUID);
            // Only the KeyCode argument of ZInput's (KeyCode, bool) queries is checked; the bool
            // is not bound by the prefix.
            foreach (var method in new[] { "GetKey", "GetKeyDown", "GetKeyUp" })
                harmony.Patch(AccessTools.Method(typeof(ZInput), method, new[] { typeof(KeyCode), typeof(bool) }),
                    prefix: new HarmonyMethod(typeof(Plugin), nameof(KeyPrefix)));
            foreach (var method in new[] { "GetButton", "GetButtonDown", "GetButtonUp" })
                harmony.Patch(AccessTools.Method(typeof(ZInput), method, new[] { typeof(string) }),
                    prefix: new HarmonyMethod(typeof(Plugin), nameof(ButtonPrefix)));
            // UnityEngine.Input has KeyCode and string overloads of each query, and both are
            // patched so keys named by string are guarded too.
            foreach (var method in new[] { "GetKey", "GetKeyDown", "GetKeyUp" })
            {
                PatchRawInput(harmony, method, typeof(KeyCode), nameof(RawKeyPrefix));
                PatchRawInput(harmony, method, typeof(string), nameof(RawStringKeyPrefix));
            }
            PatchFocusMethods(harmony, typeof(TMP_InputField), nameof(TrackTmp), nameof(UntrackTmp));
            PatchFocusMethods(harmony, typeof(InputField), nameof(TrackLegacy), nameof(UntrackLegacy));
            Log.LogInfo(NAME + " " + VERSION + " loaded.");
        }

        static void PatchRawInput(Harmony harmony, string name, Type keyType, string prefix)
        {
            var original = AccessTools.Method(typeof(Input), name, new[] { keyType });
            if (original == null) { Log.LogWarning("InputFocusGuard: missing UnityEngine.Input." + name + "(" + keyType.Name + "); skipping input patch."); return; }
            harmony.Patch(original, prefix: new HarmonyMethod(typeof(Plugin), prefix));
        }

        /// <summary>
        /// Postfixes run after the field's own method, so a field joins its tracking set after
        /// ActivateInputField or OnSelect and leaves it after DeactivateInputField or OnDeselect; a
        /// method absent on the type is logged and skipped.
        /// </summary>
        static void PatchFocusMethods(Harmony harmony, Type type, string track, string untrack)
        {
            foreach (var name in new[] { "ActivateInputField", "OnSelect", "DeactivateInputField", "OnDeselect" })
            {
                var original = AccessTools.Method(type, name);
                if (original == null) { Log.LogWarning("InputFocusGuard: missing " + type.FullName + "." + name + "; skipping focus patch."); continue; }
                bool activate = name == "ActivateInputField" || name == "OnSelect";
                harmony.Patch(original, postfix: new HarmonyMethod(typeof(Plugin), activate ? track : untrack));
            }
        }
        /// <summary>
        /// Harmony passes the patched field as __instance; the HashSet makes repeated activation or
        /// removal of an untracked field harmless.
        /// </summary>
        static void TrackTmp(TMP_InputField __instance) { Tracked.Add(__instance); }
        static void UntrackTmp(TMP_InputField __instance) { Tracked.Remove(__instance); }
        static void TrackLegacy(InputField __instance) { TrackedLegacy.Add(__instance); }
        static void UntrackLegacy(InputField __instance) { TrackedLegacy.Remove(__instance); }

        /// <summary>
        /// Fallback for focus gained without the patched methods firing. At most once per second of
        /// unscaled time, and only when both tracking sets are empty, it searches active fields for
        /// one with isFocused and tracks it. Example: a call at 10.3 s sets the next scan to 11.3
        /// s, and calls before then return at once.
        /// </summary>
        static void ScanFocusedFields()
        {
            if (Time.unscaledTime < _nextScan) return;
            // The timer moves forward before the emptiness check, so a skipped scan still waits a
            // full second.
            _nextScan = Time.unscaledTime + 1f;
            if (Tracked.Count > 0 || TrackedLegacy.Count > 0) return;
            bool found = false;
            // found turns true only when Add inserts a field not already tracked.
            foreach (var field in FindObjectsOfType<TMP_InputField>(false)) if (field.isFocused) found |= Tracked.Add(field);
            foreach (var field in FindObjectsOfType<InputField>(false)) if (field.isFocused) found |= TrackedLegacy.Add(field);
            if (found && !_loggedFallback && Verbose.Value) { _loggedFallback = true; Log.LogInfo("InputFocusGuard: recovered focused text field through fallback scan"); }
        }

        static void ParseAllowlists()
        {
            KeyAllowlist.Clear();
            foreach (var name in AllowedKeys.Value.Split(','))
            {
                var trimmed = name.Trim();
                if (trimmed.Length == 0) continue;
                KeyCode key;
                // Enum.TryParse also accepts numeric text and ignores case here, so IsDefined is
                // what rejects numbers matching no KeyCode member.
                if (Enum.TryParse(trimmed, true, out key) && Enum.IsDefined(typeof(KeyCode), key)) KeyAllowlist.Add(key);
                else if (WarnedKeys.Add(trimmed)) Log.LogWarning("InputFocusGuard: unknown AllowedKeys name '" + trimmed + "'.");
            }
            ButtonAllowlist.Clear();
            foreach (var name in AllowedButtons.Value.Split(','))
            {
                var trimmed = name.Trim();
                if (trimmed.Length > 0) ButtonAllowlist.Add(trimmed);
            }
        }

        /// <summary>
        /// Evaluating focus every frame keeps pruning and focus-change logging current even when
        /// nothing queries input.
        /// </summary>
        void Update()
        {
            TextFieldFocused();
        }

        static readonly HashSet<TMP_InputField> Tracked = new HashSet<TMP_InputField>();
        static readonly HashSet<InputField> TrackedLegacy = new HashSet<InputField>();
        /// <summary>
        /// Removal buffers, since a HashSet cannot be modified while it is being enumerated.
        /// </summary>
        static readonly List<TMP_InputField> Stale = new List<TMP_InputField>();
        static readonly List<InputField> StaleLegacy = new List<InputField>();
        /// <summary>
        /// Frame of the last focus evaluation; -1 makes the first call evaluate.
        /// </summary>
        static int _cachedFrame = -1;
        static bool _focused, _loggedFocus, _loggedFallback;
        static float _nextScan;
        static bool _loggedRawInput, _loggedException;

        /// <summary>
        /// Computes focus once per frame and returns the cached value to every later hotkey query
        /// in that frame. A field counts when the EventSystem selection holds a focused,
        /// interactable TMP or legacy field, or when a tracked field is still focused, active and
        /// interactable.
        /// </summary>
        static bool TextFieldFocused()
        {
            try
        {
            int frame = Time.frameCount;
            if (_cachedFrame == frame) return _focused;
            // The frame is recorded before evaluating, so if an exception is caught below, false
            // is returned for the rest of that frame.
            _cachedFrame = frame; _focused = false;
            var eventSystem = EventSystem.current;
            var selected = eventSystem != null ? eventSystem.currentSelectedGameObject : null;
            if (selected != null)
            {
                var tmp = selected.GetComponent<TMP_InputField>();
                _focused = tmp != null && tmp.isFocused && tmp.interactable;
                if (!_focused) { var legacy = selected.GetComponent<InputField>(); _focused = legacy != null && legacy.isFocused && legacy.interactable; }
            }
            ScanFocusedFields();
            Stale.Clear();
            // Destroyed Unity objects compare equal to null, so they are pruned along with
            // unfocused fields; a focused but disabled or non-interactable field stays tracked
            // without counting.
            foreach (var field in Tracked)
                if (field == null || !field.isFocused) Stale.Add(field);
                else if (field.isActiveAndEnabled && field.interactable) { _focused = true; selected = field.gameObject; }
            foreach (var field in Stale) Tracked.Remove(field);
            StaleLegacy.Clear();
            foreach (var field in TrackedLegacy)
                if (field == null || !field.isFocused) StaleLegacy.Add(field);
                else if (field.isActiveAndEnabled && field.interactable) { _focused = true; selected = field.gameObject; }
            foreach (var field in StaleLegacy) TrackedLegacy.Remove(field);
            // Resetting here limits the raw-key log to the first blocked key of each focus
            // session.
            if (!_focused) _loggedRawInput = false;
            // A release message only follows a logged focus start, and a start is logged only
            // while both the guard and Verbose are on.
            if (!_focused && _loggedFocus) { _loggedFocus = false; if (Verbose.Value) Log.LogInfo("InputFocusGuard: text field focus released"); }
            else if (_focused && !_loggedFocus && GuardEnabled.Value && Verbose.Value) { _loggedFocus = true; Log.LogInfo("InputFocusGuard: blocking hotkeys while " + selected.name + " has focus"); }
            return _focused;
            }
            catch (Exception error) { _focused = false; if (!_loggedException) { _loggedException = true; Log.LogWarning(string.Format("InputFocusGuard: focus detection failed; allowing hotkeys: {0}", error)); } return false; }
        }

        /// <summary>
        /// Returning true runs the original query; returning false skips it, and the caller
        /// receives __result, here false. The enabled and allowlist checks come first, so allowed
        /// keys never trigger a focus check.
        /// </summary>
        static bool KeyPrefix(KeyCode key, ref bool __result)
        {
            if (!GuardEnabled.Value || KeyAllowlist.Contains(key) || !TextFieldFocused()) return true;
            __result = false;
            return false;
        }

        /// <summary>
        /// __0 binds the first argument by position, so this prefix does not depend on Unity's
        /// parameter name.
        /// </summary>
        static bool RawKeyPrefix(KeyCode __0, ref bool __result)
        {
            if (!GuardEnabled.Value || KeyAllowlist.Contains(__0) || !TextFieldFocused()) return true;
            __result = false;
            if (Verbose.Value && !_loggedRawInput) { _loggedRawInput = true; Log.LogInfo(string.Format("InputFocusGuard: blocked raw Input key {0}", __0)); }
            return false;
        }

        static bool RawStringKeyPrefix(string __0, ref bool __result)
        {
            if (!GuardEnabled.Value || !TextFieldFocused()) return true;
            KeyCode key;
            // A Unity key name such as "left ctrl" becomes "leftcontrol" and parses to
            // KeyCode.LeftControl, so the KeyCode allowlist also covers string queries. The
            // replacements are case-sensitive, and text that does not parse is blocked.
            if (Enum.TryParse(__0.Replace(" ", "").Replace("ctrl", "control").Replace("cmd", "command"), true, out key) && KeyAllowlist.Contains(key)) return true;
            __result = false;
            if (Verbose.Value && !_loggedRawInput) { _loggedRawInput = true; Log.LogInfo("InputFocusGuard: blocked raw Input key " + __0); }
            return false;
        }


        /// <summary>
        /// While a field is focused, an empty AllowedButtons blocks every ZInput button query.
        /// </summary>
        static bool ButtonPrefix(string name, ref bool __result)
        {
            if (!GuardEnabled.Value || ButtonAllowlist.Contains(name) || !TextFieldFocused()) return true;
            __result = false;
            return false;
        }
    }
}
