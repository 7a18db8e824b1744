// Stand-in for the UnityEngine.InputSystem types (Unity Input System package) touched by the quick-save keys
// (QuickSaveInput): assets, maps, actions, bindings with overrides, control schemes, action references, and the
// setup/rebinding extension methods. A key press comes from the host side (StandIn.Host.Press).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.InputSystem;

namespace UnityEngine.InputSystem
{
    public enum InputActionType { Value, Button, PassThrough }

    // A struct in Unity; IL2CPP wraps it as a reference type, so arrays of it are reference arrays.
    public partial class InputBinding : Il2CppSystem.Object
    {
        public string m_Id, m_Path, m_OverridePath, m_Action, m_Groups;
        public string id => m_Id;
        public string path { get => m_Path; set => m_Path = value; }
        public string overridePath { get => m_OverridePath; set => m_OverridePath = value; }
        public string action { get => m_Action; set => m_Action = value; }
        public string effectivePath => string.IsNullOrEmpty(m_OverridePath) ? m_Path : m_OverridePath;
    }

    public partial class InputAction : Il2CppSystem.Object
    {
        public string m_Name, m_Id;
        public InputActionType m_Type;
        internal InputActionMap map;
        private bool enabledSelf;
        public string name => m_Name;
        public bool enabled => enabledSelf && map != null;
        public InputBinding[] bindings => map == null ? [] : map.m_Bindings.Where(b => b.action == m_Name).ToArray();
        public void Enable() => enabledSelf = true;
        public void Disable() => enabledSelf = false;
        public bool WasPressedThisFrame() => enabled && bindings.Any(b => StandIn.Host.PressedThisFrame(b.effectivePath));
    }

    public partial class InputActionMap : Il2CppSystem.Object
    {
        public string m_Name;
        public Il2CppReferenceArray<InputBinding> m_Bindings = new(0);
        internal readonly List<InputAction> m_Actions = new();
        internal InputActionAsset asset;
        public InputActionMap(string name) { m_Name = name; }
        public string name => m_Name;
        public bool enabled => m_Actions.Any(a => a.enabled);
        public void Enable() { foreach (var action in m_Actions) action.Enable(); }
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false) =>
            m_Actions.FirstOrDefault(a => string.Equals(a.m_Name, actionNameOrId, StringComparison.OrdinalIgnoreCase) || a.m_Id == actionNameOrId)
            ?? (throwIfNotFound ? throw new ArgumentException($"No action '{actionNameOrId}' in map '{m_Name}'") : null);
        // The stand-in looks actions up by scanning, so there is no lookup table or resolved state to rebuild.
        public void ClearActionLookupTable() { }
        public void OnSetupChanged() { }
    }

    public partial class InputControlScheme : Il2CppSystem.Object
    {
        public partial class DeviceRequirement : Il2CppSystem.Object
        {
            public string controlPath;
        }
        public string name, bindingGroup;
        public DeviceRequirement[] deviceRequirements = [];
    }

    public partial class InputActionAsset : ScriptableObject
    {
        public readonly List<InputActionMap> m_ActionMaps = new();
        public InputControlScheme[] controlSchemes = [];
        public InputActionMap[] actionMaps => m_ActionMaps.ToArray();
        public void AddActionMap(InputActionMap map) { map.asset = this; m_ActionMaps.Add(map); }
    }

    public partial class InputActionReference : ScriptableObject
    {
        private InputAction target;
        public InputAction action => target;
        public static InputActionReference Create(InputAction action)
        {
            var reference = ScriptableObject.CreateInstance<InputActionReference>();
            reference.target = action;
            return reference;
        }
    }

    public static partial class InputActionSetupExtensions
    {
        public static InputAction AddAction(this InputActionMap map, string name, InputActionType type = default, string binding = null,
            string interactions = null, string processors = null, string groups = null, string expectedControlLayout = null)
        {
            if (map.enabled) throw new InvalidOperationException($"Cannot add action '{name}' to map '{map.name}' while it is enabled");
            if (map.FindAction(name) != null) throw new InvalidOperationException($"Map '{map.name}' already has an action '{name}'");
            var action = new InputAction { m_Name = name, m_Type = type, m_Id = Guid.NewGuid().ToString(), map = map };
            map.m_Actions.Add(action);
            if (binding != null)
                map.m_Bindings = map.m_Bindings.Append(new InputBinding { m_Id = Guid.NewGuid().ToString(), m_Path = binding, m_Action = name, m_Groups = groups }).ToArray();
            return action;
        }

        public static void RemoveAction(this InputAction action)
        {
            var map = action.map ?? throw new ArgumentException($"Action '{action.name}' does not belong to a map");
            if (map.enabled) throw new InvalidOperationException($"Cannot remove action '{action.name}' while its map is enabled");
            map.m_Actions.Remove(action);
            map.m_Bindings = map.m_Bindings.Where(b => b.action != action.name).ToArray();
            action.map = null;
        }
    }

    public static partial class InputActionRebindingExtensions
    {
        public static void ApplyBindingOverride(this InputAction action, int bindingIndex, string path) =>
            action.bindings[bindingIndex].overridePath = path;

        // Unity's binding-override save: {"bindings":[{"action":"Map/Action","id":"…","path":"…","interactions":"","processors":""}]}
        public static string SaveBindingOverridesAsJson(this InputActionAsset asset)
        {
            var bindings = new JsonArray();
            foreach (var map in asset.m_ActionMaps)
                foreach (var binding in map.m_Bindings.Where(b => b.overridePath != null))
                    bindings.Add(new JsonObject
                    {
                        ["action"] = map.name + "/" + binding.action, ["id"] = binding.id, ["path"] = binding.overridePath,
                        ["interactions"] = "", ["processors"] = "",
                    });
            return new JsonObject { ["bindings"] = bindings }.ToJsonString(new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
        }

        public static void LoadBindingOverridesFromJson(this InputActionAsset asset, string json, bool removeExisting = true)
        {
            var all = asset.m_ActionMaps.SelectMany(m => m.m_Bindings).ToList();
            if (removeExisting) foreach (var binding in all) binding.overridePath = null;
            if (string.IsNullOrEmpty(json)) return;
            foreach (var node in JsonNode.Parse(json)?["bindings"]?.AsArray() ?? new JsonArray())
            {
                var id = node?["id"]?.ToString();
                var binding = all.FirstOrDefault(b => b.id == id);
                if (binding != null) binding.overridePath = node["path"]?.ToString();
            }
        }
    }
}

namespace StandIn
{
    public static partial class Host
    {
        private static readonly Dictionary<string, int> pressed = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>The control at <paramref name="controlPath"/> (e.g. "&lt;Keyboard&gt;/f5") is pressed during the next frame.</summary>
        public static void Press(string controlPath) => pressed[controlPath] = Time.frameCount + 1;

        internal static bool PressedThisFrame(string controlPath) =>
            controlPath != null && pressed.TryGetValue(controlPath, out var frame) && frame == Time.frameCount;
    }
}
