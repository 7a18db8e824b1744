// Stand-in for the game's min/max range slider (Nivalis.UI.MinMaxSlider) that the greenhouse STAFF tab
// (HaulerStaffWidgets) clones from the restaurant staff list for a worker's shift.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

namespace Nivalis.UI.MinMaxSlider
{
    /// <summary>Two handles on one track; the value is (min, max), each 0..1.</summary>
    public partial class MinMaxSlider : MonoBehaviour
    {
        public Selectable handleLeft, handleRight;
        public Il2CppSystem.Action<Vector2> OnValueChanged;
        public Vector2 Value { get; private set; }
        public void SetValueWithoutNotify(Vector2 value) => Value = value;
        /// <summary>The player drags a handle: the value changes and OnValueChanged is told.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetValue(Vector2 value) { Value = value; OnValueChanged?.Invoke(value); }
    }
}

namespace Nivalis.Locale.UI
{
    /// <summary>A candidate card of the restaurant's hiring screen.</summary>
    public partial class HireStaffListItem : MonoBehaviour
    {
        public Image profileImage;
        public TMPro.TextMeshProUGUI nameText, wageText, workingHoursText;
        public Toggle hireButton;
        public TMPro.TextMeshProUGUI[] skillListLabels = System.Array.Empty<TMPro.TextMeshProUGUI>();
    }

    /// <summary>The members of a restaurant staff row that the greenhouse worker rows reuse.</summary>
    public partial class VenueStaffListItem
    {
        public TMPro.TextMeshProUGUI nameText, wageText, workingTimeText, unlockPanelText;
        public Button hireButton, fireButton, wagePlusButton, wageMinusButton;
        public global::Nivalis.UI.MinMaxSlider.MinMaxSlider timeSlotSlider;
        public Slider happinessSlider;
        public Image happinessDisplay;
        public Gradient happinessColorGradient;
        public Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Sprite> happinessIcons = new(0);
        public GameObject workersPanelParent, unlockPanelParent, visitTextParent;
    }
}

namespace Nivalis
{
    public partial class WindowToggleController
    {
        public UISubPanel _currentlyShownPanel;
        public int _currentlyOnToggle = -1;
    }
}
