// Stand-in for UnityEngine's HumanBodyBones and Gradient, used by the greenhouse workers (HaulPresentation's
// carried prop, HaulerStaffWidgets' happiness face colour).
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum HumanBodyBones { Hips = 0, LeftHand = 17, RightHand = 18 }

    /// <summary>Colour keys over 0..1; Evaluate blends the two keys around the time.</summary>
    public partial class Gradient
    {
        public List<(float Time, Color Color)> Keys = new();
        public Color Evaluate(float time)
        {
            var keys = Keys.OrderBy(k => k.Time).ToList();
            if (keys.Count == 0) return Color.white;
            if (time <= keys[0].Time) return keys[0].Color;
            for (var i = 1; i < keys.Count; i++)
                if (time <= keys[i].Time) return Color.Lerp(keys[i - 1].Color, keys[i].Color, (time - keys[i - 1].Time) / Mathf.Max(1e-6f, keys[i].Time - keys[i - 1].Time));
            return keys[^1].Color;
        }
    }
}
