// Stand-in for DOTween's DG.Tweening.Ease, the fade curve of the game's UISubPanel (used by ModsMenu).
namespace DG.Tweening
{
    public enum Ease { Unset, Linear, OutQuad, InOutQuad }
}
