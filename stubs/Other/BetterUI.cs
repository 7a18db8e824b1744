// Stand-in for BetterUI's TheraBytes.BetterUi.BetterToggle (the game's settings toggles), used by ModsMenu.
using UnityEngine.UI;

namespace TheraBytes.BetterUi
{
    public partial class BetterToggle : Toggle
    {
        // Plays the toggle's visual transitions; the stand-in draws nothing.
        public void ValueChanged(bool on, bool immediate) { }
    }
}
