// Stand-in for the game's save system and the types around it used by the quick saves, load admission and
// prepared-save recovery (QuickSaves, QuickSaveInput, QuickSaveLabels, LoadAdmission, LoadPreflight, SaveRecovery,
// ShoppingNotifications) and shared with manager and hauling: SerializationManager (Save writes and Load reads
// <persistentDataPath>/<slot>.sav), SaveReader, SavedObject, the scene/loading state, NotificationManager, the
// player input manager and its binding save, the Save/Load/main-menu screens, localisation objects, the Controls page.
// A slot file holds: a header, the game clock, the people packet (PersonDataManagerSave) and one record per ghost
// (id, prefab = the ghost's type, payload length, payload).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Nivalis.GhostSystem;
using Nivalis.GhostSystem.Ai;
using Nivalis.UI.Concrete;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using IL = Il2CppSystem.Collections.Generic;

namespace Nivalis
{
    /// <summary>A switch several systems can hold (e.g. "prevent saving").</summary>
    public partial class BoolLock : Il2CppSystem.Object
    {
        public bool Value { get; set; }
    }

    public partial class GameSceneManager : Singleton<GameSceneManager>
    {
        public bool IsGame { get; set; }
        public bool IsGameplayInitialized { get; set; }
        public bool IsLoading { get; set; }
        public static bool IsUnloadingGameplay { get; set; }
    }

    public partial class ManagersBootstrap : Singleton<ManagersBootstrap>
    {
        public bool IsLoadingSaveFile { get; set; }
    }

    public partial class NotificationManager : Singleton<NotificationManager>
    {
        public static BoolLock PauseDisplayedNotifications = new();
        /// <summary>The notifications shown so far: title (or notification id) and text.</summary>
        public readonly List<(string Title, string Text)> Shown = new();
        public bool CanShowNotification { get; set; } = true;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ShowMessage(string notificationId, UnityEngine.Object target, Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStringArray parameters) =>
            Shown.Add((notificationId, parameters == null ? "" : string.Join(" ", parameters)));

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CreateMessage(string title, string text, Sprite icon = null) => Shown.Add((title, text));

        public void OnDestroy() => OnDestroyInternal();
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnDestroyInternal() => Shown.Clear();
    }

    /// <summary>A save packet of one system.</summary>
    public partial class ISavePacket : Il2CppSystem.Object { }

    public partial class SaveStreamReader : Il2CppSystem.Object
    {
        public BinaryReader reader;
    }

    /// <summary>Reads a slot file; _objectStack holds the id and end offset of each record being read.</summary>
    public partial class SaveReader : Il2CppSystem.Object
    {
        public SaveStreamReader Reader;
        public Stack<Il2CppSystem.ValueTuple<string, long>> _objectStack = new();
        public SaveReader(Stream stream) { Reader = new SaveStreamReader { reader = new BinaryReader(stream) }; }
    }

    public partial class SavedTransform : Il2CppSystem.Object { }

    /// <summary>A saved world object: its prefab, its id and its saved values (0: its placement).</summary>
    public partial class SavedObject : Il2CppSystem.Object
    {
        public string guid = "", prefabGuid = "";
        public bool isRuntimeInstantiated;
        public List<Il2CppSystem.Object> values = new();
        public Il2CppSystem.Object FindValue(int index) => index >= 0 && index < values.Count ? values[index] : null;
        /// <summary>Reads the object's record: guid, prefab, runtime flag, whether it has a placement.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Load(SaveReader reader)
        {
            var r = reader.Reader.reader;
            guid = r.ReadString(); prefabGuid = r.ReadString(); isRuntimeInstantiated = r.ReadBoolean();
            values.Clear(); if (r.ReadBoolean()) values.Add(new SavedTransform());
        }
    }

    public partial class SerializationManager : Singleton<SerializationManager>
    {
        private const string Header = "NivalisSave";
        public bool IsInitializing { get; set; }

