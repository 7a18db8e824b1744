/*
 * Applies reversible rendering changes to scene objects: it simplifies wet-surface materials,
 * corrects character LOD groups whose triangle counts match known fingerprints, and gives verified
 * umbrellas extra open-state LODs and distance-based glass blur. Tick drives everything: it checks
 * option changes and scene changes, walks transforms in small time-boxed steps, and updates
 * umbrellas and the distant-detail helpers. Every change is snapshotted before it is made. Stop
 * and RestoreOwned undo the changes from those snapshots, keeping any entry that fails to restore,
 * and Tick retries the remaining entries up to three times. Harmony postfixes queue newly enabled
 * characters and targets for the same walk.
 */
using System.Diagnostics;
using HarmonyLib;
using NivalisUnofficialPatch.Core;
using Nivalis;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace NivalisUnofficialPatch;

/// <summary>
/// Static state shared by Tick, the discovery walk and the restore path; all of it is reached
/// through Tick, Start, Stop and the activation postfixes.
/// </summary>
internal static class RenderingOptimizations
{
    /// <summary>
    /// Snapshots of wet materials changed by InspectMaterial, keyed by material instance ID, so a
    /// material shared by many renderers is changed and restored once.
    /// </summary>
    private static readonly Dictionary<int, WetMaterial> wet = [];
    /// <summary>
    /// Character LOD groups rewritten by Inspect, keyed by LODGroup instance ID; umbrellas below
    /// use the same key.
    /// </summary>
    private static readonly Dictionary<int, ChangedLod> lods = [];
    private static readonly Dictionary<int, Umbrella> umbrellas = [];
    /// <summary>
    /// Roots queued by the activation postfixes and keyed by GameObject instance ID, so enabling
    /// the same object again only replaces its entry.
    /// </summary>
    private static readonly Dictionary<int, GameObject> pending = [];
    /// <summary>
    /// Scratch list reused by the prune pass, because the dictionaries cannot be changed while they
    /// are being enumerated.
    /// </summary>
    private static readonly List<int> retired = [];
    /// <summary>
    /// The walk in progress, either over all scenes or over one queued root; Tick advances it a
    /// step at a time.
    /// </summary>
    private static IEnumerator<byte>? discovery;
    /// <summary>
    /// Start sets this to -1 so the first check after starting treats the scenes as changed and
    /// walks them all.
    /// </summary>
    private static int sceneStamp = -1;
    private static float nextSceneCheck;
    private static bool simplified;
    private static bool running;
    /// <summary>
    /// Restore attempts left after Stop; Tick spends one per second while stopped and snapshots
    /// remain.
    /// </summary>
    private static int restoreRetries;
    private static float nextRestore;
    private static bool resumeAfterRestore;

    /// <summary>
    /// Expected visible triangle counts for each LOD level, keyed by base object name. A group is
    /// corrected only when its level count and every level's count match exactly.
    /// </summary>
    static readonly Dictionary<string, int[]> fingerprints = new()
    {
        ["Magz Zunica"] = [16121, 11258, 8005, 11258, 1525],
        ["Clancy Pantemino"] = [15924, 6821, 7918, 4697, 1504],
        ["Elias Malt"] = [13945, 4157, 6921, 4157, 1339],
        ["Male020"] = [6536, 4547, 3223, 4541, 632],
        ["Random Female 06"] = [14970, 13113, 13437, 4286, 1394],
        ["Random Female 06_2"] = [14970, 13113, 13437, 4286, 1394],
    };

    /// <summary>
    /// True while this class or any helper still holds a snapshot or pending hooks; Start and
    /// FinishRestore use it to avoid applying new changes on top of old ones.
    /// </summary>
    internal static bool RestorePending =>
        wet.Count + lods.Count + umbrellas.Count + BalancedDetailOptimizations.LodCount + BalancedDetailOptimizations.ClothCount +
            DistantCharacterMeshes.Count + DistantWorldPanels.Count > 0 || DistantCharacterDetails.HooksPending;
    internal static bool Running => running;
    internal static int WetMaterials => wet.Count;
    internal static int CorrectedLods => lods.Count;
    internal static int UmbrellaCount => umbrellas.Count;
    internal static int OpenUmbrellas => umbrellas.Values.Count(u => u.OpenLods);

