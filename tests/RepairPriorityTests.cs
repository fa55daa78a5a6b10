/*
 * Builds an InventoryGui showing a chest that holds one wood item. The window has gamepad hints on
 * Repair and Take All and on two container buttons, one of which shares Repair's JoyButtonX. The
 * tests check how the plugin gives Repair priority. With the gamepad on or off, they read which
 * hints report pressed and where items end up after take-all and store-all calls. Settings change
 * through Set, each test restores the entries it changed in finally, and Dispose turns the gamepad
 * off, destroys the window and chest and steps a frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using QuickStackStore;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Mode = RepairPriority.Plugin.SuppressionMode;
using Object = UnityEngine.Object;

namespace Tests
{
    /// <summary>An inventory window at a station: Repair and Take All buttons and container hints, one on the repair key.</summary>
    [Collection("World")]
    public class RepairPriorityTests : IDisposable
    {
        private const string Guid = "dordaren.repairpriority";
        private readonly InventoryGui _gui;
        private readonly UIGamePad _repair, _takeAll, _sameKey, _otherKey;
        /// <summary>
        /// The chest exists before the constructor runs, so the constructor can fill it and show
        /// it.
        /// </summary>
        private readonly Container _chest = new GameObject("RP_Chest", typeof(Container)).GetComponent<Container>();
        /// <summary>
        /// A single item makes it plain whether Take All moved anything.
        /// </summary>
        private readonly ItemDrop.ItemData _wood = new ItemDrop.ItemData { m_shared = { m_name = "$item_wood" } };

        public RepairPriorityTests()
        {
            _gui = new GameObject("RP_InventoryGui", typeof(InventoryGui)).GetComponent<InventoryGui>();
            _gui.m_repairButton = Child("RP_Repair", _gui.gameObject, typeof(Button)).GetComponent<Button>();
            // Repair's hint sits on a child of the button, while Take All's hint sits on the
            // button itself. The Verbose test expects both placements to be found.
            _repair = Pad(Child("RP_RepairHint", _gui.m_repairButton.gameObject), "JoyButtonX");
            _repair.m_keyCode = KeyCode.R;
            _gui.m_takeAllButton = Child("RP_TakeAll", _gui.gameObject, typeof(Button)).GetComponent<Button>();
            _takeAll = Pad(_gui.m_takeAllButton.gameObject, "JoyButtonY");
            // The container hints are children of m_container: _sameKey shares JoyButtonX with
            // Repair, and _otherKey uses JoyButtonB.
            _gui.m_container = (RectTransform)Child("RP_Container", _gui.gameObject, typeof(RectTransform)).transform;
            _sameKey = Pad(Child("RP_StackAll", _gui.m_container.gameObject), "JoyButtonX");
            _otherKey = Pad(Child("RP_Sort", _gui.m_container.gameObject), "JoyButtonB");
            _chest.GetInventory().AddItem(_wood);
            _gui.Show(_chest, 1);
        }

        public void Dispose()
        {
            ZInput.SetGamepadActive(false);
            Object.Destroy(_gui.gameObject);
            Object.Destroy(_chest.gameObject);
            PlayerLoop.Step();
        }

        private static GameObject Child(string name, GameObject parent, params Type[] components)
        {
            var child = new GameObject(name, components);
            child.transform.SetParent(parent.transform);
            return child;
        }

        private static UIGamePad Pad(GameObject go, string key)
        {
            var pad = go.AddComponent<UIGamePad>();
            pad.m_zinputKey = key;
            return pad;
        }

        /// <summary>
        /// Returns the previous value. The tests restore fixed values in finally instead of using
        /// it.
        /// </summary>
        private static T Set<T>(string key, T value)
        {
            var entry = Host.Setting<T>(Guid, "Gamepad", key);
            T old = entry.Value;
            entry.Value = value;
            return old;
        }

        [Fact]
        public void RepairSilencesTakeAllAndHintsOnItsKey()
        {
            string[] keys = { "JoyButtonX", "JoyButtonY", "JoyButtonB" };
            // The string has one digit per hint, in the order Repair, Take All, same key, other
            // key. For example, "1001" means Take All and the hint sharing Repair's key are
            // silenced.
            string Pressed() => string.Concat(new[] { _repair, _takeAll, _sameKey, _otherKey }.Select(p => p.ButtonPressed() ? "1" : "0"));
            // All three buttons are held, so any 0 in the result comes from suppression rather
            // than input.
            foreach (string key in keys) Input.SetButton(key, true);
            try
            {
                ZInput.SetGamepadActive(true);
                // Under the AtStation mode, Repair keeps its priority even when its button is not
                // interactable.
                _gui.m_repairButton.interactable = false;
                Assert.Equal("1001", Pressed());   // AtStation: the Repair button is active
                Set("Mode", Mode.WhenRepairable);
                // WhenRepairable with a non-interactable Repair button silences nothing.
                Assert.Equal("1111", Pressed());
                _gui.m_repairButton.interactable = true;
                Assert.Equal("1001", Pressed());
                ZInput.SetGamepadActive(false);
                // With the gamepad off, nothing is silenced.
                Assert.Equal("1111", Pressed());
            }
            finally
            {
                Set("Mode", Mode.AtStation);
                // Releasing the buttons and stepping a frame keeps held input out of later tests.
                foreach (string key in keys) Input.SetButton(key, false);
                PlayerLoop.Step();
            }
        }

        [Fact]
        public void TakeAllWaitsWhileRepairHasPriority()
        {
            // OnTakeAll is private. Invoking it directly exercises the take-all path without any
            // button input.
            MethodInfo onTakeAll = typeof(InventoryGui).GetMethod("OnTakeAll", BindingFlags.Instance | BindingFlags.NonPublic);
            // This is the chest's own item list, so each assertion sees the current contents.
            List<ItemDrop.ItemData> chest = _chest.GetInventory().GetAllItems();
            try
            {
                ZInput.SetGamepadActive(true);
                onTakeAll.Invoke(_gui, null);
                Assert.Single(chest);
                ZInput.SetGamepadActive(false);
                // With OnlyWhenGamepadActive off, priority holds even without a gamepad. Only
                // turning RepairOverTakeAll off lets Take All empty the chest.
                Set("OnlyWhenGamepadActive", false);
                onTakeAll.Invoke(_gui, null);
                Assert.Single(chest);
                Set("RepairOverTakeAll", false);
                onTakeAll.Invoke(_gui, null);
                Assert.Empty(chest);
            }
            finally
            {
                Set("OnlyWhenGamepadActive", true);
                Set("RepairOverTakeAll", true);
                // The wood taken from the chest ends up with the local player and is removed here.
                Player.m_localPlayer.GetInventory().GetAllItems().Remove(_wood);
            }
        }

        [Fact]
        public void QuickStackStoreTakeAllAndStoreAllWaitWhileRepairHasPriority()
        {
            Player player = Player.m_localPlayer;
            // The copy in before restores the player's inventory afterwards.
            List<ItemDrop.ItemData> carried = player.GetInventory().GetAllItems(), before = carried.ToList();
            var stone = new ItemDrop.ItemData { m_shared = { m_name = "$item_stone" } };
            carried.Add(stone);
            try
            {
                ZInput.SetGamepadActive(true);
                StoreTakeAllModule.TakeAllItemsInOrder(player);
                StoreTakeAllModule.DoStoreAllWithKeybind(player);
                // Both calls are held back while the gamepad is active: the chest still holds only
                // the wood, and the stone stays with the player.
                Assert.Equal(new[] { _wood }, _chest.GetInventory().GetAllItems());
                ZInput.SetGamepadActive(false);
                StoreTakeAllModule.TakeAllItemsInOrder(player);
                Assert.Empty(_chest.GetInventory().GetAllItems());
                // With the gamepad off, take-all brings the wood to the player, and store-all then
                // puts the stone in the chest.
                Assert.Contains(_wood, carried);
                StoreTakeAllModule.DoStoreAllWithKeybind(player);
                Assert.Contains(stone, _chest.GetInventory().GetAllItems());
            }
            finally
            {
                carried.Clear();
                carried.AddRange(before);
            }
        }

        [Fact]
        public void VerboseLogsTheGamepadBindingsAtTheFirstShowOnly()
        {
            try
            {
                Set("Verbose", true);
                _gui.Show(_chest, 1);
                _gui.Show(_chest, 1);
                foreach (string binding in new[] { "m_repairButton UIGamePad binding: name=RP_RepairHint, m_zinputKey=JoyButtonX, m_keyCode=R",
                    "m_takeAllButton UIGamePad binding: name=RP_TakeAll, m_zinputKey=JoyButtonY, m_keyCode=None",
                    "m_container UIGamePad binding: name=RP_StackAll", "m_container UIGamePad binding: name=RP_Sort" })
                    Assert.Single(Host.Log.Split("RepairPriority: " + binding).Skip(1));
            }
            finally
            {
                Set("Verbose", false);
            }
        }
    }
}
