// Stand-in for Unity's UI (UnityEngine.UI), its event system (UnityEngine.EventSystems) and TextMesh Pro (TMPro).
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
    using UnityEngine.EventSystems;

    public class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;
        public virtual void OnSelect(BaseEventData eventData) { }
        public virtual void OnDeselect(BaseEventData eventData) { }
    }

    public class Button : Selectable { }

    public class Text : UIBehaviour
    {
        public string text { get; set; } = "";
    }

    public class InputField : Selectable
    {
        public string text { get; set; } = "";
        public bool isFocused { get; private set; }
        public void ActivateInputField() => isFocused = interactable;
        public void DeactivateInputField() => isFocused = false;
        public override void OnSelect(BaseEventData eventData) => ActivateInputField();
        public override void OnDeselect(BaseEventData eventData) => DeactivateInputField();
    }
}

namespace TMPro
{
    using UnityEngine.EventSystems;
    using UnityEngine.UI;

    public class TMP_InputField : Selectable
    {
        public string text { get; set; } = "";
        public bool isFocused { get; private set; }
        public void ActivateInputField() => isFocused = interactable;
        public void DeactivateInputField(bool clearSelection = false) => isFocused = false;
        public override void OnSelect(BaseEventData eventData) => ActivateInputField();
        public override void OnDeselect(BaseEventData eventData) => DeactivateInputField();
    }
}