    /// <summary>
    /// If snapshots survive from an earlier stop, Start restores first instead; FinishRestore then
    /// calls Start again once nothing is pending.
    /// </summary>
    internal static void Start()
    {
        if (!running && RestorePending) { Stop(resume: true); return; }
        running = true;
        sceneStamp = -1;
        nextSceneCheck = 0;
        DistantCharacterDetails.Start();
    }

    /// <summary>
    /// Ignores objects outside a valid scene, and ignores everything when no feature needs
    /// discovery.
    /// </summary>
    internal static void Queue(GameObject? go)
    {
        if (!running || go == null || !go.scene.IsValid()) return;
        if (!WantsDiscovery) return;
        // A queue that reaches 4096 roots is treated as a fault: every change is undone and
        // nothing resumes on its own.
        if (pending.Count >= 4096)
        {
            ModFaults.Report("Rendering activation queue capacity", new InvalidOperationException("4096 roots queued; restoring rendering changes."));
            Stop(resume: false);
            return;
        }
        pending[go.GetInstanceID()] = go;
    }

    internal static void Tick()
    {
        // While stopped, only restoration runs: one attempt per second until the three retries run
        // out or nothing remains.
        if (!running)
        {
            if (restoreRetries > 0 && Time.unscaledTime >= nextRestore)
            {
                restoreRetries--; nextRestore = Time.unscaledTime + 1f;
                RestoreOwned();
                FinishRestore();
                if (RestorePending && restoreRetries == 0)
                    ModFaults.Report("Rendering restoration exhausted", new InvalidOperationException("Snapshots retained after three retries; rendering optimizations remain stopped. Restart the game if the native error persists."));
            }
            return;
        }
        try
        {
            // The *Enabled flags hold the values in force, and the .Value entries hold the current
            // settings. Any difference stops and restores with resume, and FinishRestore restarts
            // with the new values.
            if (RenderingOptions.UmbrellasEnabled != RenderingOptions.Umbrellas.Value ||
                RenderingOptions.CharacterLodsEnabled != RenderingOptions.CharacterLods.Value ||
                RenderingOptions.BalancedDetailEnabled != RenderingOptions.BalancedDetail.Value ||
                RenderingOptions.DistantCharacterMeshesEnabled != RenderingOptions.DistantCharacterMeshes.Value ||
                RenderingOptions.DistantWorldPanelsEnabled != RenderingOptions.DistantWorldPanels.Value ||
                RenderingOptions.AppliedDetailStrength != RenderingOptions.DetailStrength.Value)
            {
                Stop(resume: true);
                // Stop starts again only when restoration finished; otherwise this tick ends and
                // the retry path takes over.
                if (!running) return;
            }
            bool wanted = RenderingOptions.SimpleWet.Value;
            if (wanted != simplified)
            {
                // Wet materials are restored before the flag flips, so no snapshot is lost.
                // Turning the option on then rescans every scene to find materials again.
                if (!RestoreWet()) { Stop(); return; }
                simplified = wanted;
                if (wanted) RestartDiscovery();
            }
            if (Time.unscaledTime >= nextSceneCheck)
            {
                nextSceneCheck = Time.unscaledTime + 1f;
                // Order-dependent hash of each scene's handle and loaded flag. Loading, unloading
                // or reordering scenes changes it and triggers a full rescan; this check runs at
                // most once per second.
                int stamp = 17;
                for (int i = 0; i < SceneManager.sceneCount; i++)
                {
                    var scene = SceneManager.GetSceneAt(i);
                    stamp = stamp * 31 + scene.handle * 2 + (scene.isLoaded ? 1 : 0);
                }
                if (stamp != sceneStamp) { sceneStamp = stamp; if (!RestoreWet()) { Stop(); return; } RestartDiscovery(); }
                retired.Clear();
                // Unity reports destroyed objects as null, so entries whose material or group is
                // gone are dropped.
                foreach (var entry in wet) if (entry.Value.Material == null) retired.Add(entry.Key);
                foreach (int id in retired) wet.Remove(id);
                retired.Clear();
                foreach (var entry in lods) if (entry.Value.Group == null) retired.Add(entry.Key);
                foreach (int id in retired) lods.Remove(id);
                retired.Clear();
                foreach (var entry in umbrellas) if (entry.Value.Group == null) retired.Add(entry.Key);
                // The umbrella's LOD group is gone, but its per-instance glass copy and swapped
                // materials may remain, so they are restored before the entry is dropped.
                foreach (int id in retired)
                {
                    if (!RestoreUmbrella(umbrellas[id])) { Stop(); return; }
                    umbrellas.Remove(id);
                }
                retired.Clear();
                BalancedDetailOptimizations.Prune();
                DistantCharacterMeshes.Prune();
            }

            // Each step visits one transform. The loop stops after 128 steps or 2 ms, whichever
            // comes first, which spreads a large scan over many frames.
            long start = Stopwatch.GetTimestamp();
            for (int step = 0; step < 128; step++)
            {
                // Queued roots start only when no walk is active, so a full scene rescan finishes
                // before queued roots are processed.
                if (discovery == null && pending.Count > 0)
                {
                    var first = pending.First();
                    pending.Remove(first.Key);
                    discovery = Walk(first.Value).GetEnumerator();
                }
                if (discovery == null) break;
                // When a walk ends it is disposed and cleared, so the next iteration can pick up a
                // queued root in the same tick.
                if (!discovery.MoveNext()) { discovery.Dispose(); discovery = null; }
                if ((Stopwatch.GetTimestamp() - start) / (double)Stopwatch.Frequency >= 0.002) break;
            }
            float now = Time.unscaledTime;
            Vector3? cameraPosition = null;
            // Camera.main is looked up only when a helper or an umbrella needs the position; a
            // missing camera passes null along.
            if (DistantCharacterDetails.WantsTick(now) || DistantWorldPanels.WantsTick(now) || umbrellas.Count > 0)
            {
                var camera = Camera.main;
                if (camera != null) cameraPosition = camera.transform.position;
            }
            DistantCharacterDetails.Tick(now, cameraPosition);
            DistantWorldPanels.Tick(now, cameraPosition);
            if (umbrellas.Count > 0) foreach (var umbrella in umbrellas.Values) UpdateUmbrella(umbrella, cameraPosition);
        }
        catch (Exception error)
        {
            ModFaults.Report("Rendering optimizations stopped; restoring owned changes", error);
            Stop();
        }
    }

