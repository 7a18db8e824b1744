// Stand-in for UnityEngine.UI's graphics and controls (UnityEngine.UI.dll): Graphic, MaskableGraphic, Image,
// RawImage, Sprite, Selectable (navigation is plain data), Button, Toggle, ToggleGroup, Slider, Scrollbar,
// ScrollRect, Mask, RectMask2D, and UnityEngine's CanvasGroup and Canvas. Events invoke their listeners;
// the ...WithoutNotify setters don't.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public partial class Sprite : Object
    {
        public Rect rect { get; set; }
        public Texture texture { get; set; }
    }

    public sealed partial class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }

    public sealed partial class Canvas : Behaviour
    {
        public int sortingOrder { get; set; }
        public bool overrideSorting { get; set; }
        public Canvas rootCanvas { get { var c = this; foreach (var p in GetComponentsInParent<Canvas>(true)) c = p; return c; } }
    }
}

namespace UnityEngine.UI
{
    public abstract partial class Graphic : UIBehaviour
    {
        public Graphic() { }
        public Graphic(IntPtr pointer) : base(pointer) { }
        public virtual Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public virtual Material material { get; set; }
        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas => GetComponentInParent<Canvas>(true);
        public virtual void SetAllDirty() { }
    }

    public abstract partial class MaskableGraphic : Graphic
    {
        public MaskableGraphic() { }
        public MaskableGraphic(IntPtr pointer) : base(pointer) { }
        public bool maskable { get; set; } = true;
    }

