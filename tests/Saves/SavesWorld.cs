using BepInEx;
using Nivalis;
using Nivalis.GhostSystem;
using Nivalis.GhostSystem.Ai;
using NivalisRecovery;
using UnityEngine;

namespace NivalisUnofficialPatch.Tests;

// A game session on the stand-in: scene, saves, notifications, clock, ghosts, people, the player's character;
// Input() adds the player input manager with the gameplay controls enabled.
sealed class SavesWorld : IDisposable
{
    readonly GameObject root = new("SavesWorld");
    readonly bool wasGame, wasInitialized;
    readonly Character character;
    internal readonly GameSceneManager Scene;
    internal readonly SerializationManager Saves;
    internal readonly NotificationManager Notices;
    internal readonly TimeOfDayManager Clock;
    internal readonly PersonDataManager People;

    internal SavesWorld(bool inGame = true)
    {
        PluginHost.Start();
        Scene = Ensure<GameSceneManager>(); Saves = Ensure<SerializationManager>(); Notices = Ensure<NotificationManager>();
        Clock = Ensure<TimeOfDayManager>(); People = Ensure<PersonDataManager>(); Ensure<GhostManager>(); Ensure<PlayerManager>();
        (wasGame, wasInitialized) = (Scene.IsGame, Scene.IsGameplayInitialized);
        Scene.IsGame = Scene.IsGameplayInitialized = inGame;
        Notices.Shown.Clear();
        var player = Singleton<PlayerManager>.Instance.LocalPlayer;
        if (player.Character == null)
        {
            player.Character = character = root.AddComponent<Character>();
            character.Controller = root.AddComponent<PlayerCharacterController>();
        }
    }

    T Ensure<T>() where T : MonoBehaviour => Singleton<T>.Instance ?? root.AddComponent<T>();

    internal PlayerInputManager Input()
    {
        var input = root.AddComponent<PlayerInputManager>();
        input.InitializeInternal(new PlayerInputManagerSave());
        input.GameplayControls.Enable();
        return input;
    }

    internal List<string> Shown(string title) => Notices.Shown.Where(n => n.Title == title).Select(n => n.Text).ToList();

    internal static string SlotFile(string slot) => Path.Combine(Application.persistentDataPath, slot + ".sav");

    // The slot's native file and every companion of the plug-in named after it.
    internal static void DeleteSlot(string slot)
    {
        foreach (var file in Directory.GetFiles(Application.persistentDataPath, slot + ".sav*")) File.Delete(file);
        string companions = Path.Combine(Paths.ConfigPath, "NivalisUnofficialPatch");
        if (!Directory.Exists(companions)) return;
        foreach (var file in Directory.GetFiles(companions, RecoveryFiles.SlotHash(slot) + "*", SearchOption.AllDirectories)) File.Delete(file);
    }

    public void Dispose()
    {
        foreach (var input in root.GetComponents<PlayerInputManager>()) UnityEngine.Object.DestroyImmediate(input.Input.asset);
        if (character != null) Singleton<PlayerManager>.Instance.LocalPlayer.Character = null;
        (Scene.IsGame, Scene.IsGameplayInitialized) = (wasGame, wasInitialized);
        Clock.IsPaused = false;
        UnityEngine.Object.DestroyImmediate(root);
    }
}