    /// <summary>
    /// Abandons any partial walk and restarts from every loaded scene; the queued roots stay in the
    /// queue.
    /// </summary>
    private static void RestartDiscovery()
    {
        discovery?.Dispose();
        discovery = WalkScenes().GetEnumerator();
    }

    private static bool WantsDiscovery =>
        RenderingOptions.SimpleWet.Value || RenderingOptions.UmbrellasEnabled ||
        RenderingOptions.CharacterLodsEnabled || RenderingOptions.BalancedDetailEnabled ||
        RenderingOptions.DistantCharacterMeshesEnabled || RenderingOptions.DistantWorldPanelsEnabled ||
        DistantCharacterDetails.HooksPending;


    /// <summary>
    /// Yields once after fetching each scene's roots, so that call also counts against the step
    /// budget.
    /// </summary>
    private static IEnumerable<byte> WalkScenes()
    {
        if (!WantsDiscovery) yield break;
        for (int i = 0; i < SceneManager.sceneCount; i++)
        {
            var scene = SceneManager.GetSceneAt(i);
            if (!scene.IsValid() || !scene.isLoaded) continue;
            var roots = scene.GetRootGameObjects();
            yield return 0;
            foreach (var root in roots)
                foreach (byte step in Walk(root))
                    yield return step;
        }
    }

