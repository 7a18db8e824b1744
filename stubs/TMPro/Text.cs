// Stand-in for TextMeshPro (Unity.TextMeshPro): TMP_Text, TextMeshProUGUI, TMP_InputField, TMP_FontAsset and the
// text enums. Text only holds its settings (nothing is drawn); its preferred size is estimated from the font size.
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, TopJustified = 264, Left = 513, Center = 514, Right = 516, Justified = 520,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, BaselineLeft = 2049, Baseline = 2050, BaselineRight = 2052,
        MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100, CaplineLeft = 8193, Capline = 8194, CaplineRight = 8196,
    }
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }
    [Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64 }

    public partial class TMP_FontAsset : ScriptableObject
    {
        public TMP_FontAsset() { }
        public TMP_FontAsset(IntPtr pointer) : base(pointer) { }
        public Material material { get; set; }
    }

    public partial class TMP_SpriteAsset : ScriptableObject
    {
        public TMP_SpriteAsset() { }
        public TMP_SpriteAsset(IntPtr pointer) : base(pointer) { }
    }

    public abstract partial class TMP_Text : MaskableGraphic
    {
        private string value = "";
        public TMP_Text() { }
        public TMP_Text(IntPtr pointer) : base(pointer) { }

        public virtual string text { get => value; set => this.value = value ?? ""; }
        public void SetText(string sourceText) => text = sourceText;
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public TMP_SpriteAsset spriteAsset { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public bool enableWordWrapping { get; set; } = true;
        public TextOverflowModes overflowMode { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public FontStyles fontStyle { get; set; }
        public bool richText { get; set; } = true;
        public Vector4 margin { get; set; }
        public float characterSpacing { get; set; }
        public float lineSpacing { get; set; }
        public void ForceMeshUpdate() { }

        /// <summary>An estimate: half the font size per character of the longest line, 1.2 font sizes per line.</summary>
        public float preferredWidth => (value.Split('\n').Max(l => l.Length)) * fontSize * 0.5f + margin.x + margin.z;
        public float preferredHeight => value.Split('\n').Length * fontSize * 1.2f + margin.y + margin.w;
    }

    public partial class TextMeshProUGUI : TMP_Text
    {
        public TextMeshProUGUI() { }
        public TextMeshProUGUI(IntPtr pointer) : base(pointer) { }
    }

    public partial class TMP_InputField : Selectable, ISubmitHandler
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
        public enum CharacterValidation { None, Digit, Integer, Decimal, Alphanumeric, Name, Regex, EmailAddress, CustomValidator }
        public partial class OnChangeEvent : UnityEvent<string> { }
        public partial class SubmitEvent : UnityEvent<string> { }
        public partial class SelectionEvent : UnityEvent<string> { }

        private string value = "";
        public TMP_InputField() { }
        public TMP_InputField(IntPtr pointer) : base(pointer) { }

        public OnChangeEvent onValueChanged { get; set; } = new();
        public SubmitEvent onEndEdit { get; set; } = new();
        public SubmitEvent onSubmit { get; set; } = new();
        public SelectionEvent onSelect { get; set; } = new();
        public SelectionEvent onDeselect { get; set; } = new();
        public TMP_Text textComponent { get; set; }
        public RectTransform textViewport { get; set; }
        public Graphic placeholder { get; set; }
        public ContentType contentType { get; set; }
        public LineType lineType { get; set; }
        public CharacterValidation characterValidation { get; set; }
        public int characterLimit { get; set; }
        public bool readOnly { get; set; }
        public bool customCaretColor { get; set; }
        public Color caretColor { get; set; } = new(50f / 255f, 50f / 255f, 50f / 255f, 1f);
        public Color selectionColor { get; set; } = new(168f / 255f, 206f / 255f, 1f, 192f / 255f);
        public bool isFocused { get; private set; }

        public string text { get => value; set => Set(value, true); }
        public void SetTextWithoutNotify(string input) => Set(input, false);
        private void Set(string input, bool sendCallback)
        {
            input ??= "";
            if (characterLimit > 0 && input.Length > characterLimit) input = input.Substring(0, characterLimit);
            if (value == input) return;
            value = input;
            if (textComponent != null) textComponent.text = input;
            if (sendCallback) onValueChanged?.Invoke(input);
        }

        public void ActivateInputField() { if (IsActive() && IsInteractable() && !isFocused) { isFocused = true; } }
        /// <summary>Ends editing: the field loses focus and reports onEndEdit.</summary>
        public void DeactivateInputField(bool clearSelection = false)
        {
            if (!isFocused) return;
            isFocused = false;
            onEndEdit?.Invoke(value);
        }
        public override void OnSelect(BaseEventData eventData) { base.OnSelect(eventData); onSelect?.Invoke(value); ActivateInputField(); }
        public override void OnDeselect(BaseEventData eventData) { DeactivateInputField(); onDeselect?.Invoke(value); base.OnDeselect(eventData); }
        public virtual void OnSubmit(BaseEventData eventData)
        {
            if (!IsActive() || !IsInteractable()) return;
            if (!isFocused) { ActivateInputField(); return; }
            onSubmit?.Invoke(value);
            DeactivateInputField();
        }
    }

    public partial class TMP_Dropdown : Selectable
    {
        public partial class DropdownEvent : UnityEvent<int> { }
        public partial class OptionData
        {
            public OptionData() { }
            public OptionData(string text) { this.text = text; }
            public string text { get; set; }
            public Sprite image { get; set; }
        }
        private int current;
        public TMP_Dropdown() { }
        public TMP_Dropdown(IntPtr pointer) : base(pointer) { }
        public DropdownEvent onValueChanged { get; set; } = new();
        public System.Collections.Generic.List<OptionData> options { get; set; } = new();
        public TMP_Text captionText { get; set; }
        public int value { get => current; set => Set(value, true); }
        public void SetValueWithoutNotify(int input) => Set(input, false);
        public void AddOptions(System.Collections.Generic.List<string> texts) { foreach (var t in texts) options.Add(new OptionData(t)); }
        public void ClearOptions() { options.Clear(); current = 0; }
        public void RefreshShownValue() { if (captionText != null) captionText.text = options.Count > 0 ? options[Mathf.Clamp(current, 0, options.Count - 1)].text : ""; }
        private void Set(int input, bool sendCallback)
        {
            var next = options.Count == 0 ? 0 : Mathf.Clamp(input, 0, options.Count - 1);
            if (current == next) return;
            current = next; RefreshShownValue();
            if (sendCallback) onValueChanged?.Invoke(next);
        }
    }
}
