// Stand-in for the Hx Volumetric Lighting asset's HxVolumetricLight (global namespace), as used by ProjectorPatch
// in src/Plugin.cs. A projector light's shape comes from its Projector; UpdatePosition rebuilds (remembers the
// shape it was built for) when told it is the first update.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class HxVolumetricLight : MonoBehaviour
{
    public HxVolumetricLight() { }
    public HxVolumetricLight(IntPtr pointer) : base(pointer) { }
    public Projector myProjector;
    public Transform myTransform;
    public bool matrixReconstruct;
    public float LastRange, LastSpotAngle, LastAspect, LastOrthoSize;
    public bool LastOrtho;
    public LightType lastType;

    public LightType GetLightType() => myProjector != null ? LightType.Rectangle : LightType.Point;
    public float LightRange() => myProjector != null ? myProjector.farClipPlane : 0f;
    public float LightSpotAngle() => myProjector != null ? myProjector.fieldOfView : 0f;
    public float GetAspect() => myProjector != null ? myProjector.aspectRatio : 1f;
    public float GetOrthoSize() => myProjector != null ? myProjector.orthographicSize : 0f;
    public bool GetOrtho() => myProjector != null && myProjector.orthographic;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePosition(bool first)
    {
        if (!first) return;
        LastRange = LightRange(); LastSpotAngle = LightSpotAngle(); LastAspect = GetAspect();
        LastOrthoSize = GetOrthoSize(); LastOrtho = GetOrtho(); lastType = GetLightType();
        matrixReconstruct = false;
        if (myTransform != null) myTransform.hasChanged = false;
    }
}