    /// <summary>
    /// Iterative pre-order depth-first walk. Each stack entry holds a transform and the index of
    /// the next child to visit, and -1 means the transform itself has not been inspected yet. The
    /// walk yields once per popped entry.
    /// </summary>
    private static IEnumerable<byte> Walk(GameObject? root)
    {
        if (root == null) yield break;
        var stack = new Stack<(Transform transform, int child)>();
        stack.Push((root.transform, -1));
        while (stack.Count > 0)
        {
            (var transform, int child) = stack.Pop();
            // A transform destroyed between steps is skipped along with its remaining children.
            if (transform == null) continue;
            if (child == -1)
            {
                if (RenderingOptions.UmbrellasEnabled || RenderingOptions.CharacterLodsEnabled || RenderingOptions.BalancedDetailEnabled || RenderingOptions.DistantCharacterMeshesEnabled)
                    foreach (var group in transform.GetComponents<LODGroup>()) { Inspect(group); BalancedDetailOptimizations.Inspect(group); DistantCharacterMeshes.Inspect(group); }
                if (RenderingOptions.BalancedDetailEnabled || DistantCharacterDetails.HooksPending)
                {
                    var character = transform.GetComponent<Character>();
                    if (character != null) { BalancedDetailOptimizations.Inspect(character); DistantCharacterDetails.Inspect(character); }
                }
                DistantWorldPanels.Inspect(transform);
                if (simplified)
                    foreach (var renderer in transform.GetComponents<Renderer>()) InspectMaterial(renderer);
                child = 0;
            }
            if (child < transform.childCount)
            {
                // The parent is pushed back with the next child index before the child is pushed,
                // so the child's whole subtree is visited before the parent's next sibling child.
                stack.Push((transform, child + 1));
                stack.Push((transform.GetChild(child), -1));
            }
            yield return 0;
        }
    }

    /// <summary>
    /// True only for components whose object belongs to a valid, loaded scene.
    /// </summary>
    private static bool SceneObject(Component? value)
    {
        return value != null && value.gameObject.scene.IsValid() && value.gameObject.scene.isLoaded;
    }

    /// <summary>
    /// Only materials using the "_Nivalis/Standard" shader that have the puddle or stream keyword
    /// enabled are changed. The keywords and float values are saved first, then both are turned off
    /// and zeroed. These are shared materials, so every renderer using them is affected.
    /// </summary>
    private static void InspectMaterial(Renderer renderer)
    {
        if (!simplified || !SceneObject(renderer)) return;
        foreach (var material in renderer.sharedMaterials)
        {
            if (material == null || material.shader == null || material.shader.name != "_Nivalis/Standard") continue;
            int id = material.GetInstanceID();
            if (wet.ContainsKey(id)) continue;
            bool puddles = material.IsKeywordEnabled("_SURFACE_PUDDLES");
            bool streams = material.IsKeywordEnabled("_WATER_STREAMS");
            if (!puddles && !streams) continue;
            wet[id] = new WetMaterial
            {
                Material = material, Puddles = puddles, Streams = streams,
                PuddleValue = material.GetFloat("_SurfacePuddles"),
                StreamValue = material.GetFloat("_WaterStreams"),
            };
            material.DisableKeyword("_SURFACE_PUDDLES");
            material.DisableKeyword("_WATER_STREAMS");
            material.SetFloat("_SurfacePuddles", 0);
            material.SetFloat("_WaterStreams", 0);
        }
    }

    /// <summary>
    /// Iterates over a copy so entries can be removed in the loop. A material that throws keeps its
    /// snapshot, and the method returns true only when no snapshot remains.
    /// </summary>
    private static bool RestoreWet()
    {
        foreach (var entry in wet.ToArray())
        {
            if (!TryRestore($"wet material {entry.Key}", () =>
            {
                var state = entry.Value;
                var material = state.Material;
                if (material == null) return;
                if (state.Puddles) material.EnableKeyword("_SURFACE_PUDDLES");
                if (state.Streams) material.EnableKeyword("_WATER_STREAMS");
                material.SetFloat("_SurfacePuddles", state.PuddleValue);
                material.SetFloat("_WaterStreams", state.StreamValue);
            })) continue;
            wet.Remove(entry.Key);
        }
        return wet.Count == 0;
    }

    /// <summary>
    /// Strips a trailing "(Clone)" and any space before it, e.g. "Foo (Clone)" becomes "Foo", so
    /// instantiated copies match the fingerprint and umbrella names.
    /// </summary>
    private static string BaseName(string name) => name.EndsWith("(Clone)", StringComparison.Ordinal) ? name[..^7].TrimEnd() : name;

    /// <summary>
    /// Uses a skinned renderer's mesh first and otherwise the sibling MeshFilter's mesh.
    /// </summary>
    private static Mesh? MeshOf(Renderer renderer) =>
        renderer.TryCast<SkinnedMeshRenderer>()?.sharedMesh ??
        renderer.GetComponent<MeshFilter>()?.sharedMesh;

