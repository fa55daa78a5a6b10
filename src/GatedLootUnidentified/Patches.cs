/*
 * Harmony patches on EpicLoot and Valheim that gate identification of unidentified gear at the
 * sacrifice table by biome boss progress. A tier can be opened for the whole world with a paid
 * global key, or per item for a fee. The patches also track which item sets the local player has
 * found, and use that to show or hide the rune set buttons. They relabel the rune set actions, add
 * effect descriptions to augment text and tooltips, and swap unknown entries in the
 * potential-rolls preview for question-mark placeholders. The identify and preview prefixes set
 * thread-static biome sets, the BiomeCap and CheckGateBossKill prefixes read them during the
 * original call, and the postfixes clear or restore them. Apply must run once with a Harmony
 * instance before any of this happens.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Reflection;
using BepInEx;
using EpicLoot;
using EpicLoot.CraftingV2;
using EpicLoot.GatedItemType;
using EpicLoot.Crafting;
using EpicLoot_UnityLib;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GatedLootUnidentified
{
    // Most of what we touch in EpicLoot is private, so we reflect by name and back off
    // cleanly rather than throwing during game tick.
    static class Patches
    {
        // ---- identity -----------------------------------------------------

        private const string KeyPrefix = "dordaren_identify_unlocked_";

        // ---- identify UI ---------------------------------------------------

        // _item is a private field; the accessor is created on first use.
        private static AccessTools.FieldRef<MultiSelectItemListElement, IListElement> _listElementItem;
        /// <summary>
        /// Each *WarningLogged flag makes its failure log only once for the life of the process,
        /// because these patches run on every UI event or every frame.
        /// </summary>
        private static bool _selectQuantityWarningLogged;
        private static bool _previewWarningLogged;

        // ---- undiscovered item preview (question-mark) ----------------------

        // Undiscovered entries in the potential-rolls list are swapped for a generic "?" item.
        // Placeholders are clones of the real item with a cloned SharedData whose values are
        // stripped; the SharedData copy is made through _memberwiseClone.
        private static readonly MethodInfo _memberwiseClone = AccessTools.Method(typeof(object), "MemberwiseClone");
        /// <summary>
        /// Built on first access and then reused for every placeholder and toast icon.
        /// </summary>
        private static Sprite _questionSprite;
        private static Sprite QuestionSprite
        {
            get
            {
                if (_questionSprite != null) return _questionSprite;

                // 16x16 question-mark glyph, '#' = stroke. Built from a string pattern
                // (index 0 = top).
                string[] glyph = {
                    "................",
                    ".....######.....",
                    "....##....##....",
                    "...##......##...",
                    "...##......##...",
                    "...........##...",
                    "..........##....",
                    ".........##.....",
                    "........##......",
                    ".......##.......",
                    ".......##.......",
                    "................",
                    "................",
                    ".......##.......",
                    ".......##.......",
                    "................"
                };
                // Point filtering keeps the 16 pixels sharp when the icon is scaled up, and
                // clamping stops edge pixels from wrapping to the other side.
                Texture2D tex = new Texture2D(16, 16, TextureFormat.RGBA32, false)
                {
                    filterMode = FilterMode.Point,
                    wrapMode = TextureWrapMode.Clamp
                };
                // HideAndDontSave keeps the generated texture out of the scene hierarchy and out
                // of saved scenes.
                tex.hideFlags = HideFlags.HideAndDontSave;
                // Texture rows count upward from the bottom, so glyph row r is written at y = 15 -
                // r. Row 0 lands at y 15, the top.
                for (int r = 0; r < 16; r++)
                {
                    for (int c = 0; c < 16; c++)
                        tex.SetPixel(c, 15 - r, glyph[r][c] == '#' ? new Color(0.9f, 0.85f, 0.6f, 1f) : Color.clear);
                }
                // SetPixel only edits the CPU copy. Apply uploads it, so without this call the
                // sprite would not show the glyph.
                tex.Apply();

                // With 16 pixels per unit the sprite is one unit wide, and its pivot is at the
                // centre.
                Sprite s = Sprite.Create(tex, new Rect(0, 0, 16, 16), new Vector2(0.5f, 0.5f), 16f);
                s.hideFlags = HideFlags.HideAndDontSave;
                // The cached sprite is returned for the rest of the session, so neither it nor its
                // texture may be destroyed when a scene loads.
                UnityEngine.Object.DontDestroyOnLoad(tex);
                UnityEngine.Object.DontDestroyOnLoad(s);
                _questionSprite = s;
                return s;
            }
        }

        // ---- rune-disc set-usage labels ------------------------------------

        private static readonly MethodInfo _addWord = AccessTools.Method(typeof(Localization), "AddWord");
        private static bool _runeLabelsWarningLogged;
        private static bool _runeHintWarningLogged;

        // ---- augment details -----------------------------------------------

        private static AccessTools.FieldRef<AugmentUI, List<Toggle>> _augmentSelectors;
        /// <summary>
        /// The detail state last seen by AugmentUpdate_Postfix. It is shared by all AugmentUI
        /// instances, and a change in it triggers one refresh.
        /// </summary>
        private static bool _lastDetails;
        private static bool _augmentWarningLogged;
        private static bool _augmentTooltipWarningLogged;
        private static bool _augmentPrefabLogged;

        // ---- set discovery and visible set/extract runes --------------------

        private const string SetDiscoveryKey = "dordaren.gatedloot.sets";
        /// <summary>
        /// Field accessors for RuneUI's private set buttons. RuneUpdate_Postfix creates them the
        /// first time it runs.
        /// </summary>
        private static AccessTools.FieldRef<RuneUI, Toggle> _setEtchButton;
        private static AccessTools.FieldRef<RuneUI, Toggle> _setExtractButton;
        /// <summary>
        /// A cached "any set discovered" answer. RuneUpdate_Postfix reads it every frame, so the
        /// custom-data string is not parsed per frame. It is recomputed on spawn and set true on
        /// each new discovery.
        /// </summary>
        private static bool _hasDiscoveredSet;
        private static bool _setDiscoveryWarningLogged;

        /// <summary>
        /// Applies optional patches first. When a target is missing they log a warning and skip it.
        /// The five core identify patches are then required together, and a missing one throws,
        /// although patches already applied above stay in place. SelectMaxQuantity is patched last,
        /// so its early return skips nothing else.
        /// </summary>
        internal static void Apply(Harmony harmony)
        {
            // These two player hooks drive set discovery: learning an item credits its set, and
            // spawning rescans the inventory.
            harmony.Patch(AccessTools.Method(typeof(Player), "AddKnownItem", new[] { typeof(ItemDrop.ItemData) }), postfix: new HarmonyMethod(typeof(Patches), nameof(AddKnownItem_Postfix)));
            harmony.Patch(AccessTools.Method(typeof(Player), "OnSpawned", new[] { typeof(bool) }), postfix: new HarmonyMethod(typeof(Patches), nameof(OnSpawned_Postfix)));

            MethodInfo runeAwake = AccessTools.Method(typeof(RuneUI), "Awake");
            if (runeAwake == null) Plugin.Log.LogWarning("RuneUI.Awake not found; skipping Rune Awake adjustments.");
            else harmony.Patch(runeAwake, postfix: new HarmonyMethod(typeof(Patches), nameof(RuneAwake_Postfix)));

            MethodInfo runeOnEnable = AccessTools.Method(typeof(RuneUI), "OnEnable");
            if (runeOnEnable == null) Plugin.Log.LogWarning("RuneUI.OnEnable not found; skipping Rune OnEnable adjustments.");
            else harmony.Patch(runeOnEnable, postfix: new HarmonyMethod(typeof(Patches), nameof(RuneOnEnable_Postfix)));

            MethodInfo runeUpdate = AccessTools.Method(typeof(RuneUI), "Update");
            if (runeUpdate == null) Plugin.Log.LogWarning("RuneUI.Update not found; skipping Rune Update adjustments.");
            else harmony.Patch(runeUpdate, postfix: new HarmonyMethod(typeof(Patches), nameof(RuneUpdate_Postfix)));

            MethodInfo setupLanguage = AccessTools.Method(typeof(Localization), "SetupLanguage", new[] { typeof(string) });
            if (setupLanguage == null) Plugin.Log.LogWarning("Localization.SetupLanguage not found; skipping Rune label language refresh.");
            else harmony.Patch(setupLanguage, postfix: new HarmonyMethod(typeof(Patches), nameof(ApplyRuneLabels)));

            // Reads Localization's private static instance by reflection. When a language is
            // already loaded, the rune labels are added now rather than waiting for the next
            // SetupLanguage call.
            try
            {
                if (_localizationInstance?.GetValue(null) is Localization current) ApplyRuneLabels(current);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Rune labels initial apply skipped: " + e.Message); }

            MethodInfo runeSelectMode = AccessTools.Method(typeof(RuneUI), "SelectMode");
            if (runeSelectMode == null) Plugin.Log.LogWarning("RuneUI.SelectMode not found; skipping Rune set hints.");
            else harmony.Patch(runeSelectMode, postfix: new HarmonyMethod(typeof(Patches), nameof(RuneSelectMode_Postfix)));

            MethodInfo augmentEffects = AccessTools.Method(typeof(EnchantingUIController), "GetAvailableAugmentEffects");
            if (augmentEffects == null) Plugin.Log.LogWarning("GetAvailableAugmentEffects not found; skipping Augment descriptions.");
            else harmony.Patch(augmentEffects, postfix: new HarmonyMethod(typeof(Patches), nameof(GetAvailableAugmentEffects_Postfix)));

            MethodInfo augmentUpdate = AccessTools.Method(typeof(AugmentUI), "Update");
            if (augmentUpdate == null) Plugin.Log.LogWarning("AugmentUI.Update not found; skipping Augment details key refresh.");
            else harmony.Patch(augmentUpdate, postfix: new HarmonyMethod(typeof(Patches), nameof(AugmentUpdate_Postfix)));

            MethodInfo refreshSelectors = AccessTools.Method(typeof(AugmentUI), "RefreshAugmentSelectors");
            if (refreshSelectors == null) Plugin.Log.LogWarning("RefreshAugmentSelectors not found; skipping Augment tooltips.");
            else harmony.Patch(refreshSelectors, postfix: new HarmonyMethod(typeof(Patches), nameof(RefreshAugmentSelectors_Postfix)));

            MethodInfo selectDropType = AccessTools.Method(typeof(LootRoller), "SelectDropType");
            MethodInfo selectedItemsChanged = AccessTools.Method(typeof(SacrificeUI), "OnSelectedItemsChanged");
            MethodInfo lootRollSelected = AccessTools.Method(typeof(EnchantingUIController), "LootRollSelectedItems");
            MethodInfo potentialRolls = AccessTools.Method(typeof(EnchantingUIController), "GetPotentialItemRollsByCategory");
            MethodInfo biomeCap = AccessTools.Method(typeof(GatedItemTypeHelper), "GetCurrentOrLowerBiomeByDefeatedBossSettings");
            // Both the gate and the preview depend on all five of these methods, so they are
            // checked as a group before any of them is patched.
            if (selectDropType == null || selectedItemsChanged == null || lootRollSelected == null || potentialRolls == null || biomeCap == null)
                throw new MissingMethodException("One of SelectDropType / OnSelectedItemsChanged / LootRollSelectedItems / GetPotentialItemRollsByCategory / GetCurrentOrLowerBiomeByDefeatedBossSettings not found");

            harmony.Patch(selectDropType, postfix: new HarmonyMethod(typeof(Patches), nameof(SelectDropType_Postfix)));
            harmony.Patch(selectedItemsChanged, postfix: new HarmonyMethod(typeof(Patches), nameof(OnSelectedItemsChanged_Postfix)));
            harmony.Patch(lootRollSelected, prefix: new HarmonyMethod(typeof(Patches), nameof(LootRollSelectedItems_Prefix)), postfix: new HarmonyMethod(typeof(Patches), nameof(LootRollSelectedItems_Postfix)));
            harmony.Patch(potentialRolls, prefix: new HarmonyMethod(typeof(Patches), nameof(PotentialRolls_Prefix)), postfix: new HarmonyMethod(typeof(Patches), nameof(PotentialRolls_Postfix)));
            // Runs before EpicLoot's biome cap so that bypassed or key-unlocked tiers are returned
            // uncapped. Every other biome falls through to EpicLoot.
            harmony.Patch(biomeCap, prefix: new HarmonyMethod(typeof(Patches), nameof(BiomeCap_Prefix)));

            MethodInfo checkGateBossKill = AccessTools.Method(typeof(GatedItemTypeHelper), "CheckGateBossKill");
            if (checkGateBossKill == null) Plugin.Log.LogWarning("CheckGateBossKill not found; skipping Identify item boss gate patch.");
            else harmony.Patch(checkGateBossKill, prefix: new HarmonyMethod(typeof(Patches), nameof(CheckGateBossKill_Prefix)));

            // The single-item selection patch is optional, and it is the last patch, so the early
            // return below only skips this one.
            MethodInfo selectMaxQuantity = AccessTools.Method(typeof(MultiSelectItemListElement), "SelectMaxQuantity", new[] { typeof(bool) });
            if (selectMaxQuantity == null)
            {
                Plugin.Log.LogWarning("SelectMaxQuantity not found; skipping Identify quantity patch.");
                return;
            }
            harmony.Patch(selectMaxQuantity, prefix: new HarmonyMethod(typeof(Patches), nameof(SelectMaxQuantity_Prefix)));
        }

        /// <summary>
        /// Parses the comma-separated set IDs stored in the player's custom data. Blank entries are
        /// skipped and the others trimmed. For example, "A, B,,C" gives {A, B, C}. A null player or
        /// a missing key gives an empty set.
        /// </summary>
        private static HashSet<string> DiscoveredSets(Player p)
        {
            var sets = new HashSet<string>(StringComparer.Ordinal);
            if (p != null && p.m_customData.TryGetValue(SetDiscoveryKey, out string value))
                foreach (string id in (value ?? "").Split(','))
                    if (!string.IsNullOrWhiteSpace(id)) sets.Add(id.Trim());
            return sets;
        }
        /// <summary>
        /// Parses the custom data again on every call. Callers that run often read
        /// _hasDiscoveredSet instead.
        /// </summary>
        private static bool HasDiscoveredAnySet(Player p) => DiscoveredSets(p).Count > 0;
        private static void WarnSetDiscovery(Exception e)
        {
            if (!_setDiscoveryWarningLogged)
            {
                _setDiscoveryWarningLogged = true;
                Plugin.Log.LogWarning($"Set discovery failed: {e}");
            }
        }

        /// <summary>
        /// Records the set of a magic item in the player's custom data and optionally queues
        /// toasts. It does nothing when discovery is disabled, the item is not magic, or the item
        /// has no SetID. Exceptions are logged once and swallowed.
        /// </summary>
        private static void Discover(Player p, ItemDrop.ItemData item, bool toast)
        {
            try
            {
                if (!Plugin.SetDiscoveryEnabled.Value || p == null || item == null || !item.IsMagic(out MagicItem magic) || string.IsNullOrEmpty(magic.SetID))
                    return;
                HashSet<string> sets = DiscoveredSets(p);
                // Taken before the add, so it is true only when this item brings the player's
                // first set ever.
                bool first = sets.Count == 0;
                // When the set is already known, nothing is written and no toast appears, so
                // owning several pieces of one set announces it once.
                if (!sets.Add(magic.SetID)) return;
                // The whole set is written back as one joined string. HashSet order is not fixed,
                // but DiscoveredSets only cares about membership.
                p.m_customData[SetDiscoveryKey] = string.Join(",", sets);
                _hasDiscoveredSet = true;
                if (!toast || MessageHud.instance == null) return;
                // The one-time unlock toast goes out only for the first set, and is queued before
                // the per-set toast.
                if (first && Plugin.SetDiscoveryUnlockToast.Value)
                    MessageHud.instance.QueueUnlockMsg(QuestionSprite, Localization.instance.Localize(Plugin.SetDiscoveryUnlockTopic.Value), Localization.instance.Localize(Plugin.SetDiscoveryUnlockDescription.Value));
                if (Plugin.SetDiscoverySetToast.Value)
                {
                    // Shows the legendary set's name when EpicLoot knows the ID, and otherwise the
                    // raw SetID.
                    string name = EpicLoot.LegendarySystem.UniqueLegendaryHelper.TryGetLegendarySetInfo(magic.SetID, out EpicLoot.LegendarySystem.LegendarySetInfo set) ? set.Name : magic.SetID;
                    MessageHud.instance.QueueUnlockMsg(QuestionSprite, Localization.instance.Localize("Set discovered"), Localization.instance.Localize(name));
                }
            }
            catch (Exception e) { WarnSetDiscovery(e); }
        }

        // Learning a set item credits its set to the local player.
        private static void AddKnownItem_Postfix(Player __instance, ItemDrop.ItemData item)
        {
            // Only the local player is credited. AddKnownItem on any other Player instance is
            // ignored.
            try { if (__instance == Player.m_localPlayer) Discover(__instance, item, true); }
            catch (Exception e) { WarnSetDiscovery(e); }
        }

        private static void OnSpawned_Postfix(Player __instance)
        {
            try
            {
                // Other players spawning must not overwrite the local player's cached discovery
                // state.
                if (__instance != Player.m_localPlayer) return;
                // Reloads the cache from saved data before scanning, so a character with no saved
                // sets starts hidden.
                _hasDiscoveredSet = HasDiscoveredAnySet(__instance);
                // Set items the player already carries count as discovered, which covers items
                // picked up before this feature was turned on.
                foreach (ItemDrop.ItemData item in __instance.GetInventory().GetAllItems())
                    Discover(__instance, item, true);
            }
            catch (Exception e) { WarnSetDiscovery(e); }
        }
        /// <summary>
        /// Calling RuneUpdate_Postfix first sets initial visibility and also creates the two field
        /// accessors used just below, which would otherwise still be null.
        /// </summary>
        private static void RuneAwake_Postfix(RuneUI __instance)
        {
            RuneUpdate_Postfix(__instance);
            try
            {
                if (!Plugin.RuneLabelsEnabled.Value) return;
                Toggle etch = _setEtchButton(__instance);
                Toggle extract = _setExtractButton(__instance);
                // Overwrites every TMP_Text under each toggle, inactive ones included, with the
                // localized configured label.
                if (etch != null) foreach (TMP_Text label in etch.GetComponentsInChildren<TMP_Text>(true)) label.text = Localization.instance.Localize(Plugin.SetEtchLabel.Value);
                if (extract != null) foreach (TMP_Text label in extract.GetComponentsInChildren<TMP_Text>(true)) label.text = Localization.instance.Localize(Plugin.SetExtractLabel.Value);
            }
            catch (Exception e) { if (!_runeLabelsWarningLogged) { _runeLabelsWarningLogged = true; Plugin.Log.LogWarning($"Rune labels failed: {e}"); } }
        }
        /// <summary>
        /// Re-checks visibility each time the rune panel is shown, before its first Update.
        /// </summary>
        private static void RuneOnEnable_Postfix(RuneUI __instance) => RuneUpdate_Postfix(__instance);
        private static void RuneUpdate_Postfix(RuneUI __instance)
        {
            try
            {
                // Buttons stay visible when discovery is disabled, when there is no local player
                // (as outside a world), or once any set is known.
                bool visible = !Plugin.SetDiscoveryEnabled.Value || Player.m_localPlayer == null || _hasDiscoveredSet;
                if (_setEtchButton == null) _setEtchButton = AccessTools.FieldRefAccess<RuneUI, Toggle>("_setEtchButton");
                if (_setExtractButton == null) _setExtractButton = AccessTools.FieldRefAccess<RuneUI, Toggle>("_setExtractButton");
                Toggle etch = _setEtchButton(__instance);
                Toggle extract = _setExtractButton(__instance);
                // SetActive is called only when the state actually differs, because this runs
                // every frame.
                if (etch != null && etch.gameObject.activeSelf != visible) etch.gameObject.SetActive(visible);
                if (extract != null && extract.gameObject.activeSelf != visible) extract.gameObject.SetActive(visible);
            }
            catch (Exception e) { WarnSetDiscovery(e); }
        }

        // Rune labels are refreshed whenever a language is set up.
        internal static void ApplyRuneLabels(Localization __instance)
        {
            try
            {
                if (!Plugin.RuneLabelsEnabled.Value || __instance == null) return;
                // Throwing sends a missing AddWord to the catch block, so it is logged once like
                // any other failure.
                if (_addWord == null) throw new MissingMethodException("Localization.AddWord not found");
                // Registers the configured text under these four localization keys, so anything
                // that localizes them afterwards shows the configured wording.
                _addWord.Invoke(__instance, new object[] { "mod_epicloot_rune_setetch", Plugin.SetEtchLabel.Value });
                _addWord.Invoke(__instance, new object[] { "mod_epicloot_rune_setextract", Plugin.SetExtractLabel.Value });
                _addWord.Invoke(__instance, new object[] { "mod_epicloot_rune_setetch_action", Plugin.SetEtchAction.Value });
                _addWord.Invoke(__instance, new object[] { "mod_epicloot_rune_setextract_action", Plugin.SetExtractAction.Value });
            }
            catch (Exception e) { if (!_runeLabelsWarningLogged) { _runeLabelsWarningLogged = true; Plugin.Log.LogWarning($"Rune labels failed: {e}"); } }
        }

        // While a rune set action is selected, append the configured hint beneath
        // EpicLoot's own warning text.
        private static readonly Dictionary<TMP_Text, float> _runeBaseFontSize = new Dictionary<TMP_Text, float>();

        /// <summary>
        /// Action is read as an integer. Mode 2 gets the extract hint and mode 3 the etch hint,
        /// appended in grey under EpicLoot's warning. The font scale is applied for every mode
        /// whenever a scale above zero is set.
        /// </summary>
        private static void RuneSelectMode_Postfix(RuneUI __instance, object action)
        {
            try
            {
                if (!Plugin.RuneLabelsEnabled.Value || __instance.Warning == null) return;
                int mode = Convert.ToInt32(action);
                if (mode == 2 || mode == 3)
                {
                    string hint = mode == 2 ? Plugin.SetExtractHint.Value : Plugin.SetEtchHint.Value;
                    if (Localization.instance != null) hint = Localization.instance.Localize(hint);
                    __instance.Warning.text += "\n<color=#c0c0c0ff>" + hint + "</color>";
                }
                TMP_Text warning = __instance.Warning;
                if (Plugin.HintFontScale.Value > 0f)
                {
                    // The first size ever seen for each text object is stored and reused, so
                    // repeated calls do not compound. With a base of 20 and a scale of 0.8, every
                    // call sets 16, not 16 and then 12.8.
                    if (!_runeBaseFontSize.TryGetValue(warning, out float baseSize)) { baseSize = warning.fontSize; _runeBaseFontSize[warning] = baseSize; }
                    // Auto sizing is turned off, since TextMeshPro would otherwise replace the
                    // assigned fontSize with its own fitted size.
                    warning.enableAutoSizing = false;
                    warning.fontSize = baseSize * Plugin.HintFontScale.Value;
                }
            }
            catch (Exception e)
            {
                if (!_runeHintWarningLogged) { _runeHintWarningLogged = true; Plugin.Log.LogWarning($"Rune hints failed: {e}"); }
            }
        }

        /// <summary>
        /// The mode strings are compared exactly: "Off" never shows details and "Always" always
        /// does. Any other value follows EpicLoot's effect-details toggle, or a held Alt key when
        /// that option is on.
        /// </summary>
        private static bool AugmentDetailsActive()
        {
            if (Plugin.AugmentDetailsMode.Value == "Off") return false;
            if (Plugin.AugmentDetailsMode.Value == "Always") return true;
            // Follow EpicLoot's own effect-details toggle, or a held Alt key.
            return MagicItem.ShowEffectDetails || (Plugin.AugmentDetailsAltKey.Value && (ZInput.GetKey(KeyCode.LeftAlt, true) || ZInput.GetKey(KeyCode.RightAlt, true)));
        }
        /// <summary>
        /// Strips leading rich-text tags, then checks for the bullet prefix. For example,
        /// "&lt;color=#fff&gt;‣ Damage" reduces to "‣ Damage" and matches. A '&lt;' with no closing
        /// '&gt;' stops the stripping, and the line does not match.
        /// </summary>
        private static bool IsAugmentEffectLine(string line)
        {
            line = line.TrimStart();
            while (line.StartsWith("<", StringComparison.Ordinal))
            {
                int close = line.IndexOf('>');
                if (close < 0) break;
                line = line.Substring(close + 1).TrimStart();
            }
            return line.StartsWith("‣ ", StringComparison.Ordinal);
        }

        /// <summary>
        /// Recomputes the same effect list EpicLoot used to build the text, then inserts a grey,
        /// smaller description line under each bullet. If the result is empty, the item is not
        /// magic, or the bullets and effects cannot be paired one to one, the original text is left
        /// untouched.
        /// </summary>
        private static void GetAvailableAugmentEffects_Postfix(ItemDrop.ItemData item, int augmentindex, ref string __result)
        {
            try
            {
                if (!AugmentDetailsActive() || string.IsNullOrEmpty(__result)) return;
                MagicItem magic = item?.GetMagicItem();
                if (magic == null) return;
                ItemRarity rarity = magic.Rarity;
                // When the selected effect's definition has no values for the item's rarity, -1 is
                // passed instead of the index. An out-of-range index leaves addItem false.
                bool addItem = augmentindex >= 0 && augmentindex < magic.Effects.Count && MagicItemEffectDefinitions.Get(magic.Effects[augmentindex].EffectType).GetValuesForRarity(rarity) == null;
                List<MagicItemEffectDefinition> effects = MagicItemEffectDefinitions.GetAvailableEffects(item.Extended(), item.GetMagicItem(), addItem ? -1 : augmentindex);
                string[] lines = __result.Split('\n');
                // A mismatch in counts means the nth bullet could not be tied to the nth effect,
                // so nothing is added.
                if (lines.Count(IsAugmentEffectLine) != effects.Count) return;
                var output = new List<string>();
                int next = 0;
                // The scale becomes a whole percentage, so 0.75 gives "75" and the tag <size=75%>.
                // The invariant culture keeps the digits independent of the player's locale.
                string scale = (Plugin.AugmentDetailsTextScale.Value * 100f).ToString("0", CultureInfo.InvariantCulture);
                foreach (string line in lines)
                {
                    output.Add(line);
                    if (!IsAugmentEffectLine(line)) continue;
                    // The index advances only on bullet lines, so bullet n gets definition n even
                    // when non-bullet lines sit between them.
                    MagicItemEffectDefinition definition = effects[next++];
                    // An effect without a description still uses up its index, which keeps later
                    // bullets aligned.
                    if (string.IsNullOrEmpty(definition.Description)) continue;
                    // Shows the value range for the item's rarity, indented three spaces beneath
                    // its bullet.
                    output.Add("   <size=" + scale + "%><color=#c0c0c0ff>" + MagicItem.GetEffectDescriptionRange(definition, definition.GetValuesForRarity(item.GetRarity())) + "</color></size>");
                }
                __result = string.Join("\n", output);
            }
            catch (Exception e)
            {
                if (!_augmentWarningLogged) { _augmentWarningLogged = true; Plugin.Log.LogWarning($"Augment descriptions failed: {e}"); }
            }
        }

        /// <summary>
        /// Runs every frame but triggers a refresh only when the detail state flips, for example
        /// when Alt is pressed or released. Hidden panels are skipped, and the flag is not updated
        /// while they are hidden.
        /// </summary>
        private static void AugmentUpdate_Postfix(AugmentUI __instance)
        {
            if (!__instance.isActiveAndEnabled) return;
            bool active = AugmentDetailsActive();
            if (active == _lastDetails) return;
            _lastDetails = active;
            __instance.OnAugmentIndexChanged();
        }

        /// <summary>
        /// Gives each augment selector toggle a tooltip naming its effect at the current value.
        /// Selector i is paired with effect i, and the loop stops at the shorter list. The tooltip
        /// prefab is borrowed from an item-list element in the same UI.
        /// </summary>
        private static void RefreshAugmentSelectors_Postfix(AugmentUI __instance)
        {
            try
            {
                if (!Plugin.AugmentDetailsTooltips.Value) return;
                ItemDrop.ItemData item = __instance.AvailableItems.GetSingleSelectedItem<InventoryItemListElement>()?.Item1.GetItem();
                MagicItem magic = item?.GetMagicItem();
                if (magic == null) return;
                UITooltip template = __instance.GetComponentInChildren<MultiSelectItemListElement>(true)?.Tooltip;
                // Without a prefab the tooltips would not render, so this is logged once at info
                // level and skipped.
                if (template == null || template.m_tooltipPrefab == null) { if (!_augmentPrefabLogged) { _augmentPrefabLogged = true; Plugin.Log.LogInfo("Augment tooltip prefab unavailable; skipping effect tooltips."); } return; }
                _augmentSelectors ??= AccessTools.FieldRefAccess<AugmentUI, List<Toggle>>("_AugmentSelectors");
                List<Toggle> selectors = _augmentSelectors(__instance);
                for (int i = 0; i < selectors.Count && i < magic.Effects.Count; i++)
                {
                    MagicItemEffect effect = magic.Effects[i];
                    if (selectors[i] == null || !MagicItemEffectDefinitions.TryGet(effect.EffectType, out MagicItemEffectDefinition definition) || string.IsNullOrEmpty(definition.Description)) continue;
                    // An existing tooltip is reused, so repeated refreshes do not stack components
                    // on the toggle.
                    UITooltip tooltip = selectors[i].GetComponent<UITooltip>() ?? selectors[i].gameObject.AddComponent<UITooltip>();
                    tooltip.m_tooltipPrefab = template.m_tooltipPrefab;
                    tooltip.m_topic = MagicItem.GetEffectText(effect, magic.Rarity);
                    tooltip.m_text = MagicItem.GetEffectDescription(definition, effect.EffectValue);
                }
            }
            catch (Exception e)
            {
                if (!_augmentTooltipWarningLogged) { _augmentTooltipWarningLogged = true; Plugin.Log.LogWarning($"Augment tooltips failed: {e}"); }
            }
        }


        // The sacrifice table's "Identify" mode.
        //
        //   * Ungated items are always identifiable.
        //   * Gated items can be identified once the zone's boss is defeated, the tier was
        //     unlocked at the table, or (when allowed) a per-item fee is paid.
        //   * If RequireTableLevel is on, the zone's sacrifice-table level is required too.
        //
        // We patch LootRollSelectedItems (the entry that mutates world state) and gate on
        // BiomeOf(item) rather than filtering the list.

        [ThreadStatic] private static HashSet<Heightmap.Biome> _bypassBiomes;
        /// <summary>
        /// Being thread-static, these fields start null on every thread. Null or empty means no
        /// identify or preview is in progress.
        /// </summary>
        [ThreadStatic] private static HashSet<Heightmap.Biome> _identifyBiomes;   // biomes whose boss gate is lifted while identifying a selection
        [ThreadStatic] private static bool _identifyGateLogged;                   // log the lift once per identify

        /// <summary>
        /// Returns the boss-locked biomes among the items whose item-level boss conditions may be
        /// lifted. These are tiers already unlocked by key, or tiers payable per item when that is
        /// enabled and a cost is configured. Unlike PayableBiomes, this result includes
        /// key-unlocked tiers. Null items give an empty set.
        /// </summary>
        private static HashSet<Heightmap.Biome> IdentifyBiomes(IEnumerable<ItemDrop.ItemData> items)
        {
            var set = new HashSet<Heightmap.Biome>();
            var unlocks = Plugin.ParseUnlockCosts();
            if (items == null) return set;
            foreach (var item in items)
            {
                Heightmap.Biome biome = BiomeOf(item);
                if (!BossLocked(biome)) continue;
                // Lift the gate only where the tier is unlocked or a per-item fee applies.
                if (IsUnlockedByKey(biome) || (Plugin.AllowPerItemPayment.Value && unlocks.ContainsKey(BiomeName(biome))))
                    set.Add(biome);
            }
            return set;
        }
        private static bool _itemGateWarningLogged;

        /// <summary>
        /// Resolved once and invoked statically in CheckGateBossKill_Prefix to turn a boss name
        /// into its global key.
        /// </summary>
        private static readonly MethodInfo _getBossKeyForMode = AccessTools.Method(typeof(GatedItemTypeHelper), "GetBossKeyForMode");

        /// <summary>
        /// The boss gate applies only when the block option is on, EpicLoot's gating cheat is off,
        /// and the current gating mode uses a boss biome cap.
        /// </summary>
        private static bool BossCapActive()
        {
            if (!Plugin.BlockIdentifyUntilBossKilled.Value) return false;
            if (LootRoller.CheatDisableGating) return false;
            return GatedItemTypeHelper.UsesBossBiomeCap(EpicLoot.EpicLoot.GetGatedItemTypeMode());
        }

        internal static string BiomeName(Heightmap.Biome b)
        {
            return EpicLoot.Biomes.BiomeDataManager.GetName(b);
        }
        /// <summary>
        /// The per-world unlock is a global key made of KeyPrefix and the biome name. Without a
        /// ZoneSystem, for example before a world is loaded, nothing counts as unlocked.
        /// </summary>
        internal static bool IsUnlockedByKey(Heightmap.Biome biome)
        {
            return ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(KeyPrefix + BiomeName(biome));
        }

        // Boss-only lock for a tier. Our BiomeCap prefix would report unlocks, so the
        // boss-derived value is computed with the bypass set cleared and _checkingBossLock set.
        internal static bool BossLocked(Heightmap.Biome biome)
        {
            // A tier is locked when EpicLoot's cap gives back a different biome than the one asked
            // for. The saved thread-static values are restored in the finally block, so a check
            // made in the middle of an identify leaves that identify's state unchanged.
            if (!BossCapActive() || biome == Heightmap.Biome.None) return false;
            HashSet<Heightmap.Biome> bypass = _bypassBiomes;
            bool checking = _checkingBossLock;
            // Clearing the bypass and setting _checkingBossLock stops BiomeCap_Prefix from
            // returning the biome itself, so the answer depends only on defeated bosses.
            _bypassBiomes = null;
            _checkingBossLock = true;
            try
            {
                GatedItemTypeMode gateMode = EpicLoot.EpicLoot.GetGatedItemTypeMode();
                return GatedItemTypeHelper.GetCurrentOrLowerBiomeByDefeatedBossSettings(biome, gateMode) != biome;
            }
            finally { _bypassBiomes = bypass; _checkingBossLock = checking; }
        }
        [ThreadStatic] private static bool _checkingBossLock;


        // A selected item's identify-table tier; None for anything that is not unidentified gear.
        private static Heightmap.Biome BiomeOf(ItemDrop.ItemData item)
        {
            // Returns None for null items, items without a drop prefab, and already identified
            // items. None is never boss-locked, so these items pass every gate check.
            if (item == null || item.m_dropPrefab == null || !item.IsUnidentified()) return Heightmap.Biome.None;
            return EnchantHelper.GetBiomeFromUnidentifiedItem(item);
        }

        /// <summary>
        /// Returns the biomes that still need a fee: locked by the boss and not unlocked by key.
        /// </summary>
        private static HashSet<Heightmap.Biome> PayableBiomes(IEnumerable<ItemDrop.ItemData> items)
        {
            var set = new HashSet<Heightmap.Biome>();
            foreach (var item in items)
            {
                Heightmap.Biome biome = BiomeOf(item);
                if (biome != Heightmap.Biome.None && BossLocked(biome) && !IsUnlockedByKey(biome)) set.Add(biome);
            }
            return set;
        }

        /// <summary>
        /// Blocks when any item's tier needs a higher sacrifice level than the open table has. With
        /// no open table the level counts as 0, so any configured requirement blocks. For example,
        /// with Mountain mapped to 3 and a table at level 2, the first Mountain item produces the
        /// reason text.
        /// </summary>
        private static bool TableLevelBlocked(IEnumerable<ItemDrop.ItemData> items, out string reason)
        {
            reason = null;
            if (!Plugin.RequireTableLevel.Value) return false;

            var table = EnchantingTableUI.instance != null ? EnchantingTableUI.instance.SourceTable : null;
            int level = table != null ? table.GetFeatureLevel(EnchantingFeature.Sacrifice) : 0;
            var required = Plugin.ParseLevelMap();
            foreach (var item in items)
            {
                Heightmap.Biome biome = BiomeOf(item);
                if (biome != Heightmap.Biome.None && required.TryGetValue(BiomeName(biome), out int need) && level < need)
                {
                    reason = $"Sacrifice level {need} required to identify {BiomeName(biome)} gear (table is level {level}).";
                    return true;
                }
            }
            return false;
        }

        // Per-item mode charges 'fraction' of a tier's unlock cost for each identified item.
        private static int PerItemAmount(Plugin.UnlockCost c)
        {
            // Rounds up and never goes below 1. An amount of 10 at fraction 0.25 gives ceil(2.5) =
            // 3, and a fraction of 0 still charges 1.
            return Math.Max(1, Mathf.CeilToInt(c.Amount * Plugin.PerItemCostFraction.Value));
        }

        /// <summary>
        /// Sums the fee per cost item over the selection. Each row is multiplied by its quantity,
        /// with 0 counted as 1. For example, two Mountain items at 3 each add up to 6 of that
        /// material. Tiers that are not locked, or are unlocked by key, cost nothing.
        /// </summary>
        private static Dictionary<string, int> PerItemFee(List<Tuple<ItemDrop.ItemData, int>> items, out string missingBiome)
        {
            missingBiome = null;
            var unlocks = Plugin.ParseUnlockCosts();
            var fee = new Dictionary<string, int>();
            foreach (var tuple in items)
            {
                Heightmap.Biome biome = BiomeOf(tuple.Item1);
                if (biome == Heightmap.Biome.None || !BossLocked(biome)) continue;
                if (IsUnlockedByKey(biome)) continue; // permanent, no repeat charge
                // A locked tier with no configured cost records its name and keeps going. When
                // several are missing, the last one is reported.
                if (!unlocks.TryGetValue(BiomeName(biome), out var c)) { missingBiome = BiomeName(biome); continue; }
                int amount = PerItemAmount(c) * Math.Max(1, tuple.Item2);
                // Different tiers that charge the same material are merged into one total.
                fee[c.Item] = fee.TryGetValue(c.Item, out var prior) ? prior + amount : amount;
            }
            return fee;
        }

        // While identifying, an item's boss requirement counts as met when the boss key
        // belongs to a biome lifted for this identify; any other missing boss keeps the gate.
        private static bool CheckGateBossKill_Prefix(string itemName, GatedItemTypeMode mode, ref bool __result)
        {
            // Outside an identify or preview, or when no biome is lifted, the original check runs
            // unchanged.
            HashSet<Heightmap.Biome> identify = _identifyBiomes;
            if (identify == null || identify.Count == 0) return true;
            try
            {
                // Items unknown to EpicLoot's gating table, or items with no required bosses, are
                // left to the original check.
                if (!GatedItemTypeHelper.AllItemsWithDetails.TryGetValue(itemName, out var details) || details.RequiredBosses == null) return true;
                Heightmap.Biome pickedBiome = Heightmap.Biome.None;
                foreach (string requiredBoss in details.RequiredBosses)
                {
                    string requirement = (string)_getBossKeyForMode.Invoke(null, new object[] { requiredBoss, mode });
                    if (string.IsNullOrEmpty(requirement)) continue;
                    // Bosses already killed in this world are never the reason for blocking, so
                    // they are skipped.
                    if (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(requirement)) continue;  // boss already killed
                    bool lifted = false;
                    foreach (var e in GatedItemTypeHelper.BiomesToBossKeys)
                    {
                        // The boss key is matched without regard to case against each biome's key
                        // list. It counts as lifted only if its biome is in this identify's set.
                        if (e.Value == null || !e.Value.Contains(requirement, StringComparer.OrdinalIgnoreCase) || !identify.Contains(e.Key)) continue;
                        lifted = true;
                        pickedBiome = e.Key;
                        break;
                    }
                    // One outstanding boss outside the lifted set is enough. The result is set to
                    // true and the original is skipped.
                    if (!lifted) { __result = true; return false; }   // another biome's boss still required
                }
                // Every outstanding boss belongs to a lifted biome, or all of them are already
                // killed, so the result is set to false without running the original.
                __result = false;
                if (pickedBiome != Heightmap.Biome.None && Plugin.Verbose.Value && !_identifyGateLogged) { _identifyGateLogged = true; Plugin.Log.LogInfo($"Identify: item boss gate lifted for {BiomeName(pickedBiome)}"); }
                return false;
            }
            catch (Exception e) { if (!_itemGateWarningLogged) { _itemGateWarningLogged = true; Plugin.Log.LogWarning($"CheckGateBossKill prefix failed: {e.Message}"); } return true; }
        }

        /// <summary>
        /// The current thread-static values are saved in __state before anything changes, so the
        /// postfix can restore them even if this prefix throws part way through or the call is
        /// nested.
        /// </summary>
        private static void PotentialRolls_Prefix(List<ItemDrop.ItemData> itemsSelected, out IdentifyState __state)
        {
            __state = new IdentifyState { Bypass = _bypassBiomes, Identify = _identifyBiomes, GateLogged = _identifyGateLogged };
            try
            {
                _identifyBiomes = IdentifyBiomes(itemsSelected);  // item conditions lifted while previewing too
                _identifyGateLogged = false;
                // The bypass set, which raises the biome cap itself, is applied only when per-item
                // payment is allowed.
                if (!Plugin.AllowPerItemPayment.Value || itemsSelected == null) return;
                _bypassBiomes = PayableBiomes(itemsSelected);
            }
            catch (Exception e) { Plugin.Log.LogWarning($"PotentialRolls prefix failed: {e.Message}"); }
        }

        /// <summary>
        /// The state is restored before the preview is rewritten, so a failure below cannot leave
        /// the identify sets in place.
        /// </summary>
        private static void PotentialRolls_Postfix(IdentifyState __state, ref List<InventoryItemListElement> __result)
        {
            _bypassBiomes = __state.Bypass;
            _identifyBiomes = __state.Identify;
            _identifyGateLogged = __state.GateLogged;
            try
            {
                if (!Plugin.HideUndiscoveredPreview.Value || __result == null) return;
                var replaced = new List<InventoryItemListElement>(__result.Count);
                foreach (InventoryItemListElement element in __result)
                {
                    ItemDrop.ItemData original = element?.Item;
                    // Keep the item if there is no real data, or the local player already knows it.
                    if (original == null || (Player.m_localPlayer != null && Player.m_localPlayer.IsMaterialKnown(original.m_shared.m_name)))
                    {
                        replaced.Add(element);
                        continue;
                    }
                    // Each unknown entry becomes a new list element around a placeholder, so the
                    // original element and item are left unchanged.
                    ItemDrop.ItemData ph = MakePlaceholder(original);
                    replaced.Add(new InventoryItemListElement { Item = ph });
                }
                // The new list keeps the original order and count, so only the unknown rows look
                // different.
                __result = replaced;
            }
            catch (Exception e)
            {
                if (!_previewWarningLogged) { _previewWarningLogged = true; Plugin.Log.LogWarning($"PotentialRolls preview failed: {e.Message}"); }
            }
        }

        /// <summary>
        /// Clones the item and then makes a member-by-member copy of its shared data, so the edits
        /// below stay on the placeholder. That copy still shares reference fields with the
        /// original, which is why lists, attacks and icons are replaced with new objects rather
        /// than edited.
        /// </summary>
        private static ItemDrop.ItemData MakePlaceholder(ItemDrop.ItemData original)
        {
            ItemDrop.ItemData ph = original.Clone();
            ph.m_shared = (ItemDrop.ItemData.SharedData)_memberwiseClone.Invoke(ph.m_shared, null);
            ItemDrop.ItemData.SharedData s = ph.m_shared;

            // The gameplay values on the copy are reset, so the placeholder's tooltip shows none
            // of the real item's stats.
            s.m_itemType = ItemDrop.ItemData.ItemType.Misc;
            s.m_weight = 0f;
            s.m_scaleWeightByQuality = 0f;
            s.m_maxStackSize = 1;
            s.m_maxQuality = 1;
            s.m_useDurability = false;
            s.m_maxDurability = 0f;
            s.m_durabilityPerLevel = 0f;

            s.m_movementModifier = 0f;
            s.m_eitrRegenModifier = 0f;
            s.m_armor = 0f;
            s.m_armorPerLevel = 0f;
            s.m_blockPower = 0f;
            s.m_blockPowerPerLevel = 0f;
            s.m_deflectionForce = 0f;
            s.m_deflectionForcePerLevel = 0f;
            s.m_timedBlockBonus = 0f;
            s.m_backstabBonus = 1f;

            // A default DamageTypes struct has every damage field at zero.
            s.m_damages = default(HitData.DamageTypes);
            s.m_damagesPerLevel = default(HitData.DamageTypes);
            s.m_damageModifiers = new List<HitData.DamageModPair>();

            s.m_food = 0f;
            s.m_foodStamina = 0f;
            s.m_foodEitr = 0f;
            s.m_foodRegen = 0f;
            s.m_foodBurnTime = 0f;

            s.m_setName = "";
            s.m_setSize = 0;
            s.m_setStatusEffect = null;
            s.m_equipStatusEffect = null;
            s.m_consumeStatusEffect = null;
            s.m_dlc = "";
            s.m_teleportable = true;
            s.m_questItem = false;
            s.m_value = 0;

            s.m_attack = new Attack();
            s.m_secondaryAttack = new Attack();
            s.m_skillType = Skills.SkillType.None;
            s.m_toolTier = 0;

            // Per-instance fields are reset as well, and custom data gets a new empty dictionary,
            // so nothing stored on the original carries over.
            ph.m_crafterID = 0L;
            ph.m_crafterName = "";
            ph.m_quality = 1;
            ph.m_variant = 0;
            ph.m_stack = 1;
            ph.m_customData = new Dictionary<string, string>();

            // Only the name, description and question-mark icon identify the placeholder.
            s.m_name = Plugin.UndiscoveredName.Value;
            s.m_description = "You have not found this item yet.";
            s.m_icons = new Sprite[] { QuestionSprite };
            return ph;
        }

        // prefab -> shared.m_name, so repeated lookups do not hit ObjectDB each time.
        private static readonly Dictionary<string, string> SharedNameCache = new Dictionary<string, string>();
        /// <summary>
        /// Each prefab name that cannot be resolved is added here on its first failure. Later
        /// failures stay quiet but are still looked up again.
        /// </summary>
        private static readonly HashSet<string> SharedNameWarnings = new HashSet<string>();   // log an unresolvable prefab once

        // The inventory APIs key on the shared item name; cost entries are prefab names.
        // Resolve the prefab, and fall back to the input name (with a one-time warning)
        // when it is missing.
        private static string SharedName(string prefabOrShared)
        {
            // Names starting with "$" are already shared-name tokens and are returned unchanged.
            // Only successful lookups are cached, so a prefab that appears later can still
            // resolve.
            if (string.IsNullOrEmpty(prefabOrShared) || prefabOrShared.StartsWith("$")) return prefabOrShared;
            if (SharedNameCache.TryGetValue(prefabOrShared, out string cached)) return cached;
            string name = ObjectDB.instance?.GetItemPrefab(prefabOrShared)?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name;
            if (!string.IsNullOrEmpty(name))
            {
                SharedNameCache[prefabOrShared] = name;
                return name;
            }
            if (SharedNameWarnings.Add(prefabOrShared))
                Plugin.Log.LogWarning($"Could not resolve shared name for item '{prefabOrShared}'; using the input name for inventory operations.");
            return prefabOrShared;
        }

        /// <summary>
        /// Returns false with no local player and true under the no-cost cheat. Otherwise every
        /// entry must be covered by the inventory count, so an empty cost is always affordable.
        /// </summary>
        private static bool CanAfford(Dictionary<string, int> cost)
        {
            if (Player.m_localPlayer == null) return false;
            if (Player.m_localPlayer.NoCostCheat()) return true;
            var inv = InventoryManagement.Instance;
            foreach (var kv in cost)
                if (inv.CountItem(SharedName(kv.Key)) < kv.Value) return false;
            return true;
        }

        private static void Pay(Dictionary<string, int> cost)
        {
            // Skipped entirely under the no-cost cheat, matching CanAfford, so nothing is removed
            // when the check was skipped.
            if (Player.m_localPlayer == null || Player.m_localPlayer.NoCostCheat()) return;
            var inv = InventoryManagement.Instance;
            foreach (var kv in cost)
                inv.RemoveItem(SharedName(kv.Key), kv.Value);   // CanAfford is checked first
        }

        /// <summary>
        /// Gives the localized item name for messages and falls back to the prefab name when
        /// ObjectDB has no such prefab.
        /// </summary>
        private static string DisplayName(string prefab)
        {
            GameObject obj = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop drop = obj != null ? obj.GetComponent<ItemDrop>() : null;
            return drop != null ? Localization.instance.Localize(drop.m_itemData.m_shared.m_name) : prefab;
        }

        // Rows are fresh clones, never the shared ObjectDB prefab item data.
        private static List<InventoryItemListElement> CostRows(Dictionary<string, int> cost)
        {
            var rows = new List<InventoryItemListElement>();
            foreach (var kv in cost)
            {
                GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(kv.Key) : null;
                // An unknown cost item gets no row but stays in the cost dictionary, so
                // affordability is still checked against it.
                if (prefab == null) { Plugin.Log.LogWarning($"Unlock cost item '{kv.Key}' not found in ObjectDB; check UnlockCosts."); continue; }
                ItemDrop.ItemData row = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
                row.m_dropPrefab = prefab;   // the cost list and the cost check need it
                // The stack size carries the amount, which is what the cost list displays.
                row.m_stack = kv.Value;
                rows.Add(new InventoryItemListElement { Item = row });
            }
            return rows;
        }

        // ---- gated gear can drop as unidentified items of its own tier -------
        // A gated magic drop the player could not otherwise receive is converted, with the
        // configured chance, into an unidentified drop.
        private static void SelectDropType_Postfix(LootDrop lootDrop, bool __1, bool cheatsActive, ref LootDropType __result)
        {
            try
            {
                // __1 is the original method's second argument, read by position. When it is true,
                // or cheats are active, or the result is not an EpicLoot drop, nothing changes.
                if (!Plugin.GatedDropsBecomeUnidentified.Value || __result != LootDropType.EpicLoot || __1 || cheatsActive) return;
                if (LootRoller.CheatDisableGating) return;
                if (Player.m_localPlayer == null || lootDrop == null || string.IsNullOrEmpty(lootDrop.Item)) return;
                GatedItemTypeMode mode = EpicLoot.EpicLoot.GetGatedItemTypeMode();
                if (mode == GatedItemTypeMode.None) return;
                // Items the player could already get ungated keep their normal drop type.
                if (GatedItemTypeHelper.IsItemAvailableUngated(lootDrop.Item, mode)) return;
                GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(lootDrop.Item) : null;
                ItemDrop itemDrop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (itemDrop == null || !EpicLoot.EpicLoot.IsAllowedMagicItemType(itemDrop.m_itemData)) return;
                // Random.value lies in [0, 1], so a chance of 0.3 converts about 30% of eligible
                // drops and a chance of 1 converts them all.
                if (UnityEngine.Random.value > Plugin.GatedDropChance.Value) return;
                __result = LootDropType.Unidentified; if (Plugin.Verbose.Value) Plugin.Log.LogInfo($"Gated drop '{lootDrop.Item}' converted to an unidentified item of its own tier.");
            }
            catch (Exception e) { Plugin.Log.LogWarning($"SelectDropType postfix failed: {e.Message}"); }
        }

        // The biome cap is raised for biomes in the bypass set and for tiers unlocked at
        // the table; everything else falls through to EpicLoot.
        private static readonly FieldInfo _localizationInstance = AccessTools.Field(typeof(Localization), "m_instance");

        /// <summary>
        /// Returns the biome itself, with no cap, for biomes in this identify's bypass set, and for
        /// key-unlocked tiers when the boss block is on. The latter is skipped while BossLocked is
        /// measuring the real boss lock. Any other case, or an exception, lets EpicLoot decide.
        /// </summary>
        private static bool BiomeCap_Prefix(Heightmap.Biome biome, ref Heightmap.Biome __result)
        {
            try
            {
                // None is never capped here.
                if (biome == Heightmap.Biome.None) return true;
                if (_bypassBiomes != null && _bypassBiomes.Contains(biome)) { __result = biome; return false; }
                // The unlock grants the tier; let vanilla gate everyone else.
                if (!_checkingBossLock && Plugin.BlockIdentifyUntilBossKilled.Value && IsUnlockedByKey(biome)) { __result = biome; return false; }
            }
            catch (Exception e) { Plugin.Log.LogWarning($"BiomeCap prefix failed: {e.Message}"); }
            return true;
        }

        // ---- one selection only in identify mode ----------------------------

        // A left-click selects a row's whole stack; in identify mode on the sacrifice
        // table's available list, the prefix selects a single item instead.
        private static bool SelectMaxQuantity_Prefix(MultiSelectItemListElement __instance, bool noSound)
        {
            try
            {
                if (!Plugin.IdentifySelectsOne.Value) return true;
                // The private _item field accessor is created on first use and then reused.
                _listElementItem ??= AccessTools.FieldRefAccess<MultiSelectItemListElement, IListElement>("_item");
                ItemDrop.ItemData item = _listElementItem(__instance)?.GetItem();
                if (item == null || !item.IsUnidentified()) return true;
                SacrificeUI ui = __instance.GetComponentInParent<SacrificeUI>();
                if (ui == null) return true;
                object mode = Traverse.Create(ui).Field("_sacrificeMode").GetValue();
                // The private mode field is read by reflection each time, so a mode change is seen
                // at once.
                if (mode == null || Convert.ToInt32(mode) != 1) return true;   // 1 = identify
                // Rows in other lists under the same UI keep the normal whole-stack behaviour.
                if (__instance.GetComponentInParent<MultiSelectItemList>() != ui.AvailableItems) return true;
                __instance.SelectQuantity(1, noSound);
                return false;
            }
            catch (Exception e) { if (!_selectQuantityWarningLogged) { _selectQuantityWarningLogged = true; Plugin.Log.LogWarning($"SelectMaxQuantity prefix failed: {e}"); } return true; }
        }

        /// <summary>
        /// Snapshot of the three thread-static values taken by PotentialRolls_Prefix and put back
        /// by its postfix.
        /// </summary>
        private struct IdentifyState { public HashSet<Heightmap.Biome> Bypass, Identify; public bool GateLogged; }


        // Check and reserve the fee first; it is paid in the postfix once items were rolled.
        private static bool LootRollSelectedItems_Prefix(List<Tuple<ItemDrop.ItemData, int>> items,
            ref List<InventoryItemListElement> __result, out object __state)
        {
            // Leftover identify state is cleared first, so sets from an earlier call never leak
            // into this one. A null __state means no fee is due. Each refusal goes through Refuse,
            // which skips the original and returns null.
            __state = null;
            _identifyBiomes = null;
            _identifyGateLogged = false;
            try
            {
                if (items == null || items.Count == 0) return true;
                // Only the items are needed for the tier checks. Quantities matter only to the
                // fee.
                var datas = new List<ItemDrop.ItemData>(items.Select(t => t.Item1));

                // The table level is checked before any gate state is set, so a refusal here
                // leaves nothing lifted.
                if (TableLevelBlocked(datas, out var levelReason)) return Refuse(levelReason, ref __result);

                HashSet<Heightmap.Biome> bossLocked = PayableBiomes(datas);
                // Set even when nothing is payable, so key-unlocked tiers also have their item
                // boss conditions lifted during the roll.
                _identifyBiomes = IdentifyBiomes(datas);     // lift item boss conditions, whichever pricing path
                _identifyGateLogged = false;
                // With no payable tiers the original runs without a bypass. Key-unlocked tiers
                // still pass through BiomeCap_Prefix.
                if (bossLocked.Count == 0) return true;      // vanilla identify for anything already unlocked

                // With several locked tiers, the one named comes from HashSet order, which is not
                // fixed.
                if (!Plugin.AllowPerItemPayment.Value)
                    return Refuse($"Locked: defeat the {BiomeName(bossLocked.First())} boss or unlock the tier at this table first.", ref __result);
                Dictionary<string, int> fee = PerItemFee(items, out var missingBiome);

                if (missingBiome != null) return Refuse($"No unlock cost configured for {missingBiome} gear.", ref __result);
                // The refusal message lists each material as amount and display name, for example
                // "6 Iron, 2 Silver".
                if (!CanAfford(fee)) return Refuse($"Locked: you cannot afford the identify fee ({string.Join(", ", fee.Select(kv => $"{kv.Value} {DisplayName(kv.Key)}"))}).", ref __result);

                // The fee is stored for the postfix rather than taken now, so a roll that produces
                // nothing costs nothing.
                __state = fee;

                // For the length of the original roll, BiomeCap_Prefix returns each payable locked
                // tier uncapped.
                _bypassBiomes = bossLocked;
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"LootRollSelectedItems prefix failed: {e.Message}");
                _bypassBiomes = null;
                _identifyBiomes = null;
                return true;   // fail open to vanilla, not closed
            }
        }

        /// <summary>
        /// Harmony runs this postfix even after a refusal. __state is null in that case, so nothing
        /// is paid. Both sets are cleared first in every case.
        /// </summary>
        private static void LootRollSelectedItems_Postfix(List<InventoryItemListElement> __result, object __state)
        {
            _bypassBiomes = null;
            _identifyBiomes = null;
            try
            {
                // Payment happens only when the roll returned at least one item.
                if (__state is Dictionary<string, int> fee && __result != null && __result.Count > 0)
                {
                    Pay(fee);
                    if (Plugin.Verbose.Value)
                        Plugin.Log.LogInfo($"Identify fee paid: {string.Join(", ", fee.Select(kv => $"{kv.Value} {kv.Key}"))}");
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning($"LootRollSelectedItems postfix failed: {e.Message}"); }
        }

        /// <summary>
        /// The reason is shown at screen centre, and the result is set to null. Returning false
        /// skips the original roll.
        /// </summary>
        private static bool Refuse(string reason, ref List<InventoryItemListElement> result)
        {
            if (Player.m_localPlayer != null)
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, reason);
            if (Plugin.Verbose.Value) Plugin.Log.LogInfo($"Identify refused: {reason}");
            result = null;   // returning null here ends the identify attempt
            return false;
        }

        // ---- make the UI speak the cost's language --------------------------

        // vanilla label, saved once
        private static string _costLabelOriginal;
        /// <summary>
        /// The cost label found for each SacrificeUI. If it goes missing it is searched for again.
        /// </summary>
        private static readonly Dictionary<SacrificeUI, TMP_Text> _costLabels = new Dictionary<SacrificeUI, TMP_Text>();

        // Swap the cost label's wording for the custom identify label, and scale the
        // explainer's font size.
        private static void ApplyIdentifyUi(SacrificeUI ui, bool identify)
        {
            try
            {
                if (!string.IsNullOrEmpty(Plugin.IdentifyCostLabel.Value))
                {
                    // The label is found by its text. It may show the vanilla localized wording,
                    // the saved original, or the custom label already set by an earlier identify.
                    if (!_costLabels.TryGetValue(ui, out var label) || label == null)
                    {
                        string vanilla = Localization.instance.Localize("$mod_epicloot_enchantcost");
                        label = ui.GetComponentsInChildren<TMP_Text>(true)
                            .FirstOrDefault(t => t.text == vanilla || t.text == _costLabelOriginal || t.text == Plugin.IdentifyCostLabel.Value);
                        if (label != null)
                        {
                            _costLabels[ui] = label;
                            // The original wording is recorded once. If the first label found
                            // already shows the custom text, the vanilla localized string is used
                            // as the original instead.
                            if (_costLabelOriginal == null) _costLabelOriginal = label.text == Plugin.IdentifyCostLabel.Value
                                ? vanilla : label.text;
                        }
                    }
                    // The label switches both ways, so leaving identify mode puts the original
                    // wording back.
                    if (label != null) label.text = identify ? Plugin.IdentifyCostLabel.Value : (_costLabelOriginal ?? label.text);
                }

                TMP_Text text = ui.Explainer;
                if (text != null && Plugin.ExplainerFontScale.Value > 0f)
                {
                    // Base sizes are kept per text object in _baseFontSize, so the scale is always
                    // applied to the first size seen and never compounded.
                    if (!_baseFontSize.TryGetValue(text, out float baseSize)) { baseSize = text.fontSize; _baseFontSize[text] = baseSize; }
                    text.enableAutoSizing = false;   // a fixed size, not one the box re-fits each frame
                    text.fontSize = baseSize * Plugin.ExplainerFontScale.Value;
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning($"ApplyIdentifyUi failed: {e.Message}"); }
        }

        // ---- name the cost, and offer the permanent unlock ------------------

        private static readonly Dictionary<SacrificeUI, Button> _unlockButtons = new Dictionary<SacrificeUI, Button>();

        // The drop prefab's name, or the shared name when the item has no drop prefab.
        private static string PrefabName(ItemDrop.ItemData d)
        {
            // Cost rows are matched to fee entries by this name, which must equal the prefab names
            // used as cost-config keys.
            return d?.m_dropPrefab != null ? d.m_dropPrefab.name : d?.m_shared?.m_name;
        }

        /// <summary>
        /// Runs after EpicLoot has rebuilt the sacrifice panel. It appends lock and fee lines to
        /// EpicLoot's explainer, merges the per-item fee into EpicLoot's cost list, and may only
        /// disable the main button further. It also shows, labels and wires the unlock button for
        /// the first payable locked tier.
        /// </summary>
        private static void OnSelectedItemsChanged_Postfix(SacrificeUI __instance)
        {
            try
            {
                object modeFromSacrifice = Traverse.Create(__instance).Field("_sacrificeMode").GetValue();
                bool identifying = modeFromSacrifice != null && Convert.ToInt32(modeFromSacrifice) == 1;   // 1 = identify
                Button button = GetUnlockButton(__instance);
                ApplyIdentifyUi(__instance, identifying);
                // The unlock button is created before the mode check so that it exists to be
                // hidden in every other mode.
                if (!identifying) { if (button) button.gameObject.SetActive(false); return; }

                var selected = new List<Tuple<ItemDrop.ItemData, int>>(__instance.AvailableItems
                    .GetSelectedItems<IListElement>().Select(x => new Tuple<ItemDrop.ItemData, int>(x.Item1.GetItem(), x.Item2)));
                // Quantities of 0 count as 1. Rows of 1 and 3 give 4 items, the same rule
                // PerItemFee charges by.
                int selectedCount = selected.Sum(t => Math.Max(1, t.Item2));
                if (selectedCount > 1)
                    Append(__instance, $"{selectedCount} items selected; the cost shown is the total for all of them.");
                var datas = selected.Select(t => t.Item1).ToList();

                if (TableLevelBlocked(datas, out var levelReason))
                {
                    __instance.MainButton.interactable = false;
                    Append(__instance, levelReason);
                    if (button) button.gameObject.SetActive(false);
                    return;
                }

                // A key-unlocked tier is not payable, so it falls into the branch below where
                // EpicLoot's own cost and button stay as they are.
                HashSet<Heightmap.Biome> bossLockedBiomes = PayableBiomes(datas);
                if (bossLockedBiomes.Count == 0)
                {
                    // Everything selected is unlocked; EpicLoot's own UI is right.
                    if (button) button.gameObject.SetActive(false);
                    return;
                }

                var unlocks = Plugin.ParseUnlockCosts();
                // Only one tier drives the message and the unlock button. With mixed tiers the
                // choice follows HashSet order.
                Heightmap.Biome biome = bossLockedBiomes.First();
                string biomeName = BiomeName(biome);
                string lockPrefix = $"<color=#ff7a7a>{biomeName} boss not defeated.</color>";

                // When fees are not allowed, or the tier has no configured cost, identify is
                // blocked. The message mentions unlocking only when an unlock cost exists.
                if (!Plugin.AllowPerItemPayment.Value || !unlocks.TryGetValue(biomeName, out var cost))
                {
                    __instance.MainButton.interactable = false;
                    Append(__instance, lockPrefix + " Locked until the boss is killed" + (unlocks.ContainsKey(biomeName) ? " or the tier is unlocked." : "."));
                }
                else
                {
                    // The per-item fee over the selection is added on top of EpicLoot's own
                    // identify cost for the chosen style, merging into existing rows.
                    Dictionary<string, int> selectionCost = PerItemFee(selected, out _);
                    string style = __instance.IdentifyStyle.options[__instance.IdentifyStyle.value].text;
                    var fractionResult = EnchantingTableUI.instance.SourceTable.GetFeatureCurrentValue(EnchantingFeature.Sacrifice);
                    // The sacrifice feature value is treated as a percentage discount. A value of
                    // 20 gives 0.8, and 0 or NaN gives the full price of 1.
                    float costFraction = fractionResult.Item1 == 0 || float.IsNaN(fractionResult.Item1) ? 1f : 1f - fractionResult.Item1 / 100f;
                    // Copy the vanilla list before adding to it.
                    var baseRows = new List<InventoryItemListElement>((List<InventoryItemListElement>)AccessTools.Method(typeof(EnchantingUIController), "GetIdentifyCostForCategory").Invoke(null, new object[] { style, selected, costFraction }) ?? new List<InventoryItemListElement>());
                    // A per-prefab total of the whole displayed cost, EpicLoot's part plus the
                    // fee, used for the affordability check below.
                    var costRows = new Dictionary<string, int>();
                    foreach (var row in baseRows)
                    {
                        string rowPrefab = PrefabName(row.Item);
                        if (rowPrefab != null) costRows[rowPrefab] = (costRows.TryGetValue(rowPrefab, out var m) ? m : 0) + row.Item.m_stack;
                    }
                    foreach (var kv in selectionCost)
                    {
                        // When the fee uses a material EpicLoot already charges, that row's stack
                        // grows rather than a second row appearing.
                        var existing = baseRows.FirstOrDefault(r => PrefabName(r.Item) == kv.Key);
                        if (existing != null)
                            existing.Item.m_stack += kv.Value;     // same material: add, don't duplicate the row
                        else
                            baseRows.AddRange(CostRows(new Dictionary<string, int> { { kv.Key, kv.Value } }));
                        int had;
                        costRows[kv.Key] = (costRows.TryGetValue(kv.Key, out had) ? had : 0) + kv.Value;
                    }
                    // The merged list replaces what EpicLoot put in the cost list.
                    __instance.CostList.SetItems(baseRows.Cast<IListElement>().ToList());

                    // EpicLoot's disabled state is kept, and this check can only disable the
                    // button further.
                    bool affordable = __instance.MainButton.interactable && CanAfford(costRows);
                    __instance.MainButton.interactable = affordable;
                    Append(__instance, lockPrefix + $" Identify fee: {PerItemAmount(cost)} {DisplayName(cost.Item)} per item, or unlock {biomeName} permanently for {cost.Amount} {DisplayName(cost.Item)}.");
                }

                // The unlock button appears whenever the tier has an unlock cost, even when
                // per-item payment is off.
                if (button && unlocks.TryGetValue(biomeName, out var unlock))
                {
                    button.gameObject.SetActive(true);
                    SetLabel(button, $"Unlock {biomeName} ({unlock.Amount} {DisplayName(unlock.Item)})");
                    var full = new Dictionary<string, int> { { unlock.Item, unlock.Amount } };
                    button.interactable = CanAfford(full);
                    // Old listeners are removed first, so one click cannot unlock a tier chosen by
                    // an earlier refresh, or unlock twice.
                    button.onClick.RemoveAllListeners();
                    button.onClick.AddListener(() => DoUnlock(__instance, biome, full));
                }
                else if (button) button.gameObject.SetActive(false);
            }
            catch (Exception e) { Plugin.Log.LogWarning($"OnSelectedItemsChanged postfix failed: {e}"); }
        }

        /// <summary>
        /// Each call adds a new line under whatever the explainer already shows.
        /// </summary>
        private static void Append(SacrificeUI ui, string line)
        {
            if (ui.Explainer != null) ui.Explainer.text += "\n" + line;
        }

        /// <summary>
        /// Affordability is checked again at click time, because the inventory may have changed
        /// since the button was enabled. After paying and setting the world's global key, it calls
        /// the patched OnSelectedItemsChanged again. That reruns the postfix, which now finds the
        /// tier unlocked and hides the button.
        /// </summary>
        private static void DoUnlock(SacrificeUI ui, Heightmap.Biome biome, Dictionary<string, int> cost)
        {
            try
            {
                if (!CanAfford(cost)) { Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "$msg_missingrequirement"); return; }
                Pay(cost);
                // The key is global to the world, so IsUnlockedByKey sees the tier as unlocked for
                // every later identify.
                ZoneSystem.instance.SetGlobalKey(KeyPrefix + BiomeName(biome));
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, $"{BiomeName(biome)} identification unlocked for this world.");
                Plugin.Log.LogInfo($"Unlocked identify for {BiomeName(biome)} (paid {string.Join(", ", cost.Select(kv => $"{kv.Value} {kv.Key}"))}).");
                Traverse.Create(ui).Method("OnSelectedItemsChanged").GetValue();   // refresh buttons and warning
            }
            catch (Exception e) { Plugin.Log.LogWarning($"Unlock failed: {e}"); }
        }

        /// <summary>
        /// Creates at most one unlock button per SacrificeUI by copying its main button, and caches
        /// it. A cached button that has since been destroyed is created again.
        /// </summary>
        private static Button GetUnlockButton(SacrificeUI ui)
        {
            if (_unlockButtons.TryGetValue(ui, out var existing) && existing != null) return existing;
            try
            {
                if (ui.MainButton == null) return null;
                GameObject go = UnityEngine.Object.Instantiate(ui.MainButton.gameObject, ui.MainButton.transform.parent, false);
                go.name = "DordarenUnlockTierButton";
                var btn = go.GetComponent<Button>();
                // A fresh click event drops the listeners copied from the main button, so clicking
                // the unlock button cannot also trigger the main action.
                btn.onClick = new Button.ButtonClickedEvent();
                // Place it just above the main button.
                var rt = go.GetComponent<RectTransform>();
                var src = ui.MainButton.GetComponent<RectTransform>();
                // The copy sits one main-button height plus 6 units above the original, under the
                // same parent.
                rt.anchoredPosition = src.anchoredPosition + new Vector2(0f, src.rect.height + 6f);
                go.SetActive(false);
                _unlockButtons[ui] = btn;
                return btn;
            }
            catch (Exception e) { Plugin.Log.LogWarning($"Could not create unlock button: {e.Message}"); return null; }
        }

        /// <summary>
        /// A legacy UI Text child is preferred. Otherwise the first TextMeshPro child, inactive
        /// ones included, is used.
        /// </summary>
        private static void SetLabel(Button btn, string text)
        {
            var legacy = btn.GetComponentInChildren<UnityEngine.UI.Text>(true);
            if (legacy != null) { legacy.text = text; return; }
            var tmp = btn.GetComponentInChildren<TMP_Text>(true);
            if (tmp != null) tmp.text = text;
        }
        /// <summary>
        /// The first font size seen for each explainer text, used by ApplyIdentifyUi as the base
        /// for scaling.
        /// </summary>
        private static readonly Dictionary<TMP_Text, float> _baseFontSize = new Dictionary<TMP_Text, float>();
    }
}
