namespace NivalisUnofficialPatch;

using System.Text.Json.Nodes;
using Nivalis;
using Nivalis.UI.Concrete;
using UnityEngine;
using UnityEngine.InputSystem;

internal static partial class QuickSaveInput
{
    // One row per shortcut on the Controls page, cloned from a native rebind row.
    private static void Attach(ControlsSettingsUI page)
    {
        InputRebindUI template = null;
        foreach (InputRebindUI control in page.controls)
        {
            if (control != null && !control.gameObject.name.StartsWith("Hvizeu.", StringComparison.Ordinal))
            {
                template = control;
                break;
            }
        }
        if (template == null)
        {
            throw new InvalidOperationException("The Controls page has no native binding row.");
        }

        foreach (Shortcut shortcut in shortcuts)
        {
            GameObject clone = MenuVisuals.Clone(template.gameObject,
                template.transform.parent, "Hvizeu." + shortcut.Name);
            InputRebindUI binding = clone.GetComponent<InputRebindUI>();
            binding.action.actionReference = shortcut.Reference;
            clone.SetActive(true);
            page.controls.Add(binding);
            CanvasBehaviourManager canvas = null;
            CanvasBehaviourManager.RegisterRuntimeChildren(clone, ref canvas);
            rows.Add(new Row(binding, shortcut, canvas));
            binding.UpdateText();
        }
    }

    // The game's binding save without the quick-save overrides, which live in the plug-in's config:
    // {"bindings":[{"action":"Map/Action","id":"<binding id>","path":…}]}.
    private static class QuickSaveBindingJson
    {
        internal static string WithoutQuickSaves(string json)
        {
            if (string.IsNullOrWhiteSpace(json) ||
                JsonNode.Parse(json) is not JsonObject root ||
                root["bindings"] is not JsonArray bindings)
            {
                return json;
            }
            int count = bindings.Count;
            for (int index = bindings.Count - 1; index >= 0; index--)
            {
                string id = bindings[index]?["id"]?.ToString();
                string action = bindings[index]?["action"]?.ToString();
                foreach (Shortcut shortcut in shortcuts)
                {
                    if (id == shortcut.BindingId || action == shortcut.ActionId ||
                        action?.EndsWith("/" + shortcut.Name, StringComparison.Ordinal) == true)
                    {
                        bindings.RemoveAt(index);
                        break;
                    }
                }
            }
            return bindings.Count == count ? json : root.ToJsonString();
        }
    }

    // The binding group of the control scheme made of exactly the given devices, or "".
    private static class QuickSaveBindingGroups
    {
        internal static string Find(InputActionAsset asset, string[] devices)
        {
            foreach (InputControlScheme scheme in asset.controlSchemes)
            {
                HashSet<string> required = [];
                foreach (InputControlScheme.DeviceRequirement requirement in scheme.deviceRequirements)
                {
                    required.Add(requirement.controlPath.Trim('<', '>'));
                }
                if (required.SetEquals(devices))
                {
                    return scheme.bindingGroup;
                }
            }
            return "";
        }
    }
}
