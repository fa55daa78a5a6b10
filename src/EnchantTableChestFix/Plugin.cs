/*
 * Guards EpicLoot's enchanting-table panels and the chests around them by installing Harmony
 * patches when the plugin loads. Awake binds every config entry, patches chest visibility when
 * both chest plugins are loaded, and stops there if EpicLoot is absent. Otherwise it patches table
 * durability, the DoMainAction affordability check, the Sacrifice inventory filter, cost labels,
 * the table refund and set-piece de-duplication, and finally chest-ownership claims if both chest
 * plugins are present. Most features keep a static ready or warned flag, and the ones wrapped in
 * try blocks switch themselves off after one logged failure. Two thread-static flags confine an
 * override to the span of one enclosing call.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using EpicLoot_UnityLib;
using EpicLoot.Compatibility;
using EpicLoot.CraftingV2;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace EnchantTableChestFix
{
    /// <summary>
    /// Soft dependencies make BepInEx load the three named plugins ahead of this one when they are
    /// installed, without requiring them, so Awake can test Chainloader.PluginInfos for each and
    /// enable only the features whose targets exist.
    /// </summary>
    [BepInPlugin(GUID, NAME, VERSION)]
    [BepInDependency("Azumatt.AzuCraftyBoxes", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.maxsch.valheim.MultiUserChest", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("randyknapp.mods.epicloot", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Read on every DoMainAction call, so turning it off makes BeforeTableAction pass straight
        /// through to the original method without unpatching anything.
        /// </summary>
        private static ConfigEntry<bool> FreezeFixEnabled;
        /// <summary>
        /// Becomes true only after the members for all three panels are resolved and their prefixes
        /// installed; BeforeTableAction sets it back to false on its first exception, which leaves
        /// the prefixes installed but inert for the rest of the session.
        /// </summary>
        private static bool FreezeReady;
        /// <summary>
        /// Static helper invoked with a null target and a cost list; its boolean result decides
        /// whether the main action may go ahead.
        /// </summary>
        private static MethodInfo CanAfford;
        /// <summary>
        /// Static getter used to refill the Augment panel's list after a cancelled augment, because
        /// that panel's refresh member is DeselectAll rather than RefreshAvailableItems.
        /// </summary>
        private static MethodInfo AugmentableItems;
        /// <summary>
        /// Reflection bundle for one panel action, stored under that panel's DoMainAction so the
        /// single shared prefix can rebuild the exact cost call for whichever panel fired.
        /// </summary>
        private sealed class FreezeTarget
        {
            /// <summary>
            /// Panel field read at call time and passed as the cost method's second argument:
            /// _augmentIndex for Augment, _rarity for Enchant; null for Disenchant, whose cost
            /// takes only the item.
            /// </summary>
            internal FieldInfo CostArgument;
            /// <summary>
            /// Static cost getter whose parameter list is the item, plus CostArgument's field type
            /// when that field exists.
            /// </summary>
            internal MethodInfo Cost;
            /// <summary>
            /// Parameterless instance method invoked on the panel after the action is cancelled.
            /// </summary>
            internal MethodInfo Refresh;
        }
        /// <summary>
        /// Keyed by the DoMainAction MethodBase that Harmony hands the prefix as __originalMethod;
        /// after a successful setup it holds exactly three entries.
        /// </summary>
        private static readonly Dictionary<MethodBase, FreezeTarget> FreezeTargets =
            new Dictionary<MethodBase, FreezeTarget>();

        /// <summary>
        /// Every lookup runs before the patch loop, so a missing member for any of the three panels
        /// throws MissingMemberException, one warning is logged and no DoMainAction is patched. A
        /// patch that fails part-way also leaves FreezeReady false, which keeps any prefix already
        /// installed inert.
        /// </summary>
        private void PatchFreezeFix(Harmony harmony)
        {
            FreezeFixEnabled = Config.Bind("FreezeFix", "Enabled", true,
                "Cancel and refresh an action if its materials become unavailable during progress.");
            try
            {
                CanAfford = AccessTools.Method(typeof(EnchantingTableUIPanelBase),
                    "LocalPlayerCanAffordCost", new[] { typeof(List<InventoryItemListElement>) });
                AugmentableItems = AccessTools.Method(typeof(EnchantingUIController), "GetAugmentableItems",
                    Type.EmptyTypes);
                if (CanAfford == null || AugmentableItems == null)
                {
                    throw new MissingMemberException("FreezeFix cost/refresh helpers");
                }
                // Builds each panel's targets from the action name. Augment:
                // AugmentUI.DoMainAction, field _augmentIndex, GetAugmentCost(ItemData, field
                // type), refresh DeselectAll. Enchant: EnchantUI, _rarity, GetEnchantCost,
                // RefreshAvailableItems. Disenchant: DisenchantUI, no field,
                // GetDisenchantCost(ItemData), RefreshAvailableItems.
                foreach (string action in new[] { "Augment", "Enchant", "Disenchant" })
                {
                    Type type = AccessTools.TypeByName("EpicLoot_UnityLib." + action + "UI");
                    MethodInfo main = type == null ? null :
                        AccessTools.DeclaredMethod(type, "DoMainAction");
                    FieldInfo argument = action == "Disenchant" ? null :
                        AccessTools.Field(type, action == "Augment" ? "_augmentIndex" : "_rarity");
                    // The explicit parameter list makes the overload lookup exact, so
                    // GetEnchantCost is matched against whatever type the _rarity field declares
                    // instead of an arbitrary overload.
                    var signature = argument == null ?
                        new[] { typeof(ItemDrop.ItemData) } :
                        new[] { typeof(ItemDrop.ItemData), argument.FieldType };
                    MethodInfo cost = AccessTools.Method(typeof(EnchantingUIController),
                        "Get" + action + "Cost", signature);
                    MethodInfo refresh = type == null ? null : AccessTools.Method(type,
                        action == "Augment" ? "DeselectAll" : "RefreshAvailableItems", Type.EmptyTypes);
                    // Augment and Enchant also need their field, because their cost call has no
                    // valid argument list without it.
                    if (main == null || cost == null || refresh == null ||
                        (action != "Disenchant" && argument == null))
                    {
                        throw new MissingMemberException(action + " freeze targets");
                    }
                    FreezeTargets.Add(main, new FreezeTarget
                    {
                        CostArgument = argument,
                        Cost = cost,
                        Refresh = refresh
                    });
                }
                // Patching starts only after all three entries exist, and the same prefix serves
                // every entry.
                foreach (MethodBase method in FreezeTargets.Keys)
                {
                    harmony.Patch(method, new HarmonyMethod(typeof(Plugin), "BeforeTableAction"));
                }
                FreezeReady = true;
            }
            catch (Exception ex)
            {
                Log.LogWarning("FreezeFix disabled: " + ex.Message);
            }
        }

        /// <summary>
        /// Prefix on each panel's DoMainAction; returning false skips the action. It finds the
        /// selected item, steps aside for cases it does not handle, recomputes that item's cost
        /// through the stored cost method, and lets the action run only if the local player can
        /// still pay or has the no-cost cheat on. Otherwise it shows a message, cancels, refreshes
        /// the panel and blocks the call.
        /// </summary>
        private static bool BeforeTableAction(EnchantingTableUIPanelBase __instance, MethodBase __originalMethod)
        {
            // A disabled feature always lets the original run unchanged.
            if (!FreezeReady || !FreezeFixEnabled.Value)
            {
                return true;
            }
            try
            {
                ItemDrop.ItemData item;
                // Each panel exposes its selection differently: Enchant takes the first of
                // possibly several selected rows, Augment a single InventoryItemListElement, and
                // Disenchant a single IListElement; Item1 of the selection supplies the item.
                if (__instance is EnchantUI)
                {
                    item = __instance.AvailableItems.GetSelectedItems<InventoryItemListElement>()
                        .FirstOrDefault()?.Item1.GetItem();
                }
                else if (__instance is AugmentUI)
                {
                    item = __instance.AvailableItems.GetSingleSelectedItem<InventoryItemListElement>()
                        ?.Item1.GetItem();
                }
                else
                {
                    item = __instance.AvailableItems.GetSingleSelectedItem<IListElement>()
                        ?.Item1.GetItem();
                }
                // With no selected item, a favourite-protected item on the Disenchant panel, or an
                // item InventoryManagement reports as not editable, the prefix does nothing and
                // the original method runs.
                if (item == null || (__instance is DisenchantUI &&
                                     ItemFavorites.IsProtected(item)) ||
                    !InventoryManagement.Instance.IsEditable(item))
                {
                    return true;
                }
                FreezeTarget target = FreezeTargets[__originalMethod];
                // The parameter is read from the panel at the moment the button fires, so an
                // Enchant cost uses the rarity selected then; for Disenchant the argument array
                // holds only the item.
                var arguments = target.CostArgument == null ? new object[] { item } :
                    new[] { item, target.CostArgument.GetValue(__instance) };
                var cost = (List<InventoryItemListElement>)target.Cost.Invoke(null, arguments);
                var player = Player.m_localPlayer;
                // Uses the same affordability helper as the panel itself, so materials that left a
                // nearby chest after the action was queued now count as missing.
                if (player.NoCostCheat() || (bool)CanAfford.Invoke(null, new object[] { cost }))
                {
                    return true;
                }
                // Shows the missing-requirement message token centred on screen before the panel
                // is reset.
                player.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
                // Cancel runs before the refresh, so the list is rebuilt only once the pending
                // action has stopped.
                __instance.Cancel();
                if (__instance is AugmentUI)
                {
                    // The augmentable items come back as a plain IEnumerable and are cast element
                    // by element to IListElement, the type SetItems takes.
                    __instance.AvailableItems.SetItems(((IEnumerable)AugmentableItems.Invoke(null, null))
                        .Cast<IListElement>().ToList());
                }
                target.Refresh.Invoke(__instance, null);
                // False makes Harmony skip DoMainAction, so nothing is consumed or applied.
                return false;
            }
            catch (Exception ex)
            {
                // Any reflection, cast or lookup failure turns the feature off for the session and
                // lets this call's original run, so the panel keeps working without the guard.
                FreezeReady = false;
                Log.LogWarning("FreezeFix disabled: " + ex.Message);
                return true;
            }
        }
        /// <summary>
        /// GUID also names the Harmony instance created in Awake.
        /// </summary>
        public const string GUID = "dordaren.enchanttablechestfix";
        public const string NAME = "EnchantTableChestFix";
        public const string VERSION = "1.7.0";

        /// <summary>
        /// The same identifiers as the dependency attributes, used as keys into
        /// Chainloader.PluginInfos.
        /// </summary>
        private const string AZU_GUID = "Azumatt.AzuCraftyBoxes";
        private const string MUC_GUID = "com.maxsch.valheim.MultiUserChest";
        private const string EPICLOOT_GUID = "randyknapp.mods.epicloot";

        /// <summary>
        /// Assigned first in Awake, before any patch is installed, so every patched method can log
        /// through it.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// Used only when ReadAzuRange cannot read the other plugin's range; one metre is added to
        /// it before use.
        /// </summary>
        internal static ConfigEntry<float> FallbackRange;
        internal static ConfigEntry<bool> Verbose;
        /// <summary>
        /// Read on every patched call, so a change applies to the next query without repatching.
        /// </summary>
        internal static ConfigEntry<bool> IncludeChestsInUse;
        /// <summary>
        /// Set only after both query-scope and in-use patches are installed; while it is false both
        /// the OpenedBySomeoneElse and IsInUse prefixes pass through.
        /// </summary>
        private static bool ChestVisibilityReady;
        /// <summary>
        /// Thread-static, so the IsInUse override applies only to the thread that is inside the
        /// nearby-container query.
        /// </summary>
        [ThreadStatic] private static bool _inAzuQuery;
        /// <summary>
        /// Checked each time ZNetScene.Awake completes, which is when the table prefab is changed.
        /// </summary>
        internal static ConfigEntry<bool> MatchChest;
        /// <summary>
        /// Prefab name looked up in ZNetScene; if it has no WearNTear, a single warning is logged
        /// and the table keeps its own values.
        /// </summary>
        internal static ConfigEntry<string> SourcePrefab;
        internal static ConfigEntry<bool> CopyHealth;
        // When an enchanting table is removed, the cost of each upgrade level is refunded,
        // including every feature's free starting level, which was never paid.
        internal static ConfigEntry<bool> FixBaseLevelRefund;
        /// <summary>
        /// When it differs from a row's stored BelowIcon flag, that row's next Refresh moves its
        /// amount under the icon or restores the saved layout.
        /// </summary>
        internal static ConfigEntry<bool> CostBelowIcon;
        internal static ConfigEntry<bool> CostOutline;
        /// <summary>
        /// Strips the matched tally before any other cost-label step reads the text.
        /// </summary>
        internal static ConfigEntry<bool> HideStorageCount;
        internal static ConfigEntry<bool> GreyOutMissing;
        /// <summary>
        /// Applied to a missing cost's icon and, when active, its magic background; rows that are
        /// not missing get their captured original colours back.
        /// </summary>
        internal static ConfigEntry<Color> MissingIconTint;
        /// <summary>
        /// Bounded to 0.5 through 2 by the AcceptableValueRange; it multiplies each label's stored
        /// font size, never the current one.
        /// </summary>
        internal static ConfigEntry<float> CostFontScale;
        // Matches the nearby-chest tally appended to cost amounts.
        private static readonly Regex StorageCountSuffix = new Regex(
            @"\A<nobr>(.*?) <color=#9BDB9B>\+[0-9]+</color></nobr>\z",
            RegexOptions.Compiled);
        /// <summary>
        /// These Warned and Logged flags limit each feature to one warning or diagnostic line per
        /// session, since their patched methods can fail on every refresh.
        /// </summary>
        private static bool CostLabelsWarned;
        private static bool CostClippingLogged;
        private static bool DurabilityWarned;
        private static bool RefundWarned;
        // Scopes the level skip to an enchanting table's DropResources.
        [ThreadStatic] private static bool _inTableRefund;
        /// <summary>
        /// Decides whether the toggle is built at all and whether its clicks are honoured;
        /// InventoryOnly below holds the remembered on or off state itself.
        /// </summary>
        private static ConfigEntry<bool> InventoryOnlyToggle;
        /// <summary>
        /// Saved to the config file whenever the toggle changes, so the choice carries over to the
        /// next session.
        /// </summary>
        private static ConfigEntry<bool> InventoryOnly;
        /// <summary>
        /// Invoked on the SacrificeUI instance after a toggle change to rebuild the list through
        /// the filtered getters.
        /// </summary>
        private static MethodInfo RefreshSacrificeItems;
        /// <summary>
        /// Gate for the filter, the toggle builder, the toggle listener and Unlock;
        /// DisableSacrificeList clears it on any failure.
        /// </summary>
        private static bool SacrificeListReady;
        private static bool SacrificeListWarned;
        /// <summary>
        /// Added to the SacrificeUI's GameObject so the Lock and Unlock postfixes can find the
        /// cloned toggle with GetComponent.
        /// </summary>
        private sealed class InventoryOnlyState : MonoBehaviour
        {
            internal Toggle Toggle;
        }
        /// <summary>
        /// Compares items by reference and hashes with RuntimeHelpers.GetHashCode, which stays
        /// consistent with ReferenceEquals whatever equality ItemData itself defines.
        /// </summary>
        private sealed class ItemReferenceComparer : IEqualityComparer<ItemDrop.ItemData>
        {
            internal static readonly ItemReferenceComparer Instance = new ItemReferenceComparer();
            public bool Equals(ItemDrop.ItemData x, ItemDrop.ItemData y)
            {
                return ReferenceEquals(x, y);
            }
            public int GetHashCode(ItemDrop.ItemData item)
            {
                return RuntimeHelpers.GetHashCode(item);
            }
        }
        /// <summary>
        /// Compiled accessor for Container's non-public m_nview field, built once and reused for
        /// every chest scan.
        /// </summary>
        private static readonly AccessTools.FieldRef<Container, ZNetView> ContainerNView =
            AccessTools.FieldRefAccess<Container, ZNetView>("m_nview");

        /// <summary>
        /// Binds both settings and resolves all six members before patching. If any is missing,
        /// MissingMemberException goes to DisableSacrificeList and nothing is patched.
        /// </summary>
        private void PatchSacrificeList(Harmony harmony)
        {
            InventoryOnlyToggle = Config.Bind("SacrificeList", "InventoryOnlyToggle", true,
                "Show the Inventory Only toggle on the Sacrifice tab (client-side).");
            InventoryOnly = Config.Bind("SacrificeList", "InventoryOnly", false,
                "Remember whether the Sacrifice tab only lists items in your own inventory (client-side).");
            try
            {
                // Both item getters are filtered; RefreshSacrificeItems reruns the list.
                MethodInfo getItems = AccessTools.Method(typeof(EnchantingUIController), "GetSacrificeItems",
                    Type.EmptyTypes);
                MethodInfo getUnidentified = AccessTools.Method(typeof(EnchantingUIController), "GetUnidentifiedItems",
                    Type.EmptyTypes);
                MethodInfo awake = AccessTools.DeclaredMethod(typeof(SacrificeUI), "Awake", Type.EmptyTypes);
                MethodInfo hide = AccessTools.DeclaredMethod(typeof(SacrificeUI), "Lock", Type.EmptyTypes);
                MethodInfo show = AccessTools.DeclaredMethod(typeof(SacrificeUI), "Unlock", Type.EmptyTypes);
                RefreshSacrificeItems = AccessTools.DeclaredMethod(typeof(SacrificeUI), "RefreshAvailableItems",
                    Type.EmptyTypes);
                if (getItems == null || getUnidentified == null || awake == null ||
                    hide == null || show == null || RefreshSacrificeItems == null)
                {
                    throw new MissingMemberException("Sacrifice list targets");
                }
                // The same postfix filters both the regular and the unidentified lists, so the
                // toggle applies to whichever list the tab shows.
                harmony.Patch(getItems, postfix: new HarmonyMethod(typeof(Plugin), "FilterSacrificeItems"));
                harmony.Patch(getUnidentified, postfix: new HarmonyMethod(typeof(Plugin), "FilterSacrificeItems"));
                // Awake builds the toggle; the Lock and Unlock postfixes keep its interactable
                // state in step with the panel.
                harmony.Patch(awake, postfix: new HarmonyMethod(typeof(Plugin), "CreateInventoryOnlyToggle"));
                harmony.Patch(hide, postfix: new HarmonyMethod(typeof(Plugin), "LockInventoryOnlyToggle"));
                harmony.Patch(show, postfix: new HarmonyMethod(typeof(Plugin), "UnlockInventoryOnlyToggle"));
                SacrificeListReady = true;
            }
            catch (Exception ex)
            {
                DisableSacrificeList(ex);
            }
        }
        /// <summary>
        /// Clears the ready flag on every failure but warns only on the first, so repeated failures
        /// from refreshes add no further log lines.
        /// </summary>
        private static void DisableSacrificeList(Exception ex)
        {
            SacrificeListReady = false;
            if (SacrificeListWarned)
            {
                return;
            }
            SacrificeListWarned = true;
            Log.LogWarning("Sacrifice list disabled: " + ex.Message);
        }
        /// <summary>
        /// Postfix that edits the returned list in place, keeping only elements whose Item is an
        /// object in the local player's inventory. An empty inventory empties the list.
        /// </summary>
        private static void FilterSacrificeItems(List<InventoryItemListElement> __result)
        {
            // Filtering needs the feature ready, the toggle enabled and the remembered state on;
            // any one false returns the list untouched.
            if (!SacrificeListReady || !InventoryOnlyToggle.Value || !InventoryOnly.Value)
            {
                return;
            }
            try
            {
                Player player = Player.m_localPlayer;
                // Without a local player or a result list there is nothing to compare against, so
                // the list is left as returned.
                if (player == null || __result == null)
                {
                    return;
                }
                // Identity, not value equality: two different items with the same name,
                // quality and variant must not appear owned if only one is owned.
                var items = new HashSet<ItemDrop.ItemData>(
                    player.GetInventory().GetAllItems(), ItemReferenceComparer.Instance);
                // Hash lookups keep the pass linear in the list size rather than rescanning the
                // inventory for every row.
                __result.RemoveAll(element => !items.Contains(element.Item));
            }
            catch (Exception ex)
            {
                DisableSacrificeList(ex);
            }
        }
        /// <summary>
        /// Clones the panel's Select All toggle, relabels it, places it to the right of Select All
        /// and narrows the Filter field to make room. Any failure destroys the clone, restores
        /// Filter's offsets and turns the feature off, leaving the header as it was.
        /// </summary>
        private static void CreateInventoryOnlyToggle(SacrificeUI __instance)
        {
            if (!SacrificeListReady || !InventoryOnlyToggle.Value)
            {
                return;
            }
            // Declared outside the try so the catch can undo whatever was already changed.
            GameObject clone = null;
            RectTransform filterRect = null;
            Vector2 originalMin = default(Vector2), originalMax = default(Vector2);
            try
            {
                EpicLoot_UnityLib.MultiSelectItemList list = __instance.AvailableItems;
                // A missing list or header control throws into the catch, which turns the feature
                // off.
                if (list == null || list.SelectAllToggle == null || list.FilterByText == null)
                {
                    throw new MissingMemberException("Sacrifice header controls");
                }
                RectTransform selectAllRect = (RectTransform)list.SelectAllToggle.transform;
                RectTransform header = selectAllRect.parent as RectTransform;
                filterRect = (RectTransform)list.FilterByText.transform;
                originalMin = filterRect.offsetMin;
                originalMax = filterRect.offsetMax;
                // Both controls must share the header because every position below is measured in
                // the header's local space.
                if (header == null || filterRect.parent != header)
                {
                    throw new InvalidOperationException(
                        "Sacrifice header controls must share a RectTransform parent");
                }
                // Instantiated under the header with worldPositionStays false, so it takes the
                // header's local layout.
                clone = UnityEngine.Object.Instantiate(selectAllRect.gameObject, header, false);
                clone.name = "InventoryOnlyToggle";
                // Kept inactive while it is rebuilt; it is shown at the end only if every step
                // succeeds.
                clone.SetActive(false);
                // Removes every script except Toggle and Graphic (TMP text is a Graphic, so the
                // label stays), so none of Select All's own behaviour comes along. Disabling first
                // matters because Destroy only takes effect at the end of the frame.
                foreach (MonoBehaviour behaviour in clone.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    if (!(behaviour is Toggle) && !(behaviour is Graphic))
                    {
                        behaviour.enabled = false;
                        UnityEngine.Object.Destroy(behaviour);
                    }
                }
                var toggle = clone.GetComponent<Toggle>();
                // Leaves any toggle group, and swaps in a fresh event so listeners set in the
                // editor, which RemoveAllListeners does not clear, are dropped too.
                toggle.group = null;
                toggle.onValueChanged.RemoveAllListeners();
                toggle.onValueChanged = new Toggle.ToggleEvent();
                // Without a TMP label the clone cannot be relabelled, so creation is abandoned.
                TMP_Text label = clone.GetComponentInChildren<TMP_Text>(true);
                if (label == null)
                {
                    throw new MissingMemberException("Select All TMP label");
                }
                label.text = "Inventory Only";
                // Overflow keeps the longer caption from being truncated inside the cloned rect.
                label.overflowMode = TextOverflowModes.Overflow;
                // Grows the width only by how much the caption exceeds its label rect. Example:
                // Select All 100 wide, label rect 80, preferred 110 gives 100 + 30 = 130; a
                // shorter caption keeps 100.
                float width = selectAllRect.rect.width +
                              Mathf.Max(0f, label.preferredWidth - label.rectTransform.rect.width);
                var corners = new Vector3[4];
                selectAllRect.GetWorldCorners(corners);
                // Corner 2 is the top-right; its x in header space plus a 12-unit gap is where the
                // new toggle starts.
                float left = header.InverseTransformPoint(corners[2]).x + 12f;
                filterRect.GetWorldCorners(corners);
                float filterRight = header.InverseTransformPoint(corners[2]).x;
                // Filter must keep at least 60 units. Example: left 112, width 130, filterRight
                // 300 gives 300 - 112 - 130 - 12 = 46, so creation throws and is undone.
                if (filterRight - left - width - 12f < 60f)
                {
                    throw new InvalidOperationException(
                        "Sacrifice header has insufficient room for Inventory Only and Filter");
                }
                var rect = (RectTransform)clone.transform;
                // Both x anchors sit at the header's left edge, so the width set next is absolute
                // and the position is measured from that edge; y anchors follow Select All.
                rect.anchorMin = new Vector2(0f, selectAllRect.anchorMin.y);
                rect.anchorMax = new Vector2(0f, selectAllRect.anchorMax.y);
                rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
                // Anchored x is the pivot's offset from the left anchor. Example: header xMin
                // -200, left -88, pivot 0.5, width 130 gives -88 + 200 + 65 = 177.
                rect.anchoredPosition = new Vector2(
                    left - header.rect.xMin + rect.pivot.x * width,
                    selectAllRect.anchoredPosition.y);
                // Compress Filter from its measured left edge, keeping its right edge.
                filterRect.GetWorldCorners(corners);
                float measuredLeft = header.InverseTransformPoint(corners[0]).x;
                // Only offsetMin moves, so Filter's right edge stays put. Example: measured left
                // -80, target -88 + 130 + 12 = 54, so the left edge shifts by 134.
                filterRect.offsetMin += new Vector2(left + width + 12f - measuredLeft, 0f);
                // Recorded on the panel so the Lock and Unlock postfixes can reach this toggle
                // later.
                __instance.gameObject.AddComponent<InventoryOnlyState>().Toggle = toggle;
                // Restores the saved state without raising onValueChanged.
                toggle.SetIsOnWithoutNotify(InventoryOnly.Value);
                // Matches Select All, so a panel that is already locked starts with the toggle
                // locked too.
                toggle.interactable = list.SelectAllToggle.interactable;
                // Ignores clicks while the feature is off or the toggle is locked. Otherwise it
                // stores and saves the new value, then reruns RefreshSacrificeItems, whose getters
                // now filter by it.
                toggle.onValueChanged.AddListener(value =>
                {
                    if (!SacrificeListReady || !InventoryOnlyToggle.Value || !toggle.interactable)
                    {
                        return;
                    }
                    try
                    {
                        InventoryOnly.Value = value;
                        InventoryOnly.ConfigFile.Save();
                        RefreshSacrificeItems.Invoke(__instance, null);
                    }
                    catch (Exception ex)
                    {
                        DisableSacrificeList(ex);
                        toggle.interactable = false;
                    }
                });
                // Shown only after layout, state and listener are all in place.
                clone.SetActive(true);
            }
            catch (Exception ex)
            {
                // Undo: the clone is hidden at once and destroyed, and Filter gets its original
                // offsets back.
                if (clone != null)
                {
                    clone.SetActive(false);
                    UnityEngine.Object.Destroy(clone);
                }
                if (filterRect != null)
                {
                    filterRect.offsetMin = originalMin;
                    filterRect.offsetMax = originalMax;
                }
                DisableSacrificeList(ex);
            }
        }
        /// <summary>
        /// If creation failed or was skipped there is no state component, and nothing happens.
        /// </summary>
        private static void LockInventoryOnlyToggle(SacrificeUI __instance)
        {
            var state = __instance.GetComponent<InventoryOnlyState>();
            if (state != null && state.Toggle != null)
            {
                state.Toggle.interactable = false;
            }
        }
        /// <summary>
        /// Re-enabled only while the feature is still ready and the toggle setting is on, so a
        /// failure reported since creation keeps it locked.
        /// </summary>
        private static void UnlockInventoryOnlyToggle(SacrificeUI __instance)
        {
            var state = __instance.GetComponent<InventoryOnlyState>();
            if (state != null && state.Toggle != null)
            {
                state.Toggle.interactable = SacrificeListReady && InventoryOnlyToggle.Value;
            }
        }
        /// <summary>
        /// Order matters: Log and every config entry exist before any patch, because patched
        /// methods read them. Chest visibility is patched first because it does not need EpicLoot,
        /// and the ownership claims come last because they need both chest plugins.
        /// </summary>
        private void Awake()
        {
            Log = Logger;

            FallbackRange = Config.Bind("General", "FallbackRange", 30f,
                "Search radius (m) for chests to claim, used only if AzuCraftyBoxes' own " +
                "Container Range cannot be read.");
            Verbose = Config.Bind("General", "Verbose", false, "Log every chest that gets claimed.");

            IncludeChestsInUse = Config.Bind("ChestVisibility", "IncludeChestsInUse", true,
                "Let AzuCraftyBoxes count and pull from chests that another player currently has " +
                "open or owns. Reads are always safe; removals go through MultiUserChest/" +
                "ownership claims.");
            Log.LogInfo("Chest visibility: including chests in use by others=" +
                        IncludeChestsInUse.Value);

            // TableDurability
            MatchChest = Config.Bind("TableDurability", "MatchChest", true,
                "Copy the damage resistances of a vanilla chest onto EpicLoot's enchanting table " +
                "so poison clouds and the like cannot damage it.");
            SourcePrefab = Config.Bind("TableDurability", "SourcePrefab", "piece_chest_wood",
                "Prefab whose WearNTear damage modifiers are copied.");
            CopyHealth = Config.Bind("TableDurability", "CopyHealth", false,
                "Also copy the source prefab's WearNTear health.");

            // TableRefund
            FixBaseLevelRefund = Config.Bind("TableRefund", "FixBaseLevelRefund", true,
                "When an enchanting table is deconstructed or destroyed, do not refund the " +
                "cost of a feature's free starting level (EpicLoot 0.15.0 refunds Sacrifice " +
                "level 1 although it is never paid).");

            // CostLabels
            CostBelowIcon = Config.Bind("CostLabels", "BelowIcon", false,
                "Experimental: move the amount under the icon. Off by default because the list " +
                "clips it.");
            CostOutline = Config.Bind("CostLabels", "Outline", false,
                "Give cost amounts a dark outline and bold text (client-side).");
            HideStorageCount = Config.Bind("CostLabels", "HideStorageCount", true,
                "Hide the nearby-chest tally appended to cost amounts (client-side).");
            GreyOutMissing = Config.Bind("CostLabels", "GreyOutMissing", true,
                "Show missing cost amounts in the normal text colour and dim their icons (client-side).");
            MissingIconTint = Config.Bind("CostLabels", "MissingIconTint",
                new Color(0.35f, 0.35f, 0.35f, 1f),
                "Icon and active magic background tint for missing costs when GreyOutMissing is enabled (client-side).");
            CostFontScale = Config.Bind("CostLabels", "FontScale", 1f,
                new ConfigDescription(
                    "Scale cost amount text (client-side).",
                    new AcceptableValueRange<float>(0.5f, 2f)));
            Log.LogInfo("Cost labels: below icon=" + CostBelowIcon.Value +
                        ", outline=" + CostOutline.Value +
                        ", hide storage count=" + HideStorageCount.Value +
                        ", grey out missing=" + GreyOutMissing.Value +
                        ", scale=" + CostFontScale.Value);

            // One Harmony instance named by GUID applies every patch in this class.
            var harmony = new Harmony(GUID);

            // ChestVisibility is independent of EpicLoot; patch it before the
            // EpicLoot-only early return so AzuCraftyBoxes counts other players' chests.
            if (Chainloader.PluginInfos.ContainsKey(AZU_GUID) &&
                Chainloader.PluginInfos.ContainsKey(MUC_GUID))
            {
                PatchChestVisibility(harmony);
            }

            // Every patch after this targets EpicLoot members, so without EpicLoot only chest
            // visibility can be active.
            if (!Chainloader.PluginInfos.ContainsKey(EPICLOOT_GUID))
            {
                Log.LogInfo("EnchantTableChestFix idle: EpicLoot not loaded.");
                return;
            }

            // MatchTableDurability
            harmony.Patch(
                AccessTools.Method(typeof(ZNetScene), "Awake"),
                postfix: new HarmonyMethod(typeof(Plugin), "MatchTableDurability") { priority = Priority.Last });
            // The DoMainAction guard, Sacrifice list, cost labels and table refund installers each
            // catch their own failures and turn off only their feature.
            PatchFreezeFix(harmony);
            PatchSacrificeList(harmony);

            // CostLabels
            PatchCostLabels(harmony);

            // TableRefund
            PatchTableRefund(harmony);

            // SetPieceDedupe and the remaining patches are independent of AzuCraftyBoxes and MultiUserChest.
            PatchSetPieceDedupe(harmony);

            // The ownership claims need both chest plugins; the EpicLoot-only patches above stay
            // active without them.
            var missing = new List<string>();
            foreach (string dep in new[] { AZU_GUID, MUC_GUID })
            {
                if (!Chainloader.PluginInfos.ContainsKey(dep)) missing.Add(dep);
            }
            if (missing.Count > 0)
            {
                Log.LogInfo("EnchantTableChestFix: chest-removal fix idle without " +
                            string.Join(", ", missing) +
                            "; set-piece dedupe and table durability patch still active.");
                return;
            }

            // Each plugin's version is read from its Chainloader metadata for the log.
            Log.LogInfo($"Detected AzuCraftyBoxes {Chainloader.PluginInfos[AZU_GUID].Metadata.Version}, " +
                        $"MultiUserChest {Chainloader.PluginInfos[MUC_GUID].Metadata.Version}, " +
                        $"EpicLoot {Chainloader.PluginInfos[EPICLOOT_GUID].Metadata.Version}.");

            // Resolved by "Type:Method" name because the chest plugin's types are not referenced
            // directly; if it is absent, only the ownership claims are skipped.
            MethodInfo exact = AccessTools.Method(
                "AzuCraftyBoxes.Compatibility.EpicLootCompat:RemoveExactItem");
            if (exact == null)
            {
                Log.LogWarning("AzuCraftyBoxes EpicLootCompat.RemoveExactItem not found; " +
                               "the mod's internals changed, fix disabled.");
                return;
            }
            // The prefix receives the first argument as __0, so it does not depend on the target's
            // parameter name.
            harmony.Patch(exact, prefix: new HarmonyMethod(typeof(Plugin), "BeforeRemoveExactItem"));

            MethodInfo byName = AccessTools.Method(
                "AzuCraftyBoxes.Compatibility.EpicLootCompat:RemoveItem");
            // The by-name removal is optional; without it only exact-item removals trigger claims.
            if (byName != null)
            {
                harmony.Patch(byName, prefix: new HarmonyMethod(typeof(Plugin), "BeforeRemoveItemByName"));
            }

            Log.LogInfo(NAME + " " + VERSION + " active: claiming chest ownership " +
                        "before enchanting-table removals.");
        }

        // ---------------------------------------------------------------- ChestVisibility

        private static void PatchChestVisibility(Harmony harmony)
        {
            // Resolves OpenedBySomeoneElse and the generic GetNearbyContainers, scopes the query
            // so Container.IsInUse can be overridden only inside it, and overrides
            // OpenedBySomeoneElse everywhere. ChestVisibilityReady is set only if every step
            // succeeds.
            try
            {
                MethodInfo method = AccessTools.Method(
                    "AzuCraftyBoxes.Util.Functions.Boxes:OpenedBySomeoneElse");
                Type boxesType = AccessTools.TypeByName("AzuCraftyBoxes.Util.Functions.Boxes");
                MethodInfo query = boxesType == null ? null : AccessTools.Method(boxesType,
                    "GetNearbyContainers");
                if (method == null)
                {
                    Log.LogWarning("AzuCraftyBoxes Boxes.OpenedBySomeoneElse not found; chest visibility disabled.");
                }
                if (query == null)
                {
                    Log.LogWarning("AzuCraftyBoxes Boxes.GetNearbyContainers not found; chest visibility disabled.");
                }
                // Both members are required; with either missing, nothing in this feature is
                // patched.
                if (method == null || query == null)
                {
                    return;
                }
                try
                {
                    // Patches the Player instantiation of the generic query, since Harmony patches
                    // a closed generic method.
                    PatchAzuQueryScope(harmony, query.MakeGenericMethod(typeof(Player)));
                }
                catch (Exception ex)
                {
                    Log.LogWarning("Chest visibility: GetNearbyContainers<Player> patch failed: " +
                                   ex.Message + "; trying QueryFrame.Get<Player>.");
                    // Fallback scope: if closing or patching GetNearbyContainers<Player> throws,
                    // the nested QueryFrame.Get<Player> is scoped instead.
                    Type queryType = boxesType.GetNestedType("QueryFrame",
                        BindingFlags.Public | BindingFlags.NonPublic);
                    MethodInfo queryFrame = queryType == null ? null : AccessTools.Method(queryType, "Get");
                    if (queryFrame == null)
                    {
                        Log.LogWarning("AzuCraftyBoxes Boxes.QueryFrame.Get not found; chest visibility disabled.");
                        return;
                    }
                    PatchAzuQueryScope(harmony, queryFrame.MakeGenericMethod(typeof(Player)));
                }
                // OpenedBySomeoneElse is overridden on every call, while IsInUse is overridden
                // only inside the scoped query so other callers keep the vanilla answer.
                harmony.Patch(method, prefix: new HarmonyMethod(typeof(Plugin), "BeforeOpenedBySomeoneElse"));
                harmony.Patch(
                    AccessTools.Method(typeof(Container), "IsInUse"),
                    prefix: new HarmonyMethod(typeof(Plugin), "BeforeContainerIsInUse"));
                ChestVisibilityReady = true;
                if (Verbose.Value)
                {
                    Log.LogInfo("Chest visibility: scoped AzuCraftyBoxes query patches active.");
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning("Chest visibility patch failed; feature disabled: " + ex.Message);
            }
        }

        /// <summary>
        /// Prefix first and postfix last bracket every other patch on the query; the finalizer also
        /// restores the flag when the query throws. On a normal return both the postfix and the
        /// finalizer restore the same saved value.
        /// </summary>
        private static void PatchAzuQueryScope(Harmony harmony, MethodInfo target)
        {
            harmony.Patch(target,
                prefix: new HarmonyMethod(typeof(Plugin), "BeforeAzuQuery") { priority = Priority.First },
                postfix: new HarmonyMethod(typeof(Plugin), "EndAzuQuery") { priority = Priority.Last },
                finalizer: new HarmonyMethod(typeof(Plugin), "EndAzuQuery"));
        }

        /// <summary>
        /// Saves the previous flag through __state so nested queries unwind correctly: with an
        /// outer query active, the inner one saves true and restores true.
        /// </summary>
        private static void BeforeAzuQuery(out bool __state)
        {
            __state = _inAzuQuery;
            _inAzuQuery = true;
        }

        /// <summary>
        /// Restores rather than clears, so leaving an inner query keeps the outer one's scope.
        /// </summary>
        private static void EndAzuQuery(bool __state)
        {
            _inAzuQuery = __state;
        }

        /// <summary>
        /// Once the feature is ready and enabled, OpenedBySomeoneElse always reports false and its
        /// original body is skipped.
        /// </summary>
        private static bool BeforeOpenedBySomeoneElse(ref bool __result)
        {
            if (!ChestVisibilityReady || !IncludeChestsInUse.Value)
            {
                return true;
            }
            __result = false;
            return false;
        }

        /// <summary>
        /// Outside a scoped query, or while the feature is off, the original IsInUse runs; inside
        /// one, every container reports not in use.
        /// </summary>
        private static bool BeforeContainerIsInUse(ref bool __result)
        {
            if (!_inAzuQuery || !ChestVisibilityReady || !IncludeChestsInUse.Value)
            {
                return true;
            }
            __result = false;
            return false;
        }

        // ----------------------------------------------------------------- CostLabels

        private static void PatchCostLabels(Harmony harmony)
        {
            // A failed patch costs only the cost-label feature, with one warning.
            try
            {
                harmony.Patch(
                    AccessTools.Method(typeof(MultiSelectItemListElement), "Refresh", Type.EmptyTypes),
                    postfix: new HarmonyMethod(typeof(Plugin), "RefreshCostLabel"));
            }
            catch (Exception ex)
            {
                WarnCostLabels("Cost label patch failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Postfix on each list row's Refresh; only read-only rows with an amount label are
        /// changed. Steps run in order: strip the storage tally, detect a missing cost, capture
        /// original colours, grey or restore, scale the font, then apply layout and outline only
        /// when their settings changed.
        /// </summary>
        private static void RefreshCostLabel(MultiSelectItemListElement __instance)
        {
            try
            {
                if (!__instance.ReadOnly || __instance.ItemTotalQuantity == null)
                {
                    return;
                }
                TMP_Text text = __instance.ItemTotalQuantity;

                if (HideStorageCount.Value)
                {
                    // Example: "<nobr>5 <color=#9BDB9B>+12</color></nobr>" becomes "5". A red
                    // amount such as "<color=red>5</color>" in place of the 5 is kept whole, so
                    // its marker is still at the start for the check below.
                    Match storage = StorageCountSuffix.Match(text.text);
                    if (storage.Success)
                    {
                        text.text = storage.Groups[1].Value;
                    }
                }

                // Pooled rows are reused; the red marker is sticky between Refresh
                // calls. IconColor* / MagicBGColor* are sticky the same way: a row
                // rendered while hidden keeps the tint of whatever item last
                // populated it, so originals are captured once, never replaced.
                bool missing = text.text.StartsWith("<color=red>", StringComparison.Ordinal);
                // Rows without an icon skip everything from here on, including font scaling and
                // layout.
                if (__instance.ItemIcon == null)
                {
                    return;
                }
                // The state component is created on a label's first refresh, and Capture runs only
                // then.
                var state = text.GetComponent<CostLabelState>();
                if (state == null)
                {
                    state = text.gameObject.AddComponent<CostLabelState>();
                    state.Capture(text);
                }
                // Each colour is captured only once, then reused every time a row is restored.
                if (!state.IconColorCaptured)
                {
                    state.IconColor = __instance.ItemIcon.color;
                    state.IconColorCaptured = true;
                }
                // MagicBG may be absent; its colour is captured on the first refresh where it
                // exists.
                if (__instance.MagicBG != null && !state.MagicBGColorCaptured)
                {
                    state.MagicBGColor = __instance.MagicBG.color;
                    state.MagicBGColorCaptured = true;
                }
                if (GreyOutMissing.Value)
                {
                    // Unwraps the red marker. Example: "<color=red>5</color>" has length 20, so
                    // Substring(11, 20 - 11 - 8) yields "5".
                    if (missing && text.text.EndsWith("</color>", StringComparison.Ordinal))
                    {
                        text.text = text.text.Substring("<color=red>".Length,
                            text.text.Length - "<color=red>".Length - "</color>".Length);
                    }
                    __instance.ItemIcon.color = missing ? MissingIconTint.Value : state.IconColor;
                    // The background is tinted only while it is active, so a hidden background
                    // keeps its colour.
                    if (__instance.MagicBG != null && __instance.MagicBG.gameObject.activeSelf)
                    {
                        __instance.MagicBG.color = missing ? MissingIconTint.Value : state.MagicBGColor;
                    }
                }
                // Scales the stored size rather than the current one, so repeated refreshes never
                // compound: 20 × 1.5 gives 30 every time.
                text.fontSize = state.FontSize * CostFontScale.Value;

                // An associated mask may clip the relocated amount, including its bottom.
                if (CostBelowIcon.Value != state.BelowIcon)
                {
                    // Layout changes only when the setting differs from what this row last
                    // applied, so a change reaches each row on its next refresh.
                    RectTransform rect = text.rectTransform;
                    if (CostBelowIcon.Value)
                    {
                        // Anchored at the bottom centre with a top pivot, the text hangs 2 units
                        // below the icon.
                        rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0f);
                        rect.pivot = new Vector2(0.5f, 1f);
                        rect.anchoredPosition = new Vector2(0f, -2f);
                        text.alignment = TextAlignmentOptions.Center;
                        text.enableWordWrapping = false;
                        text.overflowMode = TextOverflowModes.Overflow;
                        // 24 units wider than the icon, and as tall as the preferred height, or 20
                        // when that is not positive.
                        rect.sizeDelta = new Vector2(
                            __instance.ItemIcon.rectTransform.rect.width + 24f,
                            text.preferredHeight > 0f ? text.preferredHeight : 20f);
                    }
                    else
                    {
                        // Restores the layout values stored in the state component.
                        rect.anchorMin = state.AnchorMin;
                        rect.anchorMax = state.AnchorMax;
                        rect.pivot = state.Pivot;
                        rect.anchoredPosition = state.Position;
                        rect.sizeDelta = state.Size;
                        text.alignment = state.Alignment;
                        text.enableWordWrapping = state.WordWrapping;
                        text.overflowMode = state.Overflow;
                    }
                    state.BelowIcon = CostBelowIcon.Value;
                }
                // Logs the clipping hint once per session, and only while BelowIcon is on.
                if (CostBelowIcon.Value && !CostClippingLogged)
                {
                    // Detection is diagnostic only.
                    if (__instance.GetComponentInParent<RectMask2D>(true) != null ||
                        __instance.GetComponentInParent<Mask>(true) != null)
                    {
                        CostClippingLogged = true;
                        Log.LogInfo("Cost labels: a parent Mask/RectMask2D is present; " +
                                    "clipping may occur below the icon.");
                    }
                }

                if (CostOutline.Value != state.Outlined)
                {
                    if (CostOutline.Value)
                    {
                        // The outline goes on a copy of the shared material, made once per label
                        // and reused on later toggles, so other text using the same font is
                        // unaffected.
                        if (state.Material == null)
                        {
                            state.Material = new Material(text.fontSharedMaterial);
                        }
                        text.fontSharedMaterial = state.Material;
                        text.outlineWidth = 0.25f;
                        text.outlineColor = new Color32(0, 0, 0, 220);
                        text.fontStyle |= FontStyles.Bold;
                    }
                    else
                    {
                        // Turning the outline off restores the stored original material and font
                        // style.
                        text.fontSharedMaterial = state.OriginalMaterial;
                        text.fontStyle = state.Style;
                    }
                    state.Outlined = CostOutline.Value;
                }
            }
            catch (Exception ex)
            {
                WarnCostLabels("Cost label refresh failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Logs only the first cost-label failure; later failures are silent.
        /// </summary>
        private static void WarnCostLabels(string message)
        {
            if (CostLabelsWarned)
            {
                return;
            }
            CostLabelsWarned = true;
            Log.LogWarning(message);
        }

        // ---------------------------------------------------------------- TableRefund

        private static void PatchTableRefund(Harmony harmony)
        {
            // Prefixes GetUpgradeCost(EnchantingFeature, int) and brackets Piece.DropResources, so
            // the suppression can fire only while an enchanting table drops its resources. Both
            // patches share one try.
            try
            {
                harmony.Patch(
                    AccessTools.Method(typeof(EnchantingTableUpgrades), "GetUpgradeCost",
                        new[] { typeof(EnchantingFeature), typeof(int) }),
                    prefix: new HarmonyMethod(typeof(Plugin), "BeforeGetUpgradeCost"));

                harmony.Patch(
                    AccessTools.Method(typeof(Piece), "DropResources"),
                    prefix: new HarmonyMethod(typeof(Plugin), "BeforeTableRefund"),
                    postfix: new HarmonyMethod(typeof(Plugin), "EndTableRefund")
                        { priority = Priority.Last },
                    finalizer: new HarmonyMethod(typeof(Plugin), "EndTableRefund"));
            }
            catch (Exception ex)
            {
                WarnTableRefund("Table refund patch failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Resets the flag before testing, so a failure while testing leaves it false rather than
        /// stale; it becomes true only when the setting is on and the dropping piece carries an
        /// EnchantingTable component.
        /// </summary>
        private static void BeforeTableRefund(Piece __instance)
        {
            _inTableRefund = false;
            try
            {
                _inTableRefund = FixBaseLevelRefund.Value &&
                                 __instance.GetComponent<EnchantingTable>() != null;
            }
            catch (Exception ex)
            {
                _inTableRefund = false;
                WarnTableRefund("Table refund scope failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs as postfix and finalizer, so the flag is cleared whether DropResources returns or
        /// throws.
        /// </summary>
        private static void EndTableRefund()
        {
            _inTableRefund = false;
        }

        /// <summary>
        /// Inside a table refund only, replaces the cost of the level just above each feature's
        /// default with an empty list, so nothing is dropped for it. Example: if
        /// GetDefaultFeatureLevel returns 0, level 1 yields nothing, while levels 2 and up are
        /// refunded normally.
        /// </summary>
        private static bool BeforeGetUpgradeCost(EnchantingFeature feature, int level,
            ref List<InventoryItemListElement> __result)
        {
            try
            {
                // Outside a table refund every cost lookup runs untouched, including the UI's
                // upgrade prices.
                if (!_inTableRefund ||
                    level != EnchantingTable.GetDefaultFeatureLevel(feature) + 1)
                {
                    return true;
                }
                if (Verbose.Value)
                {
                    Log.LogInfo("Table refund: skipped free starting level " + level +
                                " for " + feature + ".");
                }
                // An empty list rather than null, so callers still receive a list to iterate.
                __result = new List<InventoryItemListElement>();
                return false;
            }
            catch (Exception ex)
            {
                WarnTableRefund("Table refund suppression failed: " + ex.Message);
            }
            // After a failure the original cost is computed, so the refund is not lost.
            return true;
        }

        private static void WarnTableRefund(string message)
        {
            if (RefundWarned)
            {
                return;
            }
            RefundWarned = true;
            Log.LogWarning(message);
        }

        // ------------------------------------------------------- MatchTableDurability

        private static void MatchTableDurability()
        {
            // Postfix on ZNetScene.Awake, so the copy is applied again each time the scene object
            // starts.
            if (!MatchChest.Value)
            {
                return;
            }
            try
            {
                // The table prefab name is fixed; only the source prefab comes from config.
                GameObject tablePrefab = ZNetScene.instance.GetPrefab("piece_enchantingtable");
                GameObject sourcePrefab = ZNetScene.instance.GetPrefab(SourcePrefab.Value);
                WearNTear table = tablePrefab != null ? tablePrefab.GetComponent<WearNTear>() : null;
                WearNTear source = sourcePrefab != null ? sourcePrefab.GetComponent<WearNTear>() : null;
                // If either prefab or its WearNTear is missing, one warning is logged and both
                // prefabs are left unchanged.
                if (table == null || source == null)
                {
                    WarnTableDurability("Table durability: prefab or WearNTear missing for " +
                                        "piece_enchantingtable or " + SourcePrefab.Value + ".");
                    return;
                }
                // Damage modifiers are always copied; health only when CopyHealth is on.
                table.m_damages = source.m_damages;
                if (CopyHealth.Value)
                {
                    table.m_health = source.m_health;
                }
                // The poison modifier is logged as a quick check that the copy took.
                Log.LogInfo("Table durability: copied damage resistances" +
                            (CopyHealth.Value ? " and health" : "") + " from " + SourcePrefab.Value +
                            " to piece_enchantingtable; poison=" + table.m_damages.m_poison + ".");
            }
            catch (Exception ex)
            {
                WarnTableDurability("Table durability copy failed: " + ex.Message);
            }
        }

        private static void WarnTableDurability(string message)
        {
            if (DurabilityWarned)
            {
                return;
            }
            DurabilityWarned = true;
            Log.LogWarning(message);
        }

        // -------------------------------------------------------- ChestRemovalFix

        private static void BeforeRemoveExactItem(object __0)
        {
            // Claims chests before an exact-item removal. An argument that is not an ItemData
            // skips claiming and the removal runs unchanged.
            var item = __0 as ItemDrop.ItemData;
            if (item == null)
            {
                return;
            }
            ClaimChestsWhere(inv =>
            {
                foreach (ItemDrop.ItemData inInv in inv.GetAllItems())
                {
                    // The same object in a chest is a certain match.
                    if (ReferenceEquals(inInv, item))
                    {
                        return true;
                    }
                    // Also matches an equal-looking item by name, quality and variant, so any
                    // chest that may supply the item is claimed as well.
                    if (inInv.m_shared.m_name == item.m_shared.m_name &&
                        inInv.m_quality == item.m_quality &&
                        inInv.m_variant == item.m_variant)
                    {
                        return true;
                    }
                }
                return false;
            });
        }

        private static void BeforeRemoveItemByName(object __0)
        {
            // A null or empty name claims nothing; otherwise any chest holding an item with that
            // shared name is claimed.
            var name = __0 as string;
            if (name == null || name.Length == 0)
            {
                return;
            }
            ClaimChestsWhere(inv =>
            {
                foreach (ItemDrop.ItemData inInv in inv.GetAllItems())
                {
                    if (inInv.m_shared.m_name == name)
                    {
                        return true;
                    }
                }
                return false;
            });
        }

        /// <summary>
        /// Claims network ownership of each loaded container that is in range, has a valid view not
        /// already owned by this client, and whose inventory passes the predicate. It runs before
        /// the chest plugin's removal, as the log line says.
        /// </summary>
        private static void ClaimChestsWhere(Func<Inventory, bool> holds)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }

            // Computed once per removal, before the scan.
            float range = ReadAzuRange();
            Vector3 ppos = player.transform.position;
            int claimed = 0;

            // Searches every loaded Container without sorting, because order does not affect which
            // ones get claimed.
            var containers = UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None);
            for (int i = 0; i < containers.Length; i++)
            {
                Container container = containers[i];
                if (container == null)
                {
                    continue;
                }
                // Strictly greater is skipped. Example: a 20 m range becomes 21, so a chest 21.5 m
                // away is skipped and one at exactly 21 m is kept.
                if (Vector3.Distance(container.transform.position, ppos) > range)
                {
                    continue;
                }

                ZNetView nview = ContainerNView(container);
                // Invalid views cannot be claimed, and owned ones need no claim.
                if (nview == null || !nview.IsValid() || nview.IsOwner())
                {
                    continue;
                }

                // A container without an inventory, or one whose items fail the predicate, is left
                // to its current owner.
                Inventory inv = container.GetInventory();
                if (inv == null || !holds(inv))
                {
                    continue;
                }

                // Only matching chests change owner, keeping the claims to chests that may supply
                // the item.
                nview.ClaimOwnership();
                claimed++;
                if (Verbose.Value)
                {
                    Log.LogInfo("Claimed ownership of " + container.name + " at " +
                                container.transform.position);
                }
            }

            // The summary is logged only when something was claimed and verbose logging is on.
            if (claimed > 0 && Verbose.Value)
            {
                Log.LogInfo("Claimed " + claimed + " chest(s) before enchanting-table removal.");
            }
        }

        // --------------------------------------------------------- SetPieceDedupe

        private static void PatchSetPieceDedupe(Harmony harmony)
        {
            // Without this EpicLoot method only the dedupe is skipped; the patches installed
            // earlier stay active.
            MethodInfo target = AccessTools.Method("EpicLoot.ItemDataExtensions:GetMundaneSetPieces");
            if (target == null)
            {
                Log.LogWarning("EpicLoot ItemDataExtensions.GetMundaneSetPieces not found; " +
                               "set-piece dedupe disabled.");
                return;
            }
            harmony.Patch(target,
                postfix: new HarmonyMethod(typeof(Plugin), "DedupeSetPieces"));
            Log.LogInfo("Set-piece tooltip de-duplication active.");
        }

        /// <summary>
        /// Postfix that swaps in a new list with duplicates dropped, keeping the first occurrence
        /// of each name in order. Example: ["A", "B", "A"] becomes ["A", "B"].
        /// </summary>
        private static void DedupeSetPieces(ref List<string> __result)
        {
            // Null, empty or single-entry lists cannot hold duplicates and are returned as they
            // are.
            if (__result == null || __result.Count < 2)
            {
                return;
            }
            // Add returns false for a name already seen, so the string comparison is exact and
            // case-sensitive.
            var seen = new HashSet<string>();
            var unique = new List<string>(__result.Count);
            for (int i = 0; i < __result.Count; i++)
            {
                if (seen.Add(__result[i]))
                {
                    unique.Add(__result[i]);
                }
            }
            // Assigns a new list instead of editing the returned one in place.
            __result = unique;
        }

        // ------------------------------------------------------------------ Range

        private static float ReadAzuRange()
        {
            // Reads the chest plugin's static mRange config entry by reflection on every call, so
            // a changed range applies to the next removal.
            try
            {
                Type plugin = AccessTools.TypeByName("AzuCraftyBoxes.AzuCraftyBoxesPlugin");
                FieldInfo field =
                    plugin != null ? plugin.GetField("mRange", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public) : null;
                object value = field != null ? field.GetValue(null) : null;
                ConfigEntry<float> range = value as ConfigEntry<float>;
                if (range != null)
                {
                    // One metre is added to the reading. Example: a configured range of 20 gives
                    // 21.
                    return range.Value + 1f;
                }
            }
            catch (Exception)
            {
                // Fall back to configured range below.
            }
            // Reached when the type, field or entry is missing or reading it throws. Example: the
            // default 30 gives 31.
            return FallbackRange.Value + 1f;
        }
    }
}
