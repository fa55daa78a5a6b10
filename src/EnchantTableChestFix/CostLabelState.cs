/*
 * Records a TextMeshPro label's layout and look on a component. Capture copies the rect's anchors,
 * pivot, anchored position and size, along with font size, alignment, wrapping, overflow, style
 * and shared material. The colour fields, their captured flags, BelowIcon, Outlined and Material
 * are filled elsewhere.
 */
using TMPro;
using UnityEngine;

namespace EnchantTableChestFix
{
    internal sealed class CostLabelState : MonoBehaviour
    {
        internal Vector2 AnchorMin;
        internal Vector2 AnchorMax;
        internal Vector2 Pivot;
        internal Vector2 Position;
        internal Vector2 Size;
        internal float FontSize;
        internal Color IconColor;
        internal Color MagicBGColor;
        internal bool IconColorCaptured;
        internal bool MagicBGColorCaptured;
        internal TextAlignmentOptions Alignment;
        internal bool WordWrapping;
        internal bool BelowIcon;
        internal bool Outlined;
        internal TextOverflowModes Overflow;
        internal FontStyles Style;
        internal Material OriginalMaterial;
        internal Material Material;

        /// <summary>
        /// Only reads the label. Calling it again overwrites every copied value, so a call made
        /// after the label was restyled records the restyled state.
        /// </summary>
        internal void Capture(TMP_Text label)
        {
            var rect = label.rectTransform;
            AnchorMin = rect.anchorMin;
            AnchorMax = rect.anchorMax;
            Pivot = rect.pivot;
            Position = rect.anchoredPosition;
            Size = rect.sizeDelta;
            FontSize = label.fontSize;
            Alignment = label.alignment;
            WordWrapping = label.enableWordWrapping;
            Overflow = label.overflowMode;
            Style = label.fontStyle;
            OriginalMaterial = label.fontSharedMaterial;
        }

        /// <summary>
        /// Only Material is destroyed here. OriginalMaterial is the label's shared font material
        /// and is left alone.
        /// </summary>
        private void OnDestroy()
        {
            if (Material != null) Destroy(Material);
        }
    }
}
