// Stand-in for UnityEngine.EventSystems (UnityEngine.UI): EventSystem (current, selection), the event data
// classes, MoveDirection, the handler interfaces Selectable answers to, UIBehaviour and EventTrigger.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public enum MoveDirection { Left, Up, Right, Down, None }

    public partial class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { currentInputModule = null; this.eventSystem = eventSystem; }
        public EventSystem eventSystem { get; }
        public object currentInputModule { get; }
        public GameObject selectedObject { get => eventSystem?.currentSelectedGameObject; set => eventSystem?.SetSelectedGameObject(value, this); }
        public bool used { get; private set; }
        public void Use() => used = true;
    }

    public partial class AxisEventData : BaseEventData
    {
        public AxisEventData(EventSystem eventSystem) : base(eventSystem) { }
        public Vector2 moveVector { get; set; }
        public MoveDirection moveDir { get; set; }
    }

    public partial class PointerEventData : BaseEventData
    {
        public enum InputButton { Left, Right, Middle }
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public InputButton button { get; set; }
        public Vector2 position { get; set; }
        public int clickCount { get; set; } = 1;
    }

    public interface IEventSystemHandler { }
    public interface IMoveHandler : IEventSystemHandler { void OnMove(AxisEventData eventData); }
    public interface ISubmitHandler : IEventSystemHandler { void OnSubmit(BaseEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }

    public abstract partial class UIBehaviour : MonoBehaviour
    {
        public UIBehaviour() { }
        public UIBehaviour(System.IntPtr pointer) : base(pointer) { }
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public partial class EventSystem : UIBehaviour
    {
        private static readonly List<EventSystem> systems = new();
        private GameObject selected;
        public EventSystem() { }
        public EventSystem(System.IntPtr pointer) : base(pointer) { }

        /// <summary>The active EventSystem (the last one enabled, as in Unity); the host may also set it.</summary>
        public static EventSystem current { get => systems.Count > 0 ? systems[^1] : null; set { systems.Remove(value); if (value != null) systems.Add(value); } }
        private void OnEnable() { systems.Remove(this); systems.Add(this); }
        private void OnDisable() => systems.Remove(this);

        public GameObject firstSelectedGameObject { get; set; }
        public GameObject currentSelectedGameObject => selected;
        public bool alreadySelecting { get; private set; }
        public bool sendNavigationEvents { get; set; } = true;

        public void SetSelectedGameObject(GameObject selected) => SetSelectedGameObject(selected, new BaseEventData(this));
        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            if (alreadySelecting || selected == this.selected) return;
            alreadySelecting = true;
            try
            {
                if (this.selected != null) foreach (var h in this.selected.GetComponents<IDeselectHandler>()) h.OnDeselect(pointer);
                this.selected = selected;
                if (selected != null) foreach (var h in selected.GetComponents<ISelectHandler>()) h.OnSelect(pointer);
            }
            finally { alreadySelecting = false; }
        }
    }

    public partial class EventTrigger : MonoBehaviour
    {
        public EventTrigger() { }
        public EventTrigger(System.IntPtr pointer) : base(pointer) { }
    }
}