    /// <summary>
    /// Sums the index counts of triangle-topology submeshes and divides by three; 0 when there is
    /// no mesh. The checked cast throws if the total exceeds int.
    /// </summary>
    private static int Triangles(Renderer renderer)
    {
        var mesh = MeshOf(renderer);
        if (mesh == null) return 0;
        long indices = 0;
        for (int i = 0; i < mesh.subMeshCount; i++)
            if (mesh.GetTopology(i) == MeshTopology.Triangles) indices += mesh.GetIndexCount(i);
        return checked((int)(indices / 3));
    }

    /// <summary>
    /// Renderers that draw visible geometry, i.e. all non-null renderers except shadow-only ones.
    /// </summary>
    private static Renderer[] Color(LOD level) =>
        level.renderers.Where(r => r != null && r!.shadowCastingMode != ShadowCastingMode.ShadowsOnly).ToArray();

    /// <summary>
    /// New LOD with the same transition height and fade width. It uses the given renderers, or a
    /// copy of the level's own list when none are given.
    /// </summary>
    private static LOD Copy(LOD level, Renderer[]? renderers = null) => new(
        level.screenRelativeTransitionHeight,
        new Il2CppReferenceArray<Renderer>(renderers ?? level.renderers.ToArray()!))
    { fadeTransitionWidth = level.fadeTransitionWidth };

    /// <summary>
    /// Umbrella groups are sent to AddUmbrella and never checked against the character
    /// fingerprints.
    /// </summary>
    private static void Inspect(LODGroup group)
    {
        if (!SceneObject(group)) return;
        int id = group.GetInstanceID();
        string name = BaseName(group.gameObject.name);
        if (name == "Umbrella_Transformer" && RenderingOptions.UmbrellasEnabled) { if (!umbrellas.ContainsKey(id)) AddUmbrella(group); return; }
        if (!RenderingOptions.CharacterLodsEnabled || lods.ContainsKey(id) || !fingerprints.TryGetValue(name, out int[]? expected)) return;
        var original = group.GetLODs().ToArray();
        if (original.Length != expected.Length) return;
        for (int i = 0; i < original.Length; i++)
            if (Color(original[i]).Sum(Triangles) != expected[i]) return;

        // Walks the levels, tracking the last level whose expected count was not higher than the
        // previous kept level. A level heavier than that one takes its visible renderers plus its
        // own shadow-only renderers. For [16121, 11258, 8005, 11258, 1525], level 3 (11258 > 8005)
        // reuses level 2's visible renderers, and the other levels stay unchanged.
        var corrected = original.Select(level => Copy(level)).ToArray();
        int full = 0;
        for (int i = 1; i < original.Length; i++)
        {
            if (expected[i] <= expected[full]) { full = i; continue; }
            var alpha = original[i].renderers.Where(r => r != null && r!.shadowCastingMode == ShadowCastingMode.ShadowsOnly);
            corrected[i] = Copy(original[i], Color(original[full]).Concat(alpha).ToArray());
        }
        var state = new ChangedLod { Group = group, Original = original };
        // Renderers are compared by native pointer. Any original renderer no longer used by a
        // corrected level is saved with its enabled state and then disabled, so it stops drawing
        // outside the LOD group.
        var replacements = corrected.SelectMany(l => l.renderers).Where(r => r != null).Select(r => r!.Pointer).ToHashSet();
        foreach (var renderer in original.SelectMany(l => l.renderers).Where(r => r != null).DistinctBy(r => r!.Pointer))
            if (!replacements.Contains(renderer!.Pointer)) state.Retired.Add((renderer, renderer.enabled));
        // The snapshot is stored before SetLODs, so a failure after this point can still be
        // restored.
        lods.Add(id, state);
        group.SetLODs(new Il2CppReferenceArray<LOD>(corrected));
        foreach (var (renderer, _) in state.Retired) renderer.enabled = false;
        Plugin.ModLog.LogInfo($"Corrected verified LOD geometry regression: {name}.");
    }

