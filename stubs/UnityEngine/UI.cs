// Stand-in for Unity's UI (UnityEngine.UI), its events (UnityEngine.Events), its event system
// (UnityEngine.EventSystems) and TextMesh Pro (TMPro): controls hold their state and run their listeners.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public abstract class UnityEventBase { }

    public class UnityEvent : UnityEventBase
    {
        private readonly List<Action> _listeners = new List<Action>();
        public void AddListener(Action call) => _listeners.Add(call);
        public void RemoveAllListeners() => _listeners.Clear();
        public void Invoke() { foreach (Action call in _listeners.ToArray()) call(); }
    }

    public class UnityEvent<T> : UnityEventBase
    {
        private readonly List<Action<T>> _listeners = new List<Action<T>>();
        public void AddListener(Action<T> call) => _listeners.Add(call);
        public void RemoveAllListeners() => _listeners.Clear();
        public void Invoke(T value) { foreach (Action<T> call in _listeners.ToArray()) call(value); }
    }
}

namespace UnityEngine.EventSystems
{
    public class BaseEventData { }

    public class UIBehaviour : MonoBehaviour { }

    public class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }
        public GameObject currentSelectedGameObject { get; private set; }

        public void SetSelectedGameObject(GameObject selected)
        {
            if (currentSelectedGameObject == selected) return;
            currentSelectedGameObject?.GetComponent<UI.Selectable>()?.OnDeselect(new BaseEventData());
            currentSelectedGameObject = selected;
            selected?.GetComponent<UI.Selectable>()?.OnSelect(new BaseEventData());
        }

        private void Awake() => current ??= this;
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;
    using UnityEngine.EventSystems;

    public class Graphic : UIBehaviour
    {
        public Color color { get; set; } = Color.white;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
    }

    public class Mask : UIBehaviour { }

    public class RectMask2D : UIBehaviour { }

    public class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;
        public virtual void OnSelect(BaseEventData eventData) { }
        public virtual void OnDeselect(BaseEventData eventData) { }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    public class ToggleGroup : UIBehaviour { }

    public class Toggle : Selectable
    {
        public class ToggleEvent : UnityEvent<bool> { }

        private bool _isOn;
        /// <summary>
        /// ToggleGroup is empty in this stub, so turning one toggle on leaves the others in its
        /// group on; in Unity the group turns them off.
        /// </summary>
        public ToggleGroup group { get; set; }
        public ToggleEvent onValueChanged { get; set; } = new ToggleEvent();

        public bool isOn
        {
            get => _isOn;
            set
            {
                if (_isOn == value) return;
                _isOn = value;
                onValueChanged.Invoke(value);
            }
        }

        public void SetIsOnWithoutNotify(bool value) => _isOn = value;
    }

    public class Text : Graphic
    {
        public string text { get; set; } = "";
    }

    public class InputField : Selectable
    {
        private bool _activateNextUpdate;
        public string text { get; set; } = "";
        public bool isFocused { get; private set; }

        /// <summary>As in Unity, an active, interactable field takes focus at the next LateUpdate.</summary>
        public void ActivateInputField()
        {
            if (isActiveAndEnabled && interactable) _activateNextUpdate = true;
        }

        public void DeactivateInputField() => isFocused = _activateNextUpdate = false;
        public override void OnSelect(BaseEventData eventData) => ActivateInputField();
        public override void OnDeselect(BaseEventData eventData) => DeactivateInputField();

        private void LateUpdate()
        {
            if (_activateNextUpdate) isFocused = true;
            _activateNextUpdate = false;
        }
    }
}

namespace TMPro
{
    using System.Collections.Generic;
    using UnityEngine;
    using UnityEngine.EventSystems;
    using UnityEngine.UI;

    public enum TextAlignmentOptions { TopLeft = 257, Left = 513, Center = 514, Right = 516 }
    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Truncate = 3 }

    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2 }

    public class TMP_Text : Graphic
    {
        public string text { get; set; } = "";
        public float fontSize { get; set; } = 14f;
        public bool enableAutoSizing { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.Left;
        public bool enableWordWrapping { get; set; } = true;
        public TextOverflowModes overflowMode { get; set; }
        public FontStyles fontStyle { get; set; }
        public Material fontSharedMaterial { get; set; }
        public float outlineWidth { get; set; }
        public Color32 outlineColor { get; set; }
        /// <summary>A line of the text at half the font size a character.</summary>
        public float preferredWidth => text.Length * fontSize * 0.5f;
        public float preferredHeight => text.Length == 0 ? 0f : fontSize * 1.2f * text.Split('\n').Length;
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_Dropdown : Selectable
    {
        public class OptionData
        {
            public OptionData(string text) => this.text = text;
            public string text { get; set; }
        }

        public List<OptionData> options { get; set; } = new List<OptionData>();
        /// <summary>
        /// A plain property here, with no clamping to the options and no change event; TMP's setter
        /// clamps the value and raises the dropdown's onValueChanged.
        /// </summary>
        public int value { get; set; }
    }

    public class TMP_InputField : Selectable
    {
        private bool _activateNextUpdate;
        public string text { get; set; } = "";
        public bool isFocused { get; private set; }

        /// <summary>As in Unity, an active, interactable field takes focus at the next LateUpdate.</summary>
        public void ActivateInputField()
        {
            if (isActiveAndEnabled && interactable) _activateNextUpdate = true;
        }

        public void DeactivateInputField(bool clearSelection = false) => isFocused = _activateNextUpdate = false;
        public override void OnSelect(BaseEventData eventData) => ActivateInputField();
        public override void OnDeselect(BaseEventData eventData) => DeactivateInputField();

        private void LateUpdate()
        {
            if (_activateNextUpdate) isFocused = true;
            _activateNextUpdate = false;
        }
    }
}