        private static string PathOf(string saveName) => Path.Combine(Application.persistentDataPath, saveName + ".sav");
        public bool DoesSaveExist(string saveName) => File.Exists(PathOf(saveName));

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Save(string saveName, bool isAutoSave)
        {
            Directory.CreateDirectory(Application.persistentDataPath);
            var path = PathOf(saveName);
            using (var w = new BinaryWriter(File.Create(path + ".tmp")))
            {
                w.Write(Header); w.Write(1);
                w.Write(TimeOfDayManager.TotalGameSeconds);
                PersonDataManagerSave.Create(Singleton<PersonDataManager>.Instance).Write(w);
                var ghosts = GhostManager.InstanceExist() ? GhostManager.Instance.Ghosts.ToArray() : Array.Empty<Ghost>();
                w.Write(ghosts.Length);
                foreach (var ghost in ghosts)
                {
                    var payload = new MemoryStream();
                    ghost.WritePayload(new BinaryWriter(payload));
                    w.Write(ghost.Id); w.Write(ghost.GetType().FullName!); w.Write(payload.Length); w.Write(payload.ToArray());
                }
            }
            File.Move(path + ".tmp", path, true);
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Load(string saveName)
        {
            var routine = LoadRoutine(saveName);
            while (routine != null && routine.MoveNext()) { }
        }

        /// <summary>Replaces the world with the slot's: clock, people and ghosts; then gameplay is initialized.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public IEnumerator LoadRoutine(string saveName)
        {
            IsInitializing = true;
            var scene = Singleton<GameSceneManager>.Instance;
            var bootstrap = Singleton<ManagersBootstrap>.Instance;
            if (scene != null) { scene.IsLoading = true; scene.IsGameplayInitialized = false; }
            if (bootstrap != null) bootstrap.IsLoadingSaveFile = true;
            try
            {
                using var stream = File.OpenRead(PathOf(saveName));
                var reader = new SaveReader(stream);
                var r = reader.Reader.reader;
                if (r.ReadString() != Header || r.ReadInt32() != 1) throw new InvalidDataException("Not a save file: " + saveName);
                long clock = r.ReadInt64();
                var people = new PersonDataManagerSave();
                people.Load(reader);
                var manager = GhostManager.Instance;
                if (manager != null) { manager.Ghosts.Clear(); manager._ghostsDictionary.Clear(); manager._agentGhosts.Clear(); }
                for (int i = r.ReadInt32(); i > 0; i--)
                {
                    string id = r.ReadString(), prefab = r.ReadString();
                    long end = r.ReadInt64() + stream.Position;
                    reader._objectStack.Push(new(id, end));
                    Ghost.Load(reader, id, ref prefab);
                    reader._objectStack.Pop();
                    if (stream.Position != end) throw new InvalidDataException("Save record length mismatch: " + id);
                }
                manager?.FlushGhostOperationQueues();
                TimeOfDayManager.SetTotalGameSeconds(clock);
                Singleton<PersonDataManager>.Instance?.InitializeProviderData();
                Singleton<PersonDataManager>.Instance?.Apply(people);
                Singleton<PersonDataManager>.Instance?.InitializeInternal();
                if (scene != null) { scene.IsGame = true; scene.IsGameplayInitialized = true; }
            }
            finally
            {
                IsInitializing = false;
                if (scene != null) scene.IsLoading = false;
                if (bootstrap != null) bootstrap.IsLoadingSaveFile = false;
            }
            yield break;
        }
    }

    public partial class TimeOfDayManager
    {
        internal static void SetTotalGameSeconds(long seconds) => total = seconds;
    }

    public partial class PlayerCharacterController
    {
        public bool CanMove { get; set; } = true;
    }

    public partial class PlayerInputManagerSave : ISavePacket
    {
        public string BindingJsonString = "";
    }

    /// <summary>The game's generated input class: its action asset (a Gameplay map, keyboard/mouse and gamepad schemes).</summary>
    public partial class GameInput : Il2CppSystem.Object
    {
        public InputActionAsset asset = ScriptableObject.CreateInstance<InputActionAsset>();
        public GameInput()
        {
            var gameplay = new InputActionMap("Gameplay");
            gameplay.AddAction("Interact", InputActionType.Button, "<Keyboard>/e", groups: "Keyboard&Mouse");
            gameplay.AddAction("Pause", InputActionType.Button, "<Keyboard>/escape", groups: "Keyboard&Mouse");
            asset.AddActionMap(gameplay);
            asset.controlSchemes = [Scheme("Keyboard&Mouse", "<Keyboard>", "<Mouse>"), Scheme("Gamepad", "<Gamepad>")];
        }
        private static InputControlScheme Scheme(string name, params string[] devices) => new()
        {
            name = name, bindingGroup = name,
            deviceRequirements = devices.Select(d => new InputControlScheme.DeviceRequirement { controlPath = d }).ToArray(),
        };
    }

