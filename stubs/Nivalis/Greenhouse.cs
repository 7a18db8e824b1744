// Stand-in for the game's greenhouse, clock and greenhouse-console types (Nivalis, Nivalis.UI.Greenhouse) used by the
// greenhouse workers: GreenhouseAreaGhost/GreenhouseModuleGhost (beds, climate), GreenhouseArea, GreenhouseManager,
// Property, TimeOfDayManager (game clock) and GreenhouseConsoleUI (the console the STAFF tab is added to).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Nivalis.GhostSystem;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Nivalis
{
    /// <summary>Something the player can own (a greenhouse's plot).</summary>
    public partial class Property : Il2CppSystem.Object
    {
        public string Guid = System.Guid.NewGuid().ToString("N");
    }

    public partial class GreenhouseAreaGhost : AreaGhost
    {
        // The plot a placed greenhouse stands on is scene data: it stays with the ghost's id across save and load.
        private static readonly Dictionary<string, Property> plots = new();
        public Property Property { get => plots.TryGetValue(Id, out var plot) ? plot : plots[Id] = new Property(); set => plots[Id] = value; }
        public Il2CppSystem.Collections.Generic.List<GhostReference<GreenhouseModuleGhost>> Modules = new();
        public float Temperature { get; set; }
        public float Humidity { get; set; }
        /// <summary>Units a ripe bed yields when harvested.</summary>
        public int CalculateYield(GreenhouseModuleGhost module) => module.Yield;
    }

    public partial class GreenhouseModuleGhost : Ghost
    {
        public InventorySystem.ItemType PlantType;
        public bool Planted => PlantType != null;
        public bool ReadyForHarvest { get; set; }
        public int Yield = 1;
    }

    /// <summary>The loaded view of a greenhouse (its static view: the AI spots of the building).</summary>
    public partial class GreenhouseArea : StaticGhostViewBase
    {
        public GreenhouseAreaGhost MyGhost;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnDisable() { }
    }

    /// <summary>The loaded view of a greenhouse bed, with the AI spots gardeners work at.</summary>
    public partial class GreenhouseModuleView : MonoBehaviour, IGhostView
    {
        public Il2CppSystem.Collections.Generic.List<GhostSystem.Ai.AISpot> _spots;
        public Il2CppSystem.Collections.Generic.List<GreenhouseSnapPoint> snapPoints = new();
        public void RegisterSpotsInternal() => _spots = new(GetComponentsInChildren<GhostSystem.Ai.AISpot>(true));
    }

    /// <summary>A place beside a bed where someone tending it stands.</summary>
    public partial class GreenhouseSnapPoint : MonoBehaviour
    {
        public Transform Location;
    }

    public partial class GreenhouseManager : Singleton<GreenhouseManager>
    {
        public bool conditionsSetupUnlocked;
        public bool IsConditionsSetupUnlocked() => conditionsSetupUnlocked;
    }

    /// <summary>The game clock: total game seconds since the start of day 0; AddTime advances it.</summary>
    public partial class TimeOfDayManager : Singleton<TimeOfDayManager>
    {
        private static double total;
        public static long TotalGameSeconds => (long)total;
        public static int GameplayGameDay => (int)(TotalGameSeconds / 86400);
        public static float ClockHourFloat => (float)(total % 86400 / 3600);
        public bool IsPaused { get; set; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddTime(float seconds) { if (seconds > 0) total += seconds; }
    }
}

namespace Nivalis.UI.Greenhouse
{
    /// <summary>The greenhouse console window: tabs (modulesToggle first), its greenhouse and the player's money.</summary>
    public partial class GreenhouseConsoleUI : Nivalis.UIWindow
    {
        public GreenhouseAreaGhost _greenhouse;
        public Toggle modulesToggle;
        public TextMeshProUGUI moneyDisplay;

        // Opening or showing the console starts on its first tab.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Open() { gameObject.SetActive(true); IsVisible = true; GetComponentInChildren<WindowToggleController>(true)?.SwitchToPanel(0); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Close() { IsVisible = false; gameObject.SetActive(false); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Hide() { IsVisible = false; gameObject.SetActive(false); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Show() { gameObject.SetActive(true); IsVisible = true; GetComponentInChildren<WindowToggleController>(true)?.SwitchToPanel(0); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnDestroy() { }
    }
}

namespace Nivalis.Player
{
    public partial class PlayerData
    {
        public System.Collections.Generic.List<Property> OwnedProperties = new();
        public bool IsOwningProperty(Property property) => property != null && OwnedProperties.Contains(property);
    }

    public partial class PlayerInventory
    {
        /// <summary>The backpack.</summary>
        public InventorySystem.ItemContainer Items = new(false, false, InventorySystem.ItemContainerRestriction.AllowAll()) { NormalCapacity = 40 };
    }
}

namespace Nivalis
{
    public partial class GameSceneManager
    {
        /// <summary>Starts a new game: gameplay begins.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartGame() { IsGame = true; IsGameplayInitialized = true; }
    }
}
