// Stand-in for UnityEngine's LightType, Projector and AudioSource, as used by src/Plugin.cs (ProjectorPatch)
// and src/AvaVoice.cs.
using System;

namespace UnityEngine
{
    public enum LightType { Spot = 0, Directional = 1, Point = 2, Rectangle = 3, Disc = 4 }

    public partial class Projector : Behaviour
    {
        public Projector() { }
        public Projector(IntPtr pointer) : base(pointer) { }
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 10f;
        public float aspectRatio { get; set; } = 1f;
        public float fieldOfView { get; set; } = 60f;
        public float farClipPlane { get; set; } = 100f;
    }

    public partial class AudioSource : Behaviour
    {
        public AudioSource() { }
        public AudioSource(IntPtr pointer) : base(pointer) { }
        public bool mute { get; set; }
    }
}