    public partial class PlayerInputManager : Singleton<PlayerInputManager>
    {
        public GameInput Input;
        public InputActionMap GameplayControls;
        public bool isRebind;
        public BoolLock PreventSaving = new(), PreventAllMenuShortcuts = new(), PreventGameplayMenuShortcuts = new();

        /// <summary>Builds the input actions and applies the saved binding overrides; the controls are enabled later.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InitializeInternal(ISavePacket packet)
        {
            Input = new GameInput();
            GameplayControls = Input.asset.m_ActionMaps.First(m => m.name == "Gameplay");
            if (packet is PlayerInputManagerSave save) LoadBindings(save);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadBindings(PlayerInputManagerSave save) => Input.asset.LoadBindingOverridesFromJson(save.BindingJsonString);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SaveBindings(PlayerInputManagerSave save) => save.BindingJsonString = Input.asset.SaveBindingOverridesAsJson();
    }

    public partial class UIPanel : MonoBehaviour { }

    public partial class SaveSlotUi : MonoBehaviour
    {
        public string _saveName = "";
        public TextMeshProUGUI slotName, dayName;
    }

    public partial class SaveUI : UIPanel
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Show() => gameObject.SetActive(true);
    }

    public partial class LoadUI : UIPanel
    {
        public string _currentSelectedSave;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Show() => gameObject.SetActive(true);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadRequest() => Singleton<SerializationManager>.Instance.Load(_currentSelectedSave);
    }

    public partial class MainMenuUI : MonoBehaviour
    {
        /// <summary>Continue: loads the most recently written save.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ContinueGameRequest()
        {
            var newest = Directory.Exists(Application.persistentDataPath)
                ? Directory.EnumerateFiles(Application.persistentDataPath, "*.sav").OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault() : null;
            if (newest != null) Singleton<SerializationManager>.Instance.Load(Path.GetFileNameWithoutExtension(newest));
        }
    }
}

namespace Nivalis.GhostSystem.CustomerLoop
{
    public partial class VenueAreaGhost
    {
        public bool RestockNotificationsEnabled = true;
    }
}

namespace Nivalis.Localization
{
    public partial class LocStringSingle : Il2CppSystem.Object
    {
        public string Text = "";
    }

    public partial class LocObjRef<T> : Il2CppSystem.Object { }

    public partial class LocObjectsDB : ScriptableObject
    {
        public IL.Dictionary<string, Il2CppSystem.Object> Pairs = new();
        public void AddNewObjWithGuid(string guid, Il2CppSystem.Object value) => Pairs.Add(guid, value);
    }
}

namespace Nivalis.UI.Concrete
{
    public partial class ControlsSettingsUI
    {
        public IL.List<InputRebindUI> controls = new();
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Start() { foreach (var control in controls) control.UpdateText(); }
    }

    /// <summary>A row of the Controls page: the action it rebinds and its label.</summary>
    public partial class InputRebindUI : MonoBehaviour
    {
        public partial class ActionData : Il2CppSystem.Object, UnityEngine.IInstantiateCopy
        {
            public InputActionReference actionReference;
            object UnityEngine.IInstantiateCopy.CopyForInstantiate(Func<object, object> remap) =>
                new ActionData { actionReference = (InputActionReference)remap(actionReference) };
        }
        public ActionData action = new();
        public TextMeshProUGUI actionText;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateText() { if (actionText != null) actionText.text = action.actionReference?.action?.name ?? ""; }
    }
}

namespace Il2CppSystem
{
    public partial struct ValueTuple<T1, T2>
    {
        public T1 Item1;
        public T2 Item2;
        public ValueTuple(T1 item1, T2 item2) { Item1 = item1; Item2 = item2; }
    }
}
