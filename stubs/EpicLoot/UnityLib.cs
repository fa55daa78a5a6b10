// Stand-in for the EpicLoot mod's enchanting-table UI (EpicLoot_UnityLib): each tab builds its controls in
// Awake (item lists with their Select All toggle and Filter field, buttons, labels), lists the local
// player's items, and runs its action on the selection when its main button is pressed.
using System;
using System.Collections.Generic;
using System.Linq;
using EpicLoot;
using EpicLoot.CraftingV2;
using EpicLoot.Data;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace EpicLoot_UnityLib
{
    /// <summary>
    /// Builds the enchanting-table tabs entirely in code during Awake and lists items through
    /// EnchantingUIController. Each row clamps its chosen quantity to the item's stack and tells
    /// its parent list. The list then fires OnSelectedItemsChanged, which the sacrifice tab uses to
    /// rebuild its cost rows and to enable its button. A main action first pays its cost through
    /// InventoryManagement, and only then changes the items. If the cost cannot be met, _inProgress
    /// stays true until Cancel is called. The augment tab polls the selection every frame to
    /// rebuild its effect toggles. The rune tab re-sets its four toggles each frame to match the
    /// chosen mode.
    /// </summary>
    public interface IListElement
    {
        ItemDrop.ItemData GetItem();
    }

    internal static class Controls
    {
        /// <summary>A child UI object with the given components, placed at <paramref name="x"/> with <paramref name="width"/>.</summary>
        internal static T Add<T>(Component parent, string name, float x = 0f, float width = 100f, params Type[] more) where T : Component
        {
            var go = new GameObject(name, new[] { typeof(RectTransform) }.Concat(more).ToArray());
            go.transform.SetParent(parent.transform);
            var rect = (RectTransform)go.transform;
            rect.sizeDelta = new Vector2(width, 30f);
            rect.anchoredPosition = new Vector2(x, 0f);
            rect.position = parent.transform.position + new Vector3(x, 0f, 0f);
            return go.GetComponent<T>() ?? go.AddComponent<T>();
        }

        internal static T Labelled<T>(Component parent, string name, string label, float x = 0f, float width = 100f) where T : Component
        {
            T control = Add<T>(parent, name, x, width);
            Add<TextMeshProUGUI>(control, "Label", 0f, width).text = Localization.instance.Localize(label);
            return control;
        }
    }

    public class MultiSelectItemListElement : MonoBehaviour
    {
        /// <summary>The tooltip prefab every row's tooltip shows, as EpicLoot's rows carry the game's.</summary>
        private static GameObject _tooltipPrefab;
        private IListElement _item;
        private int _selected;
        public bool ReadOnly;
        public Image ItemIcon;
        public Image MagicBG;
        public TMP_Text ItemTotalQuantity;
        public UITooltip Tooltip;

        private void Awake()
        {
            MagicBG = Controls.Add<Image>(this, "MagicBG", 0f, 64f);
            ItemIcon = Controls.Add<Image>(this, "Icon", 0f, 64f);
            ItemTotalQuantity = Controls.Add<TextMeshProUGUI>(this, "Quantity", 0f, 64f);
            Tooltip = gameObject.AddComponent<UITooltip>();
            Tooltip.m_tooltipPrefab = _tooltipPrefab ??= new GameObject("TooltipPrefab");
        }

        internal IListElement Element => _item;
        internal int Selected => _selected;

        internal void SetItem(IListElement item, bool readOnly)
        {
            _item = item;
            ReadOnly = readOnly;
            Refresh();
        }

        public void SelectQuantity(int quantity, bool noSound)
        {
            _selected = Math.Max(0, Math.Min(quantity, _item.GetItem().m_stack));
            GetComponentInParent<MultiSelectItemList>(true)?.SelectionChanged();
        }

        public void SelectMaxQuantity(bool noSound) => SelectQuantity(_item.GetItem().m_stack, noSound);

        /// <summary>Shows the item; a cost row shows its amount, in red while the local player has too few.</summary>
        public void Refresh()
        {
            ItemDrop.ItemData item = _item.GetItem();
            ItemIcon.sprite = item.m_shared.m_icons.FirstOrDefault();
            MagicBG.gameObject.SetActive(item.IsMagic());
            string amount = item.m_stack.ToString();
            bool missing = ReadOnly && InventoryManagement.Instance.CountItem(item.m_shared.m_name) < item.m_stack;
            ItemTotalQuantity.text = missing ? "<color=red>" + amount + "</color>" : amount;
            Tooltip.m_topic = Localization.instance.Localize(item.m_shared.m_name);
        }
    }

    public class MultiSelectItemList : MonoBehaviour
    {
        private readonly List<MultiSelectItemListElement> _elements = new List<MultiSelectItemListElement>();
        public bool ReadOnly;
        public Toggle SelectAllToggle;
        public TMP_InputField FilterByText;
        internal Action OnSelectedItemsChanged;

        private void Awake()
        {
            var header = Controls.Add<RectTransform>(this, "Header", 0f, 400f);
            SelectAllToggle = Controls.Labelled<Toggle>(header, "SelectAll", "Select All", -150f, 100f);
            FilterByText = Controls.Add<TMP_InputField>(header, "Filter", 100f, 200f);
            SelectAllToggle.onValueChanged.AddListener(on => _elements.ForEach(e => e.SelectQuantity(on ? int.MaxValue : 0, true)));
        }

        internal void SelectionChanged() => OnSelectedItemsChanged?.Invoke();

        public void SetItems(List<IListElement> items)
        {
            _elements.ForEach(e => Destroy(e.gameObject));
            _elements.Clear();
            foreach (IListElement item in items)
            {
                var element = Controls.Add<MultiSelectItemListElement>(this, "Element", 0f, 64f);
                element.SetItem(item, ReadOnly);
                _elements.Add(element);
            }
            SelectionChanged();
        }

        public List<Tuple<T, int>> GetSelectedItems<T>() where T : IListElement =>
            _elements.Where(e => e.Selected > 0).Select(e => new Tuple<T, int>((T)e.Element, e.Selected)).ToList();

        public Tuple<T, int> GetSingleSelectedItem<T>() where T : IListElement => GetSelectedItems<T>().FirstOrDefault();

        public void DeselectAll() => _elements.ForEach(e => e.SelectQuantity(0, true));
    }

    public abstract class EnchantingTableUIPanelBase : MonoBehaviour
    {
        public MultiSelectItemList AvailableItems;
        public Button MainButton;
        /// <summary>An action is under way; EpicLoot finishes it once its cost is paid.</summary>
        protected bool _inProgress;

        protected virtual void Awake()
        {
            AvailableItems = Controls.Add<MultiSelectItemList>(this, "AvailableItems", 0f, 400f);
            MainButton = Controls.Labelled<Button>(this, "MainButton", "Go", 0f, 200f);
            MainButton.onClick.AddListener(DoMainAction);
        }

        protected abstract void DoMainAction();
        public abstract void RefreshAvailableItems();

        public virtual void Cancel() => _inProgress = false;

        public static bool LocalPlayerCanAffordCost(List<InventoryItemListElement> cost) =>
            cost.All(row => InventoryManagement.Instance.CountItem(row.Item.m_shared.m_name) >= row.Item.m_stack);

        /// <summary>Starts the action; it completes only when the cost can be taken, else it stays under way.</summary>
        protected bool Pay(List<InventoryItemListElement> cost)
        {
            _inProgress = true;
            if (!LocalPlayerCanAffordCost(cost)) return false;
            foreach (InventoryItemListElement row in cost) InventoryManagement.Instance.RemoveItem(row.Item.m_shared.m_name, row.Item.m_stack);
            _inProgress = false;
            return true;
        }
    }

    public class EnchantUI : EnchantingTableUIPanelBase
    {
        private ItemRarity _rarity;

        protected override void DoMainAction()
        {
            ItemDrop.ItemData item = AvailableItems.GetSelectedItems<InventoryItemListElement>().FirstOrDefault()?.Item1.GetItem();
            if (item == null || !Pay(EnchantingUIController.GetEnchantCost(item, _rarity))) return;
            item.Data().GetOrCreate<MagicItemComponent>("").SetMagicItem(LootRoller.RollMagicItem(_rarity, item, 0f, 1f));
            RefreshAvailableItems();
        }

        public override void RefreshAvailableItems() => AvailableItems.SetItems(EnchantingUIController.GetEnchantableItems().Cast<IListElement>().ToList());
    }

    public class DisenchantUI : EnchantingTableUIPanelBase
    {
        protected override void DoMainAction()
        {
            ItemDrop.ItemData item = AvailableItems.GetSingleSelectedItem<IListElement>()?.Item1.GetItem();
            if (item == null || !Pay(EnchantingUIController.GetDisenchantCost(item))) return;
            item.m_customData.Remove(MagicItemComponent.Key);
            RefreshAvailableItems();
        }

        public override void RefreshAvailableItems() => AvailableItems.SetItems(EnchantingUIController.GetAugmentableItems().Cast<IListElement>().ToList());
    }

    public class AugmentUI : EnchantingTableUIPanelBase
    {
        private int _augmentIndex;
        private List<Toggle> _AugmentSelectors = new List<Toggle>();
        private ItemDrop.ItemData _shown;
        public TMP_Text AvailableEffectsText;

        protected override void Awake()
        {
            base.Awake();
            AvailableEffectsText = Controls.Add<TextMeshProUGUI>(this, "AvailableEffects", 0f, 300f);
            for (int i = 0; i < 6; i++)
            {
                Toggle selector = Controls.Labelled<Toggle>(this, "AugmentSelector" + i, "", 0f, 300f);
                int index = i;
                selector.onValueChanged.AddListener(on => { if (on) { _augmentIndex = index; OnAugmentIndexChanged(); } });
                _AugmentSelectors.Add(selector);
            }
        }

        private ItemDrop.ItemData Selected => AvailableItems.GetSingleSelectedItem<InventoryItemListElement>()?.Item1.GetItem();

        /// <summary>Follows the selection: a newly selected item gets its effect selectors.</summary>
        private void Update()
        {
            if (Selected == _shown) return;
            _shown = Selected;
            RefreshAugmentSelectors();
        }

        private void RefreshAugmentSelectors()
        {
            MagicItem magic = _shown?.GetMagicItem();
            for (int i = 0; i < _AugmentSelectors.Count; i++)
            {
                bool used = magic != null && i < magic.Effects.Count;
                _AugmentSelectors[i].gameObject.SetActive(used);
                if (used) _AugmentSelectors[i].GetComponentInChildren<TMP_Text>(true).text = MagicItem.GetEffectText(magic.Effects[i], magic.Rarity);
            }
            OnAugmentIndexChanged();
        }

        public void OnAugmentIndexChanged() => AvailableEffectsText.text = EnchantingUIController.GetAvailableAugmentEffects(Selected, _augmentIndex);

        protected override void DoMainAction()
        {
            ItemDrop.ItemData item = Selected;
            MagicItem magic = item?.GetMagicItem();
            if (magic == null || _augmentIndex >= magic.Effects.Count || !Pay(EnchantingUIController.GetAugmentCost(item, _augmentIndex))) return;
            List<MagicItemEffectDefinition> available = MagicItemEffectDefinitions.GetAvailableEffects(item, magic, _augmentIndex);
            if (available.Count == 0) return;
            MagicItemEffectDefinition definition = available[UnityEngine.Random.Range(0, available.Count)];
            MagicItemEffectDefinition.ValueDef values = definition.GetValuesForRarity(magic.Rarity);
            magic.Effects[_augmentIndex] = new MagicItemEffect { EffectType = definition.Type, EffectValue = UnityEngine.Random.Range(values.MinValue, values.MaxValue) };
            item.Data().GetOrCreate<MagicItemComponent>("").SetMagicItem(magic);
            DeselectAll();
        }

        public void DeselectAll()
        {
            AvailableItems.DeselectAll();
            _shown = null;
            RefreshAugmentSelectors();
        }

        public override void RefreshAvailableItems() => AvailableItems.SetItems(EnchantingUIController.GetAugmentableItems().Cast<IListElement>().ToList());
    }

    public class SacrificeUI : EnchantingTableUIPanelBase
    {
        /// <summary>0 = sacrifice, 1 = identify.</summary>
        private int _sacrificeMode;
        public MultiSelectItemList CostList;
        public TMP_Text Explainer;
        public TMP_Dropdown IdentifyStyle;

        protected override void Awake()
        {
            base.Awake();
            AvailableItems.OnSelectedItemsChanged = OnSelectedItemsChanged;
            Controls.Add<TextMeshProUGUI>(this, "CostLabel", 0f, 200f).text = Localization.instance.Localize("$mod_epicloot_enchantcost");
            CostList = Controls.Add<MultiSelectItemList>(this, "CostList", 0f, 400f);
            CostList.ReadOnly = true;
            Explainer = Controls.Add<TextMeshProUGUI>(this, "Explainer", 0f, 400f);
            IdentifyStyle = Controls.Add<TMP_Dropdown>(this, "IdentifyStyle", 0f, 200f);
            IdentifyStyle.options.Add(new TMP_Dropdown.OptionData("Default"));
        }

        private List<Tuple<ItemDrop.ItemData, int>> Selection =>
            AvailableItems.GetSelectedItems<IListElement>().Select(t => new Tuple<ItemDrop.ItemData, int>(t.Item1.GetItem(), t.Item2)).ToList();

        private List<InventoryItemListElement> SelectionCost() => _sacrificeMode == 1 && Selection.Count > 0
            ? EnchantingUIController.GetIdentifyCostForCategory(IdentifyStyle.options[IdentifyStyle.value].text, Selection, 1f)
            : new List<InventoryItemListElement>();

        private void OnSelectedItemsChanged()
        {
            List<InventoryItemListElement> cost = SelectionCost();
            CostList.SetItems(cost.Cast<IListElement>().ToList());
            Explainer.text = _sacrificeMode == 1 ? "Identify the selected items." : "Sacrifice the selected items.";
            MainButton.interactable = Selection.Count > 0 && LocalPlayerCanAffordCost(cost);
        }

        public void Lock()
        {
            AvailableItems.SelectAllToggle.interactable = false;
            MainButton.interactable = false;
        }

        public void Unlock()
        {
            AvailableItems.SelectAllToggle.interactable = true;
            MainButton.interactable = true;
        }

        public override void RefreshAvailableItems() => AvailableItems.SetItems((_sacrificeMode == 1
            ? EnchantingUIController.GetUnidentifiedItems() : EnchantingUIController.GetSacrificeItems()).Cast<IListElement>().ToList());

        protected override void DoMainAction()
        {
            List<Tuple<ItemDrop.ItemData, int>> selection = Selection;
            if (selection.Count == 0 || !Pay(SelectionCost())) return;
            if (_sacrificeMode == 1) EnchantingUIController.LootRollSelectedItems(selection);
            else selection.ForEach(t => InventoryManagement.Instance.RemoveItem(t.Item1));
            RefreshAvailableItems();
        }
    }

    public class RuneUI : MonoBehaviour
    {
        public enum RuneAction { Extract = 0, Etch = 1, SetExtract = 2, SetEtch = 3 }

        private Toggle _extractButton, _etchButton, _setExtractButton, _setEtchButton;
        private RuneAction _mode;
        public TMP_Text Warning;

        private void Awake()
        {
            _extractButton = Controls.Labelled<Toggle>(this, "Extract", "$mod_epicloot_rune_extract");
            _etchButton = Controls.Labelled<Toggle>(this, "Etch", "$mod_epicloot_rune_etch");
            _setExtractButton = Controls.Labelled<Toggle>(this, "SetExtract", "$mod_epicloot_rune_setextract");
            _setEtchButton = Controls.Labelled<Toggle>(this, "SetEtch", "$mod_epicloot_rune_setetch");
            Warning = Controls.Add<TextMeshProUGUI>(this, "Warning", 0f, 400f);
            var toggles = new[] { _extractButton, _etchButton, _setExtractButton, _setEtchButton };
            for (int i = 0; i < toggles.Length; i++)
            {
                var action = (RuneAction)i;
                toggles[i].onValueChanged.AddListener(on => { if (on) SelectMode(action); });
            }
        }

        private void OnEnable() => SelectMode(_mode);

        /// <summary>Keeps one mode's toggle on: the mode selected.</summary>
        private void Update()
        {
            var toggles = new[] { _extractButton, _etchButton, _setExtractButton, _setEtchButton };
            for (int i = 0; i < toggles.Length; i++) toggles[i].SetIsOnWithoutNotify(i == (int)_mode);
        }

        public void SelectMode(RuneAction action)
        {
            _mode = action;
            Warning.text = action switch
            {
                RuneAction.Extract => "Extracting a rune destroys the item.",
                RuneAction.Etch => "Etching a rune replaces an effect of the item.",
                RuneAction.SetExtract => "Extracting a set rune destroys the set piece.",
                _ => "Etching a set rune makes the item a set piece."
            };
        }
    }
}