    /// <summary>
    /// Proceeds only for an exact match: one LOD level, a 22900-triangle skinned mesh with 12 blend
    /// shapes whose last is "11 open", four inactive children "open LOD_1" to "open LOD_4" with the
    /// listed triangle counts, and a glass material with both blur properties.
    /// </summary>
    private static void AddUmbrella(LODGroup group)
    {
        var skin = group.GetComponent<SkinnedMeshRenderer>();
        var original = group.GetLODs().ToArray();
        if (skin == null || skin.sharedMesh == null || original.Length != 1 || Triangles(skin) is not 22900 ||
            skin.sharedMesh.blendShapeCount != 12 || skin.sharedMesh.GetBlendShapeName(11) != "11 open") return;
        var alternatives = new Renderer[4];
        int[] expected = [15986, 11201, 6514, 1770];
        var renderers = group.GetComponentsInChildren<Renderer>(true);
        for (int i = 0; i < 4; i++)
        {
            var alternative = renderers.FirstOrDefault(r => r.gameObject.name == $"open LOD_{i + 1}");
            if (alternative == null || alternative.gameObject.activeSelf || Triangles(alternative) != expected[i]) return;
            alternatives[i] = alternative;
        }
        var glass = skin.sharedMaterials.FirstOrDefault(m => m != null && m.shader != null && m.shader.name == "_Nivalis/Glass (New)");
        if (glass == null || !glass.HasProperty("_BlurSamples") || !glass.HasProperty("_BlurIntensity")) return;
        int id = group.GetInstanceID();
        var state = new Umbrella
        {
            Group = group, Skin = skin, Original = original, Alternatives = alternatives,
            OriginalSamples = glass.GetFloat("_BlurSamples"), OriginalIntensity = glass.GetFloat("_BlurIntensity"),
            OriginalSize = group.size, OriginalReference = group.localReferencePoint,
        };
        // Registering the snapshot before creating the glass copy and swapping materials means an
        // exception after this point still leaves an entry that RestoreUmbrella can undo.
        umbrellas.Add(id, state);
        state.Glass = new Material(glass);
        var alpha = original[0].renderers.Where(r => r != null && r!.shadowCastingMode == ShadowCastingMode.ShadowsOnly).ToArray();
        // Five levels for the open state: the original renderers down to 0.2, then one inactive
        // child per level with the original shadow-only renderers, and the last level ends at the
        // original cutoff.
        state.Open =
        [
            new LOD(0.2f, original[0].renderers),
            new LOD(0.12f, new Il2CppReferenceArray<Renderer>([alternatives[0], .. alpha])),
            new LOD(0.065f, new Il2CppReferenceArray<Renderer>([alternatives[1], .. alpha])),
            new LOD(0.035f, new Il2CppReferenceArray<Renderer>([alternatives[2], .. alpha])),
            new LOD(original[0].screenRelativeTransitionHeight, new Il2CppReferenceArray<Renderer>([alternatives[3], .. alpha])),
        ];
        // Each renderer using the shared glass gets the per-instance copy instead, and its full
        // original material array is saved for restoring.
        foreach (var renderer in renderers)
        {
            var materials = renderer.sharedMaterials.ToArray();
            if (!materials.Any(m => m == glass)) continue;
            state.Materials.Add((renderer, materials));
            renderer.sharedMaterials = new Il2CppReferenceArray<Material>(materials.Select(m => m == glass ? state.Glass : m).ToArray()!);
        }
        Plugin.ModLog.LogInfo("Prepared verified umbrella open-state LODs and per-instance glass quality.");
    }

