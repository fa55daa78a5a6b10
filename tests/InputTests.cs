/*
 * Tests two input plug-ins. The first is a gamepad remap that turns a held button combo into a
 * keyboard key, reported through both ZInput and Unity's Input. The second is a guard that hides
 * keys and buttons from the game while a text field has focus, except for configured allowed ones.
 * Tests change live config entries through Host.Setting and restore the old values in finally
 * blocks. They end with Release, which lifts every key and button used, turns the gamepad off and
 * steps a frame.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Not a WorldTest, but it still shares the World collection, so it uses the loaded plug-ins
    /// and never runs in parallel with the other world tests.
    /// </summary>
    [Collection("World")]
    public class InputTests
    {
        private const string Remap = "dordaren.gamepadkeyremap";
        private const string Guard = "dordaren.inputfocusguard";

        private static void Frames(int count)
        {
            for (int i = 0; i < count; i++) PlayerLoop.Step();
        }

        private static void Release()
        {
            foreach (KeyCode key in new[] { KeyCode.I, KeyCode.K, KeyCode.E, KeyCode.Escape }) Input.SetKey(key, false);
            foreach (string button in new[] { "JoyRTrigger", "JoyButtonY", "JoyButtonX", "Use", "Menu" }) Input.SetButton(button, false);
            ZInput.SetGamepadActive(false);
            PlayerLoop.Step();
        }

        [Fact]
        public void GamepadComboAnswersTheRemappedKey()
        {
            try
            {
                ZInput.SetGamepadActive(true);
                PlayerLoop.Step();
                Input.SetKey(KeyCode.I, true);   // the physical key is ignored while a gamepad is active
                Assert.False(ZInput.GetKeyDown(KeyCode.I));
                Assert.False(Input.GetKey(KeyCode.I));
                PlayerLoop.Step();
                Input.SetKey(KeyCode.I, false);
                Input.SetButton("JoyButtonY", true);   // trigger without the modifier
                Assert.False(ZInput.GetKeyDown(KeyCode.I));
                PlayerLoop.Step();
                Input.SetButton("JoyButtonY", false);
                Input.SetButton("JoyRTrigger", true);
                PlayerLoop.Step();
                Input.SetButton("JoyButtonY", true);
                Assert.True(ZInput.GetKeyDown(KeyCode.I) && Input.GetKeyDown(KeyCode.I) && ZInput.GetKey(KeyCode.I));
                PlayerLoop.Step();
                Assert.False(ZInput.GetKeyDown(KeyCode.I) || Input.GetKeyDown(KeyCode.I));
                Assert.True(ZInput.GetKey(KeyCode.I) && Input.GetKey(KeyCode.I));
                PlayerLoop.Step();
                Input.SetButton("JoyButtonY", false);
                Assert.True(ZInput.GetKeyUp(KeyCode.I) && Input.GetKeyUp(KeyCode.I));
                Assert.False(ZInput.GetKey(KeyCode.I));
                PlayerLoop.Step();
                ZInput.SetGamepadActive(false);   // the keyboard answers again
                Input.SetKey(KeyCode.I, true);
                Assert.True(ZInput.GetKeyDown(KeyCode.I) && Input.GetKey(KeyCode.I));
            }
            finally
            {
                Release();
            }
        }

        [Fact]
        public void ChangedRulesAreReparsedAndBadOnesWarnedOnce()
        {
            var rules = Host.Setting<string>(Remap, "Remap", "Rules");
            string old = rules.Value;
            try
            {
                // Holds one valid rule and three bad ones: a rule without "=", an unknown key
                // name, and a combo ending in "+". It replaces the default rules.
                rules.Value = "K = JoyButtonX; no rule here; Nokey = JoyButtonA; J = JoyButtonB +";
                // Changing the value a second time forces a reparse. Each warning must still occur
                // exactly once in the whole log, which is what splitting into two pieces checks.
                rules.Value += ";";
                ZInput.SetGamepadActive(true);
                PlayerLoop.Step();
                Input.SetButton("JoyButtonX", true);
                Input.SetKey(KeyCode.I, true);
                Assert.True(ZInput.GetKeyDown(KeyCode.K));
                Assert.True(ZInput.GetKeyDown(KeyCode.I));   // no rule for I any more
                foreach (string warning in new[] { "malformed rule in 'no rule here'", "unknown KeyCode in 'Nokey = JoyButtonA'", "malformed combo in 'J = JoyButtonB +'" })
                    Assert.Equal(2, Host.Log.Split(warning).Length);
            }
            finally
            {
                rules.Value = old;
                Release();
            }
        }

        [Fact]
        public void FocusedTextFieldBlocksHotkeysExceptAllowedOnes()
        {
            var allowedKeys = Host.Setting<string>(Guard, "Guard", "AllowedKeys");
            var allowedButtons = Host.Setting<string>(Guard, "Guard", "AllowedButtons");
            var enabled = Host.Setting<bool>(Guard, "Guard", "Enabled");
            (string oldKeys, string oldButtons, bool oldEnabled) = (allowedKeys.Value, allowedButtons.Value, enabled.Value);
            // Saved so the previous event system can be put back after the test.
            EventSystem oldCurrent = EventSystem.current;
            var events = new GameObject("FocusGuardEvents", typeof(EventSystem)).GetComponent<EventSystem>();
            var tmp = new GameObject("FocusGuardTmp", typeof(TMP_InputField)).GetComponent<TMP_InputField>();
            var legacy = new GameObject("FocusGuardLegacy", typeof(InputField)).GetComponent<InputField>();
            // E must be hidden from both APIs and both key forms while blocked. Escape and Menu
            // are allowed, so they must always pass.
            void AssertBlocked(bool blocked)
            {
                Assert.Equal(!blocked, ZInput.GetKey(KeyCode.E));
                Assert.Equal(!blocked, ZInput.GetButton("Use"));
                Assert.Equal(!blocked, Input.GetKey(KeyCode.E));
                Assert.Equal(!blocked, Input.GetKey("e"));
                Assert.True(ZInput.GetKey(KeyCode.Escape) && Input.GetKey("escape") && ZInput.GetButton("Menu"));
            }
            IEnumerator ActivateNextFrame()
            {
                yield return null;
                legacy.ActivateInputField();   // a game script, after the guard's Update
            }
            try
            {
                EventSystem.current = events;
                // NoSuchKey is not a key name, so setting this value logs a warning and the valid
                // names are still used.
                allowedKeys.Value = "escape, NoSuchKey";
                allowedButtons.Value = "Menu";
                Assert.Contains("[Warning:InputFocusGuard] InputFocusGuard: unknown AllowedKeys name 'NoSuchKey'.", Host.Log);
                Input.SetKey(KeyCode.E, true);
                Input.SetKey(KeyCode.Escape, true);
                Input.SetButton("Use", true);
                Input.SetButton("Menu", true);
                PlayerLoop.Step(1f);   // the guard scans now; the next scan is a second away

                events.SetSelectedGameObject(tmp.gameObject);   // focused at LateUpdate, seen the next frame
                Frames(2);
                AssertBlocked(true);
                // A non-interactable field no longer blocks, even while it is still selected.
                tmp.interactable = false;
                Frames(1);
                AssertBlocked(false);
                tmp.interactable = true;
                events.SetSelectedGameObject(null);
                Frames(1);
                AssertBlocked(false);

                // The coroutine focuses the legacy field after the guard has run for that frame.
                // Blocking two frames later shows that the guard still tracked it.
                legacy.StartCoroutine(ActivateNextFrame());
                Frames(2);
                AssertBlocked(true);   // tracked
                legacy.DeactivateInputField();
                Frames(1);
                AssertBlocked(false);

                tmp.ActivateInputField();   // between frames: not focused at the guard's next Update, so dropped
                PlayerLoop.Step();
                PlayerLoop.Step(1f);
                AssertBlocked(true);   // found by the scan
                tmp.OnDeselect(new BaseEventData());
                Frames(1);
                AssertBlocked(false);

                // With the guard disabled, a selected field no longer blocks anything.
                enabled.Value = false;
                events.SetSelectedGameObject(tmp.gameObject);
                Frames(2);
                AssertBlocked(false);
            }
            finally
            {
                (allowedKeys.Value, allowedButtons.Value, enabled.Value) = (oldKeys, oldButtons, oldEnabled);
                EventSystem.current = oldCurrent;
                Object.Destroy(events.gameObject);
                Object.Destroy(tmp.gameObject);
                Object.Destroy(legacy.gameObject);
                Release();
            }
        }

        [Fact]
        public void FocusedTextFieldBlocksTheRemappedKey()
        {
            var allowedButtons = Host.Setting<string>(Guard, "Guard", "AllowedButtons");
            string old = allowedButtons.Value;
            var field = new GameObject("RemapGuardField", typeof(TMP_InputField)).GetComponent<TMP_InputField>();
            try
            {
                allowedButtons.Value = "JoyRTrigger, JoyButtonY";   // the remap sees its combo
                ZInput.SetGamepadActive(true);
                Input.SetButton("JoyRTrigger", true);
                Input.SetButton("JoyButtonY", true);
                field.ActivateInputField();
                PlayerLoop.Step();
                PlayerLoop.Step(1f);
                Assert.False(ZInput.GetKey(KeyCode.I) || Input.GetKey(KeyCode.I));
                field.DeactivateInputField();
                PlayerLoop.Step();
                Assert.True(ZInput.GetKey(KeyCode.I) && Input.GetKey(KeyCode.I));
            }
            finally
            {
                allowedButtons.Value = old;
                Object.Destroy(field.gameObject);
                Release();
            }
        }
    }
}