    public partial class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }
        public Image() { }
        public Image(IntPtr pointer) : base(pointer) { }
        public Sprite sprite { get; set; }
        public Sprite overrideSprite { get => overrideValue ?? sprite; set => overrideValue = value; }
        private Sprite overrideValue;
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
        public float fillAmount { get; set; } = 1f;
        public FillMethod fillMethod { get; set; }
        public void SetNativeSize() { if (sprite != null && rectTransform != null) rectTransform.sizeDelta = sprite.rect.size; }
    }

    public partial class RawImage : MaskableGraphic
    {
        public RawImage() { }
        public RawImage(IntPtr pointer) : base(pointer) { }
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new(0, 0, 1, 1);
    }

    public partial class Mask : UIBehaviour
    {
        public Mask() { }
        public Mask(IntPtr pointer) : base(pointer) { }
        public bool showMaskGraphic { get; set; } = true;
    }

    public partial class RectMask2D : UIBehaviour
    {
        public RectMask2D() { }
        public RectMask2D(IntPtr pointer) : base(pointer) { }
        public Vector4 padding { get; set; }
    }

    /// <summary>Where a Selectable's navigation goes; with Explicit mode the selectOn* targets.</summary>
    public partial struct Navigation : IEquatable<Navigation>
    {
        [Flags] public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode { get; set; }
        public bool wrapAround { get; set; }
        public Selectable selectOnUp { get; set; }
        public Selectable selectOnDown { get; set; }
        public Selectable selectOnLeft { get; set; }
        public Selectable selectOnRight { get; set; }
        public static Navigation defaultNavigation => new() { mode = Mode.Automatic };
        public bool Equals(Navigation o) => mode == o.mode && wrapAround == o.wrapAround && selectOnUp == o.selectOnUp && selectOnDown == o.selectOnDown && selectOnLeft == o.selectOnLeft && selectOnRight == o.selectOnRight;
    }

    public partial class Selectable : UIBehaviour, IMoveHandler, ISelectHandler, IDeselectHandler
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }
        public Selectable() { }
        public Selectable(IntPtr pointer) : base(pointer) { }

        public Navigation navigation { get; set; } = Navigation.defaultNavigation;
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
        public Transition transition { get; set; } = Transition.ColorTint;
        public Image image { get => targetGraphic as Image; set => targetGraphic = value; }

        /// <summary>Interactable, and so are the CanvasGroups above it (up to one that ignores its parents).</summary>
        public virtual bool IsInteractable()
        {
            if (!interactable) return false;
            foreach (var group in GetComponentsInParent<CanvasGroup>(true))
            {
                if (group.enabled && !group.interactable) return false;
                if (group.ignoreParentGroups) break;
            }
            return true;
        }

        public virtual void Select() { if (EventSystem.current != null && !EventSystem.current.alreadySelecting) EventSystem.current.SetSelectedGameObject(gameObject); }

        public virtual Selectable FindSelectableOnUp() => navigation.mode == Navigation.Mode.Explicit ? navigation.selectOnUp : null;
        public virtual Selectable FindSelectableOnDown() => navigation.mode == Navigation.Mode.Explicit ? navigation.selectOnDown : null;
        public virtual Selectable FindSelectableOnLeft() => navigation.mode == Navigation.Mode.Explicit ? navigation.selectOnLeft : null;
        public virtual Selectable FindSelectableOnRight() => navigation.mode == Navigation.Mode.Explicit ? navigation.selectOnRight : null;

        /// <summary>Moves the selection to the navigation target in the given direction.</summary>
        public virtual void OnMove(AxisEventData eventData)
        {
            var target = eventData.moveDir switch
            {
                MoveDirection.Up => FindSelectableOnUp(), MoveDirection.Down => FindSelectableOnDown(),
                MoveDirection.Left => FindSelectableOnLeft(), MoveDirection.Right => FindSelectableOnRight(), _ => null,
            };
            if (target != null && target.IsActive()) { eventData.selectedObject = target.gameObject; }
        }
        public virtual void OnSelect(BaseEventData eventData) { }
        public virtual void OnDeselect(BaseEventData eventData) { }
    }

    public partial class Button : Selectable, IPointerClickHandler, ISubmitHandler
    {
        public partial class ButtonClickedEvent : UnityEvent { }
        public Button() { }
        public Button(IntPtr pointer) : base(pointer) { }
        public ButtonClickedEvent onClick { get; set; } = new();
        private void Press() { if (IsActive() && IsInteractable()) onClick?.Invoke(); }
        public virtual void OnPointerClick(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) Press(); }
        public virtual void OnSubmit(BaseEventData eventData) => Press();
    }

    public partial class Toggle : Selectable, IPointerClickHandler, ISubmitHandler
    {
        public partial class ToggleEvent : UnityEvent<bool> { }
        public enum ToggleTransition { None, Fade }
        private bool on;
        private ToggleGroup toggleGroup;
        public Toggle() { }
        public Toggle(IntPtr pointer) : base(pointer) { }

        public ToggleEvent onValueChanged { get; set; } = new();
        public Graphic graphic { get; set; }
        public ToggleTransition toggleTransition { get; set; } = ToggleTransition.Fade;
        public bool isOn { get => on; set => Set(value, true); }
        public void SetIsOnWithoutNotify(bool value) => Set(value, false);
        public ToggleGroup group
        {
            get => toggleGroup;
            set
            {
                toggleGroup?.UnregisterToggle(this);
                toggleGroup = value;
                if (value != null && IsActive()) { value.RegisterToggle(this); if (on) value.NotifyToggleOn(this); }
            }
        }

        // As in Unity: an enabled toggle joins its group, a disabled one leaves it.
        protected void OnEnable() => group = toggleGroup;
        protected void OnDisable() => toggleGroup?.UnregisterToggle(this);

        private void Set(bool value, bool sendCallback)
        {
            if (on == value) return;
            on = value;
            if (toggleGroup != null && toggleGroup.isActiveAndEnabled && IsActive() && (on || !toggleGroup.AnyTogglesOn() && !toggleGroup.allowSwitchOff))
            { on = true; toggleGroup.NotifyToggleOn(this, sendCallback); }
            if (sendCallback) onValueChanged?.Invoke(on);
        }

        private void InternalToggle() { if (IsActive() && IsInteractable()) isOn = !isOn; }
        public virtual void OnPointerClick(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) InternalToggle(); }
        public virtual void OnSubmit(BaseEventData eventData) => InternalToggle();
    }

    public partial class ToggleGroup : UIBehaviour
    {
        internal readonly List<Toggle> toggles = new();
        public ToggleGroup() { }
        public ToggleGroup(IntPtr pointer) : base(pointer) { }
        public bool allowSwitchOff { get; set; }
        public void RegisterToggle(Toggle toggle) { if (!toggles.Contains(toggle)) toggles.Add(toggle); }
        public void UnregisterToggle(Toggle toggle) => toggles.Remove(toggle);
        public void NotifyToggleOn(Toggle toggle) => NotifyToggleOn(toggle, true);
        public void NotifyToggleOn(Toggle toggle, bool sendCallback)
        {
            foreach (var t in toggles.ToArray())
                if (t != toggle) { if (sendCallback) t.isOn = false; else t.SetIsOnWithoutNotify(false); }
        }
        public bool AnyTogglesOn() => toggles.Any(t => t.isOn);
        public IEnumerable<Toggle> ActiveToggles() => toggles.Where(t => t.isOn).ToArray();
        public void SetAllTogglesOff(bool sendCallback = true)
        {
            var old = allowSwitchOff; allowSwitchOff = true;
            foreach (var t in toggles.ToArray()) { if (sendCallback) t.isOn = false; else t.SetIsOnWithoutNotify(false); }
            allowSwitchOff = old;
        }
    }

    public partial class Slider : Selectable
    {
        public partial class SliderEvent : UnityEvent<float> { }
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        private float current, min, max = 1f;
        private bool whole;
        public Slider() { }
        public Slider(IntPtr pointer) : base(pointer) { }

        public SliderEvent onValueChanged { get; set; } = new();
        public RectTransform fillRect { get; set; }
        public RectTransform handleRect { get; set; }
        public Direction direction { get; set; }
        public float minValue { get => min; set { min = value; Set(current, true); } }
        public float maxValue { get => max; set { max = value; Set(current, true); } }
        public bool wholeNumbers { get => whole; set { whole = value; Set(current, true); } }
        public virtual float value { get => whole ? Mathf.Round(current) : current; set => Set(value, true); }
        public float normalizedValue { get => Mathf.Approximately(min, max) ? 0f : Mathf.InverseLerp(min, max, value); set => this.value = Mathf.Lerp(min, max, value); }
        public virtual void SetValueWithoutNotify(float input) => Set(input, false);

        protected virtual void Set(float input, bool sendCallback)
        {
            var next = Mathf.Clamp(input, min, max);
            if (whole) next = Mathf.Round(next);
            if (current == next) return;
            current = next;
            if (sendCallback) onValueChanged?.Invoke(next);
        }

        private float StepSize => whole ? 1f : (max - min) * 0.1f;

        /// <summary>Left/right (for a horizontal slider) step the value; other directions navigate.</summary>
        public override void OnMove(AxisEventData eventData)
        {
            if (!IsActive() || !IsInteractable()) { base.OnMove(eventData); return; }
            var horizontal = direction is Direction.LeftToRight or Direction.RightToLeft;
            var sign = direction is Direction.RightToLeft or Direction.TopToBottom ? -1f : 1f;
            switch (eventData.moveDir)
            {
                case MoveDirection.Left when horizontal && FindSelectableOnLeft() == null: Set(value - sign * StepSize, true); break;
                case MoveDirection.Right when horizontal && FindSelectableOnRight() == null: Set(value + sign * StepSize, true); break;
                case MoveDirection.Up when !horizontal && FindSelectableOnUp() == null: Set(value + sign * StepSize, true); break;
                case MoveDirection.Down when !horizontal && FindSelectableOnDown() == null: Set(value - sign * StepSize, true); break;
                default: base.OnMove(eventData); break;
            }
        }
    }

    public partial class Scrollbar : Selectable
    {
        public partial class ScrollEvent : UnityEvent<float> { }
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        private float current;
        public Scrollbar() { }
        public Scrollbar(IntPtr pointer) : base(pointer) { }
        public ScrollEvent onValueChanged { get; set; } = new();
        public RectTransform handleRect { get; set; }
        public Direction direction { get; set; }
        public float size { get; set; } = 0.2f;
        public int numberOfSteps { get; set; }
        public float value { get => current; set => Set(value, true); }
        public virtual void SetValueWithoutNotify(float input) => Set(input, false);
        private void Set(float input, bool sendCallback)
        {
            var next = Mathf.Clamp01(input);
            if (numberOfSteps > 1) next = Mathf.Round(next * (numberOfSteps - 1)) / (numberOfSteps - 1);
            if (current == next) return;
            current = next;
            if (sendCallback) onValueChanged?.Invoke(next);
        }
    }

    public partial class ScrollRect : UIBehaviour
    {
        public partial class ScrollRectEvent : UnityEvent<Vector2> { }
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport }
        public ScrollRect() { }
        public ScrollRect(IntPtr pointer) : base(pointer) { }

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float elasticity { get; set; } = 0.1f;
        public bool inertia { get; set; } = true;
        public float decelerationRate { get; set; } = 0.135f;
        public float scrollSensitivity { get; set; } = 1f;
        public Scrollbar horizontalScrollbar { get; set; }
        public Scrollbar verticalScrollbar { get; set; }
        public ScrollbarVisibility horizontalScrollbarVisibility { get; set; }
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }
        public Vector2 velocity { get; set; }
        public ScrollRectEvent onValueChanged { get; set; } = new();
        public void StopMovement() => velocity = Vector2.zero;

        private RectTransform View => viewport != null ? viewport : transform as RectTransform;
        private float Hidden(int axis) => content == null || View == null ? 0f : content.rect.size[axis] - View.rect.size[axis];

        /// <summary>1 at the top of the content, 0 at its bottom (the content scrolls up by its anchored y).</summary>
        public float verticalNormalizedPosition
        {
            get { var h = Hidden(1); return h <= 0f ? 1f : Mathf.Clamp01(1f - content.anchoredPosition.y / h); }
            set => SetNormalized(1, value);
        }
        /// <summary>0 at the left of the content, 1 at its right.</summary>
        public float horizontalNormalizedPosition
        {
            get { var h = Hidden(0); return h <= 0f ? 0f : Mathf.Clamp01(-content.anchoredPosition.x / h); }
            set => SetNormalized(0, value);
        }
        public Vector2 normalizedPosition
        {
            get => new(horizontalNormalizedPosition, verticalNormalizedPosition);
            set { SetNormalized(0, value.x); SetNormalized(1, value.y); }
        }

        private void SetNormalized(int axis, float value)
        {
            if (content == null) return;
            var h = Math.Max(0f, Hidden(axis));
            var p = content.anchoredPosition;
            p[axis] = axis == 1 ? (1f - value) * h : -value * h;
            if (p == content.anchoredPosition) return;
            content.anchoredPosition = p;
            onValueChanged?.Invoke(normalizedPosition);
        }
    }
}
