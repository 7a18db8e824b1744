// Stand-in for the game's day/night lighting (Nivalis.DayNightCycle: LightCycleManager and the settings, weather,
// sun and sky objects it refreshes from), its camera rain effect (Nivalis.CameraRainEffect) and the HUD journal
// (Nivalis.UI.ActiveJournalEntriesUi), used by LightingPatches, RainQualityPatch and BusinessReminders.
// The lighting inputs LightingPatches snapshots live in each object's native block at the offsets it reads
// (manager [24,168), scene overrides [24,153), settings [24,192), volumetric [16,52), fog and rain [16,56),
// weather [48,80)); the clock (currentTime, currentTimeRemapped) is managed.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using IL = Il2CppSystem.Collections.Generic;

namespace Nivalis.DayNightCycle
{
    public partial class LightCycleManager : MonoBehaviour
    {
        public static bool APPLY_FIXES;
        protected override int NativeSize => 176;
        public bool inTransition;
        public float currentTime, currentTimeRemapped;
        public SunLight sunLightComponent;
        public TimeOfDayController otherTimeOfDayController;
        public IL.List<GameObject> LightObjects = new();
        public LightCycleSceneOverrides sceneOverrides;
        public LightCycleSettings currentLightCycleSettings;
        public WeatherManager weatherManager;

        // Applies the lighting of the current time: sun, probes and the secondary sky.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateLightingInternal(bool updateProbesIntensity, bool reuseUnchanged)
        {
            if (sunLightComponent != null) sunLightComponent.UpdateLight(updateProbesIntensity);
            if (otherTimeOfDayController == null) return;
            otherTimeOfDayController.m_SkyTime = Math.Abs(currentTimeRemapped);
            otherTimeOfDayController.UpdateSkyForCurrentTime();
        }

        [MethodImpl(MethodImplOptions.NoInlining)] public void OnDestroy() { }
    }

    public partial class LightCycleSceneOverrides : ScriptableObject { protected override int NativeSize => 160; }

    public partial class LightCycleSettings : ScriptableObject
    {
        protected override int NativeSize => 192;
        public VolumetricSettings volumetricSettings = new();
        public FogSettings fogSettings = new();
        public RainSettings rainSettings = new();
    }

    public partial class VolumetricSettings : Il2CppSystem.Object { protected override int NativeSize => 56; }
    public partial class FogSettings : Il2CppSystem.Object { protected override int NativeSize => 56; }
    public partial class RainSettings : Il2CppSystem.Object { protected override int NativeSize => 56; }
    public partial class WeatherManager : MonoBehaviour { protected override int NativeSize => 80; }

    public partial class SunLight : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public void UpdateLight(bool updateIntensity) { }
    }

    public partial class TimeOfDayController : MonoBehaviour
    {
        public float m_SkyTime;
        [MethodImpl(MethodImplOptions.NoInlining)] public void UpdateSkyForCurrentTime() { }
    }
}

namespace Nivalis
{
    public partial class CameraRainEffect : MonoBehaviour
    {
        public partial class ScreenSettings : Il2CppSystem.Object { public float curOnScreenAmount; }
        public float globalScreenAmount, curSplashTime;
        public ScreenSettings rainSettings = new(), showerSettings = new();
        public bool InShower;
        public bool useSecondPass = true;

        // The rain distortion: a full-resolution pass, then (with useSecondPass) a soft blur pass.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnRenderImage(RenderTexture src, RenderTexture dest)
        {
            Graphics.Blit(src, dest);
            if (useSecondPass) Graphics.Blit(dest, dest);
        }
    }
}

namespace Nivalis.UI
{
    public partial class ActiveJournalEntriesUi : MonoBehaviour
    {
        public bool IsVisible { get; set; }
        public CanvasGroup entriesGroup;
        public QuestListUi questList, venueQuestList;
        public RectTransform entryParent;
        [MethodImpl(MethodImplOptions.NoInlining)] public void Refresh() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void ShowAnimated() { IsVisible = true; if (entriesGroup != null) entriesGroup.alpha = 1f; }
        [MethodImpl(MethodImplOptions.NoInlining)] public void OnDestroy() { }
    }

    // A HUD list of quest rows; the first DisplayedCount rows show entries.
    public partial class QuestListUi : MonoBehaviour
    {
        public readonly List<QuestListItem> Displayed = [];
        public int DisplayedCount => Displayed.Count;
        public QuestListItem GetItem(int index) => Displayed[index];
    }

    public partial class QuestListItem : MonoBehaviour
    {
        public GameObject GameObject => gameObject;
    }
}