    /// <summary>
    /// Blend shape 11 is read first; shapes 1 to 10 are read only when shape 11 is finite and at
    /// least 99.9. Shape 0 stays zero.
    /// </summary>
    private static void UpdateUmbrella(Umbrella umbrella, Vector3? cameraPosition)
    {
        if (umbrella.Group == null || umbrella.Skin == null) return;
        bool active = umbrella.Group.gameObject.activeInHierarchy;
        Span<float> shapes = stackalloc float[12];
        bool open = false;
        if (active)
        {
            shapes[11] = umbrella.Skin.GetBlendShapeWeight(11);
            if (float.IsFinite(shapes[11]) && shapes[11] >= 99.9f)
            {
                for (int i = 1; i < shapes.Length - 1; i++) shapes[i] = umbrella.Skin.GetBlendShapeWeight(i);
                open = RenderPolicy.FullyOpen(shapes);
            }
        }
        // Two consecutive open ticks are needed before the open LODs are applied, and any closed
        // tick resets the count. The counter is capped at 2.
        umbrella.StableOpenFrames = open ? Math.Min(2, umbrella.StableOpenFrames + 1) : 0;
        bool wanted = umbrella.StableOpenFrames >= 2;
        if (wanted != umbrella.OpenLods)
        {
            umbrella.Group.SetLODs(new Il2CppReferenceArray<LOD>(wanted ? umbrella.Open : umbrella.Original));
            foreach (var alternative in umbrella.Alternatives) if (alternative != null) alternative.gameObject.SetActive(wanted);
            // Opening recomputes the bounds for the added renderers, and closing puts back the
            // saved size and reference point.
            if (wanted) umbrella.Group.RecalculateBounds();
            else { umbrella.Group.size = umbrella.OriginalSize; umbrella.Group.localReferencePoint = umbrella.OriginalReference; }
            umbrella.OpenLods = wanted;
        }

        // An inactive umbrella, or a tick with no camera, uses tier 0, which restores the original
        // blur values.
        int tier = 0;
        if (active && cameraPosition != null)
        {
            var camera = cameraPosition.Value;
            var bounds = umbrella.Skin.bounds.center;
            tier = RenderPolicy.BlurTier(MathF.Sqrt(DistantPresentationPolicy.SquaredDistance(
                camera.x, camera.y, camera.z, bounds.x, bounds.y, bounds.z)), umbrella.Tier);
        }
        // Tier starts at -1, so the first update always writes the material. Later updates write
        // only when the tier changes.
        if (tier == umbrella.Tier) return;
        // Tier 0 uses the original samples, tier 1 caps them at 8, and any other tier uses 1
        // sample; only tier 2 zeroes the intensity.
        umbrella.Glass.SetFloat("_BlurSamples", tier switch { 1 => Math.Min(8f, umbrella.OriginalSamples), 0 => umbrella.OriginalSamples, _ => 1f });
        umbrella.Glass.SetFloat("_BlurIntensity", tier == 2 ? 0f : umbrella.OriginalIntensity);
        umbrella.Tier = tier;
    }

    /// <summary>
    /// Tries every part even after a failure. The glass copy is destroyed only when every renderer
    /// has its original materials back, so no renderer keeps pointing at a destroyed material.
    /// </summary>
    private static bool RestoreUmbrella(Umbrella umbrella)
    {
        bool complete = TryRestore("umbrella LOD/bounds", () =>
        {
            if (umbrella.Group != null) { umbrella.Group.SetLODs(new Il2CppReferenceArray<LOD>(umbrella.Original)); umbrella.Group.size = umbrella.OriginalSize; umbrella.Group.localReferencePoint = umbrella.OriginalReference; }
        });
        foreach (var alternative in umbrella.Alternatives) complete &= TryRestore("umbrella alternate renderer", () => { if (alternative != null) alternative.gameObject.SetActive(false); });
        bool materials = true;
        foreach (var (renderer, original) in umbrella.Materials) materials &= TryRestore("umbrella material", () => { if (renderer != null) renderer.sharedMaterials = new Il2CppReferenceArray<Material>(original); });
        if (materials) complete &= TryRestore("umbrella glass release", () => { if (umbrella.Glass != null) UnityEngine.Object.Destroy(umbrella.Glass); });
        return complete && materials;
    }

    /// <summary>
    /// Returns false instead of throwing, so the caller keeps the snapshot for a later retry. If
    /// logging itself fails, the fault is reported instead.
    /// </summary>
    internal static bool TryRestore(string subject, Action restore)
    {
        try { restore(); return true; }
        catch (Exception error)
        {
            try { Plugin.ModLog.LogError($"Unable to restore {subject}; retaining its snapshot for retry. {error}"); }
            catch { ModFaults.Report("Rendering error reporting", error); }
            return false;
        }
    }

    /// <summary>
    /// Clears the queue and the walk, arms three retries one second apart, and restores at once;
    /// returns true when nothing is left pending.
    /// </summary>
    internal static bool Stop(bool resume = false)
    {
        running = false;
        pending.Clear();
        discovery?.Dispose();
        discovery = null;
        resumeAfterRestore = resume;
        restoreRetries = 3;
        nextRestore = Time.unscaledTime + 1f;
        RestoreOwned();
        FinishRestore();
        return !RestorePending;
    }

