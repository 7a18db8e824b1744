/*
 * Reduces presentation work for things far from the main camera, using three separate inventories.
 * DistantCharacterDetails registers characters through Inspect and sets a Far flag on each in Tick
 * every quarter second. Its Harmony prefixes read that flag and skip SALSA lip sync and look-at IK
 * solving while a character is far. DistantCharacterMeshes rewrites the last LOD of matching
 * character LODGroups to drop small glasses renderers, and keeps the original LODs so Restore can
 * put them back. DistantWorldPanels forces small animated billboards off beyond a distance. The
 * mesh and panel Stop methods keep any entry whose restore did not succeed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CrazyMinnow.SALSA;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Nivalis;
using NivalisUnofficialPatch.Core;
using RootMotion.FinalIK;
using BepInEx.Logging;
using UnityEngine;

namespace NivalisUnofficialPatch;

// Character presentation is flavour at distance. Positional audio and authored story controls stay active.
internal static class DistantCharacterDetails {
	/// <summary>
	/// Per-character cache of components. Far is written by Tick and DialoguePrefix, read by the
	/// prefixes, and fed back into the next distance decision.
	/// </summary>
	private sealed class State {
		internal Character Character;
		internal GameObject Object;
		internal Transform Transform;
		internal CharacterCommunication Communication;
		internal Salsa Salsa;
		internal IKSolverLookAt Look;
		internal bool Far;
	}

	/// <summary>
	/// characters is keyed by Character.Pointer. lips and looks point to the same State by
	/// component pointer, so a prefix needs one lookup.
	/// </summary>
	private static readonly Dictionary<IntPtr, State> characters = [];
	private static readonly Dictionary<IntPtr, State> lips = [];
	private static readonly Dictionary<IntPtr, State> looks = [];
	/// <summary>
	/// Scratch list for keys found during enumeration, because removing from the dictionary while
	/// iterating it would throw.
	/// </summary>
	private static readonly List<IntPtr> retired = [];
	private static readonly Harmony harmony = new("example.nivalis.unofficialpatch.distant-details");
	/// <summary>
	/// hooks means patching was attempted, running enables ticks and prefixes, and failed blocks
	/// Start for the rest of the session.
	/// </summary>
	private static bool hooks, running, failed;
	private static float nextCheck;
	internal static bool HooksPending => hooks;
	internal static int Count => characters.Count;

	/// <summary>
	/// hooks is set before patching so the catch's Stop unpatches any prefixes already applied.
	/// running turns on only after all six patches succeed, and the exception is rethrown after
	/// cleanup.
	/// </summary>
	internal static void Start() {
		if (failed || hooks || !PerformanceCompatibility.Owns(PerformanceFeature.DistantCharacterDetails)) return;
		hooks = true;
		try {
			Patch(typeof(Salsa), "LateUpdate", nameof(LipPrefix));
			Patch(typeof(IKSolverLookAt), "SolveHead", nameof(LookPrefix));
			Patch(typeof(IKSolverLookAt), "SolveEyes", nameof(LookPrefix));
			Patch(typeof(Character), "OnPoolingDisable", nameof(RetirePrefix));
			Patch(typeof(CharacterCommunication), "StartDialogue", nameof(DialoguePrefix));
			Patch(typeof(CharacterCommunication), "StartTalk", nameof(DialoguePrefix));
			running = true;
			nextCheck = 0;
			PerformanceCompatibility.Health(PerformanceFeature.DistantCharacterDetails, null);
		} catch {
			failed = true;
			PerformanceCompatibility.Health(PerformanceFeature.DistantCharacterDetails, "Presentation hooks failed; disabled for this session");
			Stop();
			throw;
		}
	}
	/// <summary>
	/// A missing target method throws MissingMethodException, which sends Start into its failure
	/// path.
	/// </summary>
	private static void Patch(Type type, string target, string prefix) => harmony.Patch(
		AccessTools.Method(type, target) ?? throw new MissingMethodException(type.FullName, target),
		prefix: new HarmonyMethod(typeof(DistantCharacterDetails), prefix));
	/// <summary>
	/// Ignores calls when not running, for null, or for a character already registered. Salsa and
	/// Look may each be null, and that character is then simply not indexed for that component.
	/// </summary>
	internal static void Inspect(Character character) {
		if (!running || character == null || characters.ContainsKey(character.Pointer)) return;
		if (characters.Count >= 1024) throw new InvalidOperationException("Distant character presentation inventory exceeded its limit.");
		CharacterCommunication communication = character.Communication; CharacterIK ik = character.IK;
		LookAtIK look = ik == null ? null : ik.lookIK;
		State state = new() { Character = character, Object = character.gameObject, Transform = character.ThisTransform, Communication = communication,
			Salsa = communication == null ? null : communication.Salsa, Look = look == null ? null : look.solver };
		// Each lip or look component must map to exactly one character, or the prefix could not
		// know whose Far flag applies.
		if ((state.Salsa != null && lips.ContainsKey(state.Salsa.Pointer)) || (state.Look != null && looks.ContainsKey(state.Look.Pointer)))
			throw new InvalidOperationException("Characters share a presentation component; distance ownership is ambiguous.");
		characters.Add(character.Pointer, state);
		if (state.Salsa != null) lips[state.Salsa.Pointer] = state;
		if (state.Look != null) looks[state.Look.Pointer] = state;
	}
	internal static bool WantsTick(float now) => running && characters.Count > 0 && now >= nextCheck;

	/// <summary>
	/// Uses unscaled time, so the quarter-second throttle is unaffected by time scale.
	/// </summary>
	internal static void Tick() {
		float now = Time.unscaledTime;
		if (!WantsTick(now)) return;
		// With no main camera the position is null, and every character is then treated as near.
		Camera camera = Camera.main; Vector3? position = camera == null ? null : camera.transform.position;
		Tick(now, position);
	}

	internal static void Tick(float now, Vector3? cameraPosition) {
		if (!WantsTick(now)) return;
		// The next check is scheduled before the work is done, so checks stay 0.25 s apart.
		nextCheck = now + 0.25f;
		try {
			bool valid = cameraPosition.HasValue;
			Vector3 camera = cameraPosition.GetValueOrDefault();
			retired.Clear();
			foreach (KeyValuePair<IntPtr, State> pair in characters) {
				State state = pair.Value;
				// Destroyed or inactive characters are collected here and retired after the loop.
				if (state.Character == null || state.Transform == null || state.Object == null || !state.Object.activeInHierarchy) { retired.Add(pair.Key); continue; }
				// Player dialogue keeps a character near, so its lips and gaze keep running.
				bool dialogue = state.Communication != null && state.Communication.IsPlayerDialogue;
				bool far = false;
				if (valid && !dialogue) {
					Vector3 position = state.Transform.position;
					// The previous Far value goes in with the 25 and 22 pair, so the policy can
					// decide differently depending on the current state.
					far = DistantPresentationPolicy.Far(DistantPresentationPolicy.SquaredDistance(position.x, position.y, position.z, camera.x, camera.y, camera.z), state.Far, 25f, 22f);
				}
				state.Far = far;
			}
			foreach (IntPtr pointer in retired) Retire(pointer);
			retired.Clear();
		} catch (Exception e) {
			failed = true;
			Plugin.ModLog.LogError("Distant character presentation stopped for this session. " + e);
			PerformanceCompatibility.Health(PerformanceFeature.DistantCharacterDetails, "Presentation check failed; disabled for this session");
			RenderingOptimizations.Stop(false);
		}
	}
	/// <summary>
	/// Returning false skips the original LateUpdate. It runs normally when the system is off, when
	/// the component is unregistered, or when its owner is near.
	/// </summary>
	internal static bool LipPrefix(Salsa __instance) => !running || !lips.TryGetValue(__instance.Pointer, out State state) || !state.Far;
	internal static bool LookPrefix(IKSolverLookAt __instance) => !running || !looks.TryGetValue(__instance.Pointer, out State state) || !state.Far;
	/// <summary>
	/// Removes the character before it is pooled, so a later Inspect of the same pointer builds
	/// fresh state.
	/// </summary>
	private static void RetirePrefix(Character __instance) => Retire(__instance.Pointer);
	/// <summary>
	/// Linear scan for the owner of this communication. Clearing Far at once means a conversation
	/// starting between checks is not skipped, and Tick keeps it near while IsPlayerDialogue holds.
	/// </summary>
	private static void DialoguePrefix(CharacterCommunication __instance) { foreach (State state in characters.Values) if (state.Communication?.Pointer == __instance.Pointer) { state.Far = false; break; } }
	/// <summary>
	/// Does nothing for an unknown id. Otherwise it also removes the component indexes so no prefix
	/// finds stale state.
	/// </summary>
	internal static void Retire(IntPtr id) {
		if (!characters.Remove(id, out State state)) return;
		if (state.Salsa != null) lips.Remove(state.Salsa.Pointer);
		if (state.Look != null) looks.Remove(state.Look.Pointer);
	}
	/// <summary>
	/// Always clears the inventories. It returns false when unpatching fails, which leaves hooks
	/// set so a later Stop retries the unpatch.
	/// </summary>
	internal static bool Stop() {
		if (!failed && (running || hooks)) PerformanceCompatibility.Health(PerformanceFeature.DistantCharacterDetails, "Stopped; waiting for rendering owner");
		running = false;
		characters.Clear(); lips.Clear(); looks.Clear(); retired.Clear();
		if (!hooks) return true;
		if (!RenderingOptimizations.TryRestore("distant presentation hooks", harmony.UnpatchSelf)) return false;
		hooks = false;
		return true;
	}
}

internal static class DistantCharacterMeshes {
	/// <summary>
	/// Original is the LOD array to put back. Retired pairs each hidden renderer with its previous
	/// forceRenderingOff value.
	/// </summary>
	private sealed class State {
		internal LODGroup Group;
		internal LOD[] Original;
		internal bool ChangedLods;
		internal readonly List<(Renderer Renderer, bool Enabled)> Retired = [];
	}

	private static readonly Dictionary<int, State> states = [];
	private static readonly List<int> retired = [];
	internal static int Count => states.Count;
	internal static bool OwnsLod(int id) => states.TryGetValue(id, out State state) && state.ChangedLods;
	/// <summary>
	/// Requires an exact match on one bone, the renderer name, the triangle count and the material
	/// slot count for a known character. A listed 32-triangle, 1-slot entry rejects a 33-triangle
	/// mesh, and unknown names return false.
	/// </summary>
	internal static bool SmallGlasses(string character, string renderer, int triangles, int bones, int slots) {
		if (bones != 1) return false;
		return BalancedDetailPolicy.ObjectName(character) switch {
			"Ceres Coilson" => renderer == "Glasses_LOD_04" && triangles == 96 && slots == 2,
			"Steven McFellow" => renderer == "Glasses_LOD_04" && triangles == 30 && slots == 2,
			"Mizzy Weiss" => renderer == "Glasses_LOD_04" && triangles == 32 && slots == 1,
			"Roxi Fynx" => renderer == "Glasses_LOD_04" && triangles == 32 && slots == 1,
			"Alexandria" => renderer == "Glasses_LOD_04" && triangles == 48 && slots == 2,
			"Rice Walket" => renderer == "Sunglasses_LOD_04" && triangles == 7 && slots == 1,
			"Male007" => renderer == "GLASSES_LOD_004" && triangles == 90 && slots == 1,
			"Lynnphora Adams" => renderer == "Glasses_LOD_04" && triangles == 20 && slots == 1,
			"Male008" => renderer == "Garret_Glasses1_LOD_04" && triangles == 28 && slots == 1,
			"Milo" => renderer == "Glasses_LOD_04" && triangles == 32 && slots == 1,
			"Random Male 03" => renderer == "Glasses _LOD_004" && triangles == 27 && slots == 1,
			"Random Male 03_2" => renderer == "Glasses _LOD_004" && triangles == 27 && slots == 1,
			"Dagmar Fitz" => renderer == "Glasses_LOD_004" && triangles == 31 && slots == 2,
			"Mila Kalcifer" => renderer == "Glasses_LOD_04" && triangles == 5 && slots == 1,
			_ => false,
		};
	}

	/// <summary>
	/// Acts only on a character's own LODGroup with exactly five LODs at heights 0.5 and 0.02.
	/// Groups that fail any check are not recorded, so a later call inspects them again.
	/// </summary>
	internal static void Inspect(LODGroup group) {
		if (!RenderingOptions.DistantCharacterMeshesEnabled || group == null || states.ContainsKey(group.GetInstanceID())) return;
		Character character = group.GetComponent<Character>();
		if (character == null || character.LODGroup != group) return;
		string name = BalancedDetailPolicy.ObjectName(character.gameObject.name);
		if (name is not ("Ceres Coilson" or "Mila Kalcifer" or "Steven McFellow" or "Lynnphora Adams" or "Mizzy Weiss" or "Rice Walket" or "Dagmar Fitz" or "Roxi Fynx" or "Alexandria" or "Male007" or "Male008" or "Milo" or "Random Male 03" or "Random Male 03_2")) return;
		LOD[] lods = group.GetLODs().ToArray();
		if (lods.Length != 5 || lods[0].screenRelativeTransitionHeight != .5f || lods[4].screenRelativeTransitionHeight != .02f) return;
		State state = new() { Group = group, Original = lods };
		// Example: a last LOD of three renderers with one matching glasses mesh gives small.Length
		// 2, so the LODs change. If every renderer matched, nothing changes and the last LOD never
		// becomes empty.
		Renderer[] small = lods[4].renderers.Where(renderer => !Omit(name, renderer)).ToArray();
		state.ChangedLods = small.Length != lods[4].renderers.Length && small.Length > 0;
		if (!state.ChangedLods) return;
		// The limit counts only groups that are actually modified.
		if (states.Count >= 1024) throw new InvalidOperationException("Distant character mesh inventory exceeded its limit.");
		states.Add(group.GetInstanceID(), state);
		if (state.ChangedLods) {
			// Each LOD is copied with its fadeTransitionWidth, which the constructor does not set.
			LOD[] replacement = lods.Select(l => new LOD(l.screenRelativeTransitionHeight, l.renderers) {fadeTransitionWidth=l.fadeTransitionWidth}).ToArray();
			replacement[4] = new LOD(lods[4].screenRelativeTransitionHeight, small) { fadeTransitionWidth = lods[4].fadeTransitionWidth };
			// kept covers renderers from every LOD, so a glasses renderer still used by a higher
			// LOD is not forced off.
			HashSet<IntPtr> kept = replacement.SelectMany(l => l.renderers).Where(r => r != null).Select(r => r.Pointer).ToHashSet();
			foreach (Renderer renderer in lods[4].renderers) if (renderer != null && !kept.Contains(renderer.Pointer)) state.Retired.Add((renderer, renderer.forceRenderingOff));
			group.SetLODs(replacement);
			// Renderers are hidden only after SetLODs succeeds.
			foreach ((Renderer renderer, _) in state.Retired) renderer.forceRenderingOff = true;
		}
	}
	/// <summary>
	/// Only shadowless skinned meshes with at most two all-triangle submeshes qualify. Example:
	/// index counts 60 and 36 give 20 + 12 = 32 triangles, and the checked cast throws on overflow.
	/// </summary>
	private static bool Omit(string character, Renderer renderer) {
		if (renderer == null || renderer.shadowCastingMode != UnityEngine.Rendering.ShadowCastingMode.Off) return false;
		SkinnedMeshRenderer skinned = renderer.TryCast<SkinnedMeshRenderer>();
		if (skinned == null) return false;
		Mesh mesh = skinned.sharedMesh;
		if (mesh == null || mesh.subMeshCount > 2) return false;
		int triangles = 0;
		for (int i = 0; i < mesh.subMeshCount; i++) {
			if (mesh.GetTopology(i) != MeshTopology.Triangles) return false;
			triangles += checked((int)mesh.GetIndexCount(i)) / 3;
		}
		return SmallGlasses(character, renderer.gameObject.name, triangles, skinned.bones.Length, renderer.sharedMaterials.Length);
	}

	/// <summary>
	/// Destroyed groups are still restored so their hidden renderers are reset. An incomplete
	/// restore throws and leaves the entry in place.
	/// </summary>
	internal static void Prune() {
		retired.Clear();
		foreach (KeyValuePair<int, State> pair in states) if (pair.Value.Group == null) retired.Add(pair.Key);
		foreach (int id in retired) { if (!Restore(states[id])) throw new InvalidOperationException("A removed LODGroup still has unrestored distant mesh state."); states.Remove(id); }
		retired.Clear();
	}
	/// <summary>
	/// Removes only entries that restored fully, so a failed entry is retried on the next Stop.
	/// </summary>
	internal static void Stop() {
		foreach (KeyValuePair<int, State> pair in states.ToArray()) if (Restore(pair.Value)) states.Remove(pair.Key);
	}
	/// <summary>
	/// Restores LODs first and renderer visibility only after that succeeds, one renderer at a
	/// time. A null group or renderer counts as done.
	/// </summary>
	private static bool Restore(State state) {
		bool complete = !state.ChangedLods || RenderingOptimizations.TryRestore("distant character LOD", () => { if (state.Group != null) state.Group.SetLODs(state.Original); });
		if (complete) foreach ((Renderer renderer, bool on) in state.Retired) complete &= RenderingOptimizations.TryRestore("distant accessory visibility", () => { if (renderer != null) renderer.forceRenderingOff = on; });
		return complete;
	}
}

internal static class DistantWorldPanels {
	private sealed class State { internal MeshRenderer Renderer; internal bool Hidden; }
	private static readonly Dictionary<int, State> states = [];
	private static readonly List<int> retired = [];
	private static float nextCheck;
	internal static int Count => states.Count;

	/// <summary>
	/// A renderer already forced off or casting shadows is never recorded, so Stop, which writes
	/// false, cannot switch on one this class did not hide.
	/// </summary>
	internal static void Inspect(Transform node) {
		if (!RenderingOptions.DistantWorldPanelsEnabled) return;
		string name = BalancedDetailPolicy.ObjectName(node.gameObject.name);
		if (name is not ("Animated_Billboard_1x1" or "Animated_Billboard_1x2" or "Animated_Billboard_2x1")) return;
		MeshRenderer renderer = node.GetComponent<MeshRenderer>();
		if (renderer == null || states.ContainsKey(renderer.GetInstanceID()) || renderer.forceRenderingOff || renderer.shadowCastingMode != UnityEngine.Rendering.ShadowCastingMode.Off) return;
		Mesh mesh = node.GetComponent<MeshFilter>()?.sharedMesh; if (mesh == null || mesh.subMeshCount != 1 || mesh.GetTopology(0) != MeshTopology.Triangles) return;
		Il2CppReferenceArray<Material> materials = renderer.sharedMaterials; if (materials.Length != 1 || materials[0] == null) return;
		Material material = materials[0]; Shader shader = material.shader; if (shader == null) return;
		// World size is the mesh bounds times the lossy scale, with Abs removing the sign of
		// negative scale. Example: bounds 1 by 2 at scale 0.5 gives 0.5 by 1.
		Vector3 size = mesh.bounds.size, scale = node.lossyScale;
		if (!DistantPresentationPolicy.SmallPanel(name, mesh.name, mesh.GetIndexCount(0), material.name, shader.name, Math.Abs(size.x * scale.x), Math.Abs(size.y * scale.y))) return;
		if (states.Count >= 256) throw new InvalidOperationException("Small world-panel inventory exceeded its limit.");
		states.Add(renderer.GetInstanceID(), new State { Renderer = renderer });
	}
	internal static bool WantsTick(float now) => states.Count > 0 && now >= nextCheck;

	internal static void Tick() {
		float now = Time.unscaledTime;
		if (!WantsTick(now)) return;
		Camera camera = Camera.main; Vector3? position = camera == null ? null : camera.transform.position;
		Tick(now, position);
	}

	/// <summary>
	/// Inactive panels and a missing camera count as near, so hidden panels are shown again.
	/// Distance is taken from the renderer's bounds center with the 40 and 35 pair.
	/// </summary>
	internal static void Tick(float now, Vector3? cameraPosition) {
		if (!WantsTick(now)) return;
		nextCheck = now + .25f;
		bool valid = cameraPosition.HasValue;
		Vector3 camera = cameraPosition.GetValueOrDefault();
		retired.Clear();
		foreach (KeyValuePair<int, State> pair in states) {
			State state = pair.Value;
			if (state.Renderer == null) { retired.Add(pair.Key); continue; }
			bool far = false;
			if (valid && state.Renderer.gameObject.activeInHierarchy) {
				Vector3 center = state.Renderer.bounds.center;
				far = DistantPresentationPolicy.Far(DistantPresentationPolicy.SquaredDistance(center.x, center.y, center.z, camera.x, camera.y, camera.z), state.Hidden, 40f, 35f);
			}
			// forceRenderingOff is written only when the state changes.
			if (far != state.Hidden) {
				if (far) { state.Hidden = true; state.Renderer.forceRenderingOff = true; }
				else { state.Renderer.forceRenderingOff = false; state.Hidden = false; }
			}
		}
		// Destroyed renderers are dropped without a restore.
		foreach (int id in retired) states.Remove(id);
		retired.Clear();
	}
	internal static void Stop() {
		// Panels that are not hidden are dropped directly. Hidden ones are dropped only after they
		// are shown again.
		foreach (KeyValuePair<int, State> pair in states.ToArray()) { State state = pair.Value; if (!state.Hidden || RenderingOptimizations.TryRestore("small world panel", () => { if (state.Renderer != null) state.Renderer.forceRenderingOff = false; })) states.Remove(pair.Key); }
		// Resetting nextCheck lets the next Tick run right away.
		nextCheck = 0;
	}
}
