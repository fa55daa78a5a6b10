/*
 * Lets gamepad button combinations stand in for keyboard keys by putting Harmony prefixes on the
 * GetKeyDown, GetKey and GetKeyUp key queries of both ZInput and Unity's Input. Config rules are
 * parsed into Mappings, one Rule per KeyCode, and parsed again whenever the Rules setting changes.
 * When a mapped key is queried while a gamepad is active, TryGetRule reads the button combo at
 * most once per frame and caches the pressed, held and released flags on the Rule. The prefixes
 * then return those flags in place of the real key state.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace GamepadKeyRemap
{
    [BepInPlugin(GUID, NAME, VERSION)]
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID = "dordaren.gamepadkeyremap";
        public const string NAME = "GamepadKeyRemap";
        public const string VERSION = "1.0.0";
        private static ConfigEntry<bool> RemapEnabled;
        private static ConfigEntry<string> Rules;
        private static ConfigEntry<bool> SuppressPhysicalKey;
        private static ConfigEntry<bool> Verbose;
        private static ManualLogSource Log;
        /// <summary>
        /// One rule per KeyCode; a later rule for the same key replaces an earlier one.
        /// </summary>
        private static readonly Dictionary<KeyCode, Rule> Mappings = new Dictionary<KeyCode, Rule>();
        /// <summary>
        /// Keeps each distinct bad rule text warned once per session, even across re-parses.
        /// </summary>
        private static readonly HashSet<string> WarnedRules = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Frame for which _gamepadActive was sampled; -1 forces a fresh sample.
        /// </summary>
        private static int _activeFrame = -1;
        private static bool _gamepadActive;

        private sealed class Rule
        {
            public KeyCode Key;
            public string[] Buttons;
            public string Combo;
            public bool Down;
            public bool Held;
            public bool Up;
            /// <summary>
            /// Frame of the last evaluation, so every query in one frame sees the same flags.
            /// </summary>
            public int Frame = -1;
        }

        private void Awake()
        {
            Log = Logger;
            RemapEnabled = Config.Bind("Remap", "Enabled", true, "Enable gamepad virtual key remapping.");
            Rules = Config.Bind("Remap", "Rules", "I = JoyRTrigger + JoyButtonY",
                "Semicolon-separated KeyCode = button + button rules; the last button is the trigger, earlier buttons are held modifiers.");
            SuppressPhysicalKey = Config.Bind("Remap", "SuppressPhysicalKey", true, "Ignore remapped physical keys while a gamepad is active.");
            Verbose = Config.Bind("Remap", "Verbose", false, "Log each rule activation.");
            ParseRules();
            Rules.SettingChanged += delegate { ParseRules(); };
            var harmony = new Harmony(GUID);
            foreach (var method in new[] { "GetKeyDown", "GetKey", "GetKeyUp" })
            {
                string prefix = method == "GetKeyDown" ? "DownPrefix" : method == "GetKey" ? "HeldPrefix" : "UpPrefix";
                // ZInput's overloads take (KeyCode, bool) and Input's take only KeyCode; the
                // prefixes read the key as __0, so one prefix serves both.
                Patch(harmony, typeof(ZInput), method, new[] { typeof(KeyCode), typeof(bool) }, prefix);
                Patch(harmony, typeof(Input), method, new[] { typeof(KeyCode) }, prefix);
            }
            Log.LogInfo(NAME + " " + VERSION + " loaded.");
        }

        private static void Patch(Harmony harmony, Type type, string method, Type[] arguments, string prefix)
        {
            var target = AccessTools.Method(type, method, arguments);
            if (target == null) { Log.LogWarning(NAME + ": missing " + type.FullName + "." + method + "; skipping input patch."); return; }
            // Low priority runs this after prefixes of normal priority, whose decision to skip the
            // original shows up here as __runOriginal.
            harmony.Patch(target, prefix: new HarmonyMethod(typeof(Plugin), prefix) { priority = Priority.Low });
        }

        private static void ParseRules()
        {
            Mappings.Clear();
            foreach (string raw in Rules.Value.Split(';'))
            {
                string text = raw.Trim();
                if (text.Length == 0) continue;
                // A rule with more than one '=' splits into three or more parts and is rejected as
                // malformed.
                string[] sides = text.Split('=');
                if (sides.Length != 2 || sides[0].Trim().Length == 0 || sides[1].Trim().Length == 0)
                { Warn(text, "malformed rule"); continue; }
                KeyCode key;
                // Parsing ignores case; IsDefined rejects numeric text that names no KeyCode.
                if (!Enum.TryParse(sides[0].Trim(), true, out key) || !Enum.IsDefined(typeof(KeyCode), key))
                { Warn(text, "unknown KeyCode"); continue; }
                string[] buttons = sides[1].Split('+');
                bool valid = true;
                for (int i = 0; i < buttons.Length; i++) { buttons[i] = buttons[i].Trim(); if (buttons[i].Length == 0) valid = false; }
                if (!valid) { Warn(text, "malformed combo"); continue; }
                // For "I = JoyRTrigger + JoyButtonY", JoyButtonY is the trigger and JoyRTrigger
                // must be held.
                Mappings[key] = new Rule { Key = key, Buttons = buttons, Combo = string.Join(" + ", buttons) };
            }
            _activeFrame = -1;
        }

        private static void Warn(string rule, string reason)
        {
            if (WarnedRules.Add(rule)) Log.LogWarning(NAME + ": " + reason + " in '" + rule + "'; ignoring rule.");
        }

        private static bool TryGetRule(KeyCode key, out Rule rule)
        {
            rule = null;
            // A false return makes the prefix let the original query run.
            if (!RemapEnabled.Value || !Mappings.TryGetValue(key, out rule)) return false;
            int frame = Time.frameCount;
            if (_activeFrame != frame) { _gamepadActive = ZInput.IsGamepadActive(); _activeFrame = frame; }
            if (!_gamepadActive) return false;
            // Reuses this frame's flags, so the Down, Held and Up queries agree and the verbose
            // log fires once per press.
            if (rule.Frame == frame) return true;
            bool modifiersHeld = true;
            // A single-button rule has no modifiers, so modifiersHeld stays true.
            for (int i = 0; i < rule.Buttons.Length - 1; i++) modifiersHeld &= ZInput.GetButton(rule.Buttons[i]);
            string trigger = rule.Buttons[rule.Buttons.Length - 1];
            rule.Down = modifiersHeld && ZInput.GetButtonDown(trigger);
            rule.Held = modifiersHeld && ZInput.GetButton(trigger);
            // Release is not gated on modifiers, so letting go of a modifier first still reports
            // the key as up.
            rule.Up = ZInput.GetButtonUp(trigger);
            rule.Frame = frame;
            if (rule.Down && Verbose.Value) Log.LogInfo(NAME + ": " + rule.Key + " <- " + rule.Combo + " pressed");
            return true;
        }

        /// <summary>
        /// Returns whether the original runs: with no combo and suppression off, the physical key
        /// still works; otherwise the result is the combo state and the original is skipped.
        /// </summary>
        private static bool Apply(bool combo, ref bool result)
        {
            if (!combo && !SuppressPhysicalKey.Value) return true;
            result = combo;
            return false;
        }

        /// <summary>
        /// If an earlier prefix already skipped the original, its result is left unchanged.
        /// </summary>
        private static bool DownPrefix(KeyCode __0, bool __runOriginal, ref bool __result)
            => !__runOriginal || !TryGetRule(__0, out Rule rule) || Apply(rule.Down, ref __result);
        private static bool HeldPrefix(KeyCode __0, bool __runOriginal, ref bool __result)
            => !__runOriginal || !TryGetRule(__0, out Rule rule) || Apply(rule.Held, ref __result);
        private static bool UpPrefix(KeyCode __0, bool __runOriginal, ref bool __result)
            => !__runOriginal || !TryGetRule(__0, out Rule rule) || Apply(rule.Up, ref __result);
    }
}