    /// <summary>
    /// Helpers stop first, then wet materials, umbrellas and character LODs. Each entry leaves its
    /// dictionary only after a complete restore.
    /// </summary>
    private static void RestoreOwned()
    {
        DistantCharacterDetails.Stop();
        DistantWorldPanels.Stop();
        DistantCharacterMeshes.Stop();
        RestoreWet();
        simplified = false;
        BalancedDetailOptimizations.Stop();
        foreach (var entry in umbrellas.ToArray())
            if (RestoreUmbrella(entry.Value)) umbrellas.Remove(entry.Key);
        foreach (var entry in lods.ToArray())
        {
            // LOD groups that the helper classes report as their own are left in place and stay
            // listed here.
            if (BalancedDetailOptimizations.OwnsLod(entry.Key) || DistantCharacterMeshes.OwnsLod(entry.Key)) continue;
            var state = entry.Value;
            if (!TryRestore($"character LOD {entry.Key}", () =>
            {
                if (state.Group != null) state.Group.SetLODs(new Il2CppReferenceArray<LOD>(state.Original));
            })) continue;
            bool complete = true;
            // Saved enabled states are restored only after the original LODs are back. One failing
            // renderer keeps the whole entry for the next retry.
            foreach (var (renderer, visible) in state.Retired)
                complete &= TryRestore($"retired character renderer for LOD {entry.Key}", () => { if (renderer != null) renderer.enabled = visible; });
            if (complete) lods.Remove(entry.Key);
        }
    }

    /// <summary>
    /// Runs only once nothing is pending. If a resume was requested, the current settings become
    /// the values in force, and then everything starts again.
    /// </summary>
    private static void FinishRestore()
    {
        if (RestorePending) return;
        restoreRetries = 0;
        if (!resumeAfterRestore) return;
        resumeAfterRestore = false;
        RenderingOptions.UmbrellasEnabled = RenderingOptions.Umbrellas.Value;
        RenderingOptions.CharacterLodsEnabled = RenderingOptions.CharacterLods.Value;
        RenderingOptions.BalancedDetailEnabled = RenderingOptions.BalancedDetail.Value;
        RenderingOptions.AppliedDetailStrength = RenderingOptions.DetailStrength.Value;
        RenderingOptions.DistantCharacterMeshesEnabled = RenderingOptions.DistantCharacterMeshes.Value;
        RenderingOptions.DistantWorldPanelsEnabled = RenderingOptions.DistantWorldPanels.Value;
        Start();
    }

    private sealed class WetMaterial
    {
        public Material? Material;
        public bool Puddles, Streams;
        public float PuddleValue, StreamValue;
    }

    private sealed class ChangedLod
    {
        public LODGroup? Group;
        public LOD[] Original = [];
        public readonly List<(Renderer, bool)> Retired = [];
    }

    private sealed class Umbrella
    {
        public LODGroup? Group;
        public SkinnedMeshRenderer? Skin;
        public LOD[] Original = [], Open = [];
        public Renderer[] Alternatives = [];
        public Material? Glass;
        public float OriginalSamples, OriginalIntensity, OriginalSize;
        public Vector3 OriginalReference;
        public bool OpenLods;
        public int StableOpenFrames;
        /// <summary>
        /// -1 guarantees the first UpdateUmbrella writes the blur values.
        /// </summary>
        public int Tier = -1;
        public readonly List<(Renderer, Material[])> Materials = [];
    }

    [HarmonyPatch(typeof(Character), "OnEnable")]
    private static class CharacterActivation
    {
        /// <summary>
        /// Newly enabled characters are queued so their hierarchy is inspected without waiting for
        /// a scene change.
        /// </summary>
        private static void Postfix(Character __instance) => Queue(__instance.gameObject);
    }


    [HarmonyPatch(typeof(CharacterTarget), "OnEnable")]
    private static class PropActivation
    {
        /// <summary>
        /// Enabled targets are queued for the same walk as characters.
        /// </summary>
        private static void Postfix(CharacterTarget __instance) => Queue(__instance.gameObject);
    }
}
