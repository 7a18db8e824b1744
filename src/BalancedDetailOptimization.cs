/*
 * Rewrites LOD transition heights on LOD groups and turns on distance-based disabling for cloth
 * simulations while balanced detail is enabled. Each change is recorded by instance ID so Stop can
 * undo it. Inspect(LODGroup) saves the original LOD array before applying heights from
 * BalancedDetailPolicy, and Inspect(Character) records each cloth simulation it switches on. Prune
 * drops entries whose Unity objects were destroyed. Stop restores the rest, keeping any entry for
 * which TryRestore returns false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MagicaCloth;
using Nivalis;
using NivalisUnofficialPatch.Core;
using UnityEngine;

namespace NivalisUnofficialPatch;

internal static class BalancedDetailOptimizations
{
    private sealed class ChangedLod
    {
        internal LODGroup Group;
        internal LOD[] Original;
    }
    /// <summary>
    /// Keyed by LOD group instance ID; the stored original array is what Stop puts back.
    /// </summary>
    private static readonly Dictionary<int, ChangedLod> lods = new();
    /// <summary>
    /// Cloth simulations whose DistanceDisable_Active this class set to true, keyed by instance ID.
    /// </summary>
    private static readonly Dictionary<int, BaseCloth> cloth = new();
    /// <summary>
    /// Scratch list reused by Prune so keys are not removed from a dictionary while it is being
    /// enumerated.
    /// </summary>
    private static readonly List<int> retired = [];
    internal static int LodCount => lods.Count;
    internal static int ClothCount => cloth.Count;

    internal static void Inspect(LODGroup group)
    {
        // Already-recorded groups are skipped, so a second call cannot overwrite the saved
        // original with already-balanced heights.
        if (!RenderingOptions.BalancedDetailEnabled || group == null || lods.ContainsKey(group.GetInstanceID())) return;

        var original = group.GetLODs().ToArray();
        var character = group.GetComponent<Character>();
        var characterOwns = character != null && character.LODGroup == group;
        // A group not owned by a Character is left alone if any LOD slot holds a null renderer or
        // one that is not a MeshRenderer; character-owned groups skip this check.
        if (!characterOwns && original.Any(lod => lod.renderers.Any(renderer =>
                renderer == null || renderer.TryCast<MeshRenderer>() == null))) return;

        var scale = group.transform.lossyScale;
        // The reference is group size times the largest absolute world-scale axis, e.g. size 2
        // with scale (1, -3, 0.5) gives 6.
        var reference = group.size * Math.Max(Math.Abs(scale.x), Math.Max(Math.Abs(scale.y), Math.Abs(scale.z)));
        var heights = BalancedDetailPolicy.Heights(
            group.gameObject.name,
            reference,
            original.Select(lod => lod.screenRelativeTransitionHeight).ToArray(),
            characterOwns,
            RenderingOptions.AppliedDetailStrength);
        // A null result means the policy declined this group, so nothing is recorded or changed.
        if (heights == null) return;

        // Only transition heights change; renderers are copied and fade widths are carried over,
        // with heights[i] paired to original[i].
        var balanced = original.Select((lod, i) => new LOD(heights[i], lod.renderers.ToArray())
        { fadeTransitionWidth = lod.fadeTransitionWidth }).ToArray();
        lods.Add(group.GetInstanceID(), new ChangedLod { Group = group, Original = original });
        group.SetLODs(balanced);
    }

    internal static void Inspect(Character character)
    {
        if (!RenderingOptions.BalancedDetailEnabled || character == null || character.magicaCloth == null) return;
        foreach (var simulation in character.magicaCloth)
        {
            if (simulation == null || cloth.ContainsKey(simulation.GetInstanceID())) continue;
            // A simulation is taken over only when the policy approves it given its current active
            // flag, distance and fade distance.
            if (!BalancedDetailPolicy.MissingClothLimit(character.gameObject.name, simulation.gameObject.name,
                    simulation.DistanceDisable_Active, simulation.DistanceDisable_Distance,
                    simulation.DistanceDisable_FadeDistance)) continue;
            cloth.Add(simulation.GetInstanceID(), simulation);
            simulation.DistanceDisable_Active = true;
        }
    }

    internal static void Prune()
    {
        retired.Clear();
        // Destroyed Unity objects compare equal to null, so this collects groups that no longer
        // exist.
        foreach (var entry in lods) if (entry.Value.Group == null) retired.Add(entry.Key);
        foreach (var retireId in retired) lods.Remove(retireId);
        retired.Clear();
        foreach (var entry in cloth) if (entry.Value == null) retired.Add(entry.Key);
        foreach (var retireId in retired) cloth.Remove(retireId);
        retired.Clear();
    }

    internal static bool OwnsLod(int id) => lods.ContainsKey(id);

    internal static void Stop()
    {
        // Enumerating a snapshot lets entries be removed inside the loop.
        foreach (var entry in lods.ToArray())
        {
            // Groups also claimed by DistantCharacterMeshes stay recorded here and are not
            // restored by this loop.
            if (DistantCharacterMeshes.OwnsLod(entry.Key)) continue;
            if (RenderingOptimizations.TryRestore($"balanced LOD {entry.Key}", () =>
                {
                    // A destroyed group is not touched, but its entry is still removed when
                    // TryRestore returns true.
                    if (entry.Value.Group != null) entry.Value.Group.SetLODs(entry.Value.Original);
                })) lods.Remove(entry.Key);
        }
        foreach (var entry in cloth.ToArray())
        {
            if (RenderingOptimizations.TryRestore($"cloth {entry.Key}", () =>
                {
                    if (entry.Value != null) entry.Value.DistanceDisable_Active = false;
                })) cloth.Remove(entry.Key);
        }
    }
}
