// Stand-in for the game's venue Staff tab UI (Nivalis.Locale.UI.VenueStaffOverviewTab, VenueStaffListItem), its localized
// labels (Nivalis.Localization), gamepad scroll routing (Nivalis.UIScrollViewHandler, IScrollRectsProvider) and the
// navigation lock of UnityEngine.UI.ManualUINavigation, used by the ADVANCED MANAGER window (ManagerMenu) and hauling.
using System;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using IL = Il2CppSystem.Collections.Generic;

namespace Nivalis
{
    /// <summary>Something with scroll views for gamepad scrolling (a window).</summary>
    [Il2CppInterface]
    public partial class IScrollRectsProvider : Il2CppSystem.Object
    {
        public IScrollRectsProvider(IntPtr pointer) : base(pointer) { }
    }

    /// <summary>Scrolls the focused window's scroll views; caches each window's list.</summary>
    public partial class UIScrollViewHandler : MonoBehaviour
    {
        public IL.Dictionary<IScrollRectsProvider, IL.List<ScrollRect>> _scrollRectCache = new();
        public IScrollRectsProvider _focusedWindow;
        public IL.List<ScrollRect> _focusedScrollRects;

        public IL.List<ScrollRect> GetScrollRects(IScrollRectsProvider provider)
        {
            var results = new IL.List<ScrollRect>();
            (Il2CppObjectBase.FromPointer(provider.Pointer) as UIWindow)?.GetScrollRects(results);
            return results;
        }
    }
}

namespace Nivalis.Localization
{
    /// <summary>Writes a localized text into its label.</summary>
    public partial class LocalizedStaticUILabel : MonoBehaviour { }
}

namespace Nivalis.Locale.UI
{
    /// <summary>A venue's Staff tab: staff rows, the hire button and the working-hours heading.</summary>
    public partial class VenueStaffOverviewTab : UISubPanel
    {
        public Venue _forVenue;
        public UIWindow _window;
        public Button hireButton;
        public TextMeshProUGUI workingHoursText;

        // The rows are the tab's VenueStaffListItem children, set up by the host; nothing to rebuild here.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RefreshStaffList() { }
        /// <summary>Whether Back may close the tab.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanClose() => true;
    }

    public partial class VenueStaffListItem : MonoBehaviour
    {
        public GhostSystem.Ai.Person _person;
        public Toggle toggleCook, toggleServe, toggleClean, toggleManage;
    }
}

namespace Nivalis.GhostSystem.Ai
{
    public partial class Person : ScriptableObject
    {
        public string DisplayedName = "";
    }
}

namespace UnityEngine.UI
{
    /// <summary>A value with an on/off switch.</summary>
    public partial struct Optional<T>
    {
        public T Value;
        public bool Enabled;
        public Optional(T value, bool enabled) { Value = value; Enabled = enabled; }
    }

    public partial class ManualUINavigation
    {
        public Selectable _selectable;
        public Il2CppSystem.Action OnNavigationMove;
        public Optional<Selectable> lockSelectOnUp, lockSelectOnDown, lockSelectOnLeft, lockSelectOnRight;
        public Navigation _autoNavigation;
        public bool searchSelectableOnUp, searchSelectableOnDown, searchSelectableOnLeft, searchSelectableOnRight;
    }
}
