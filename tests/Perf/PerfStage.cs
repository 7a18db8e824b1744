using System.Reflection;
using HarmonyLib;
using StandIn;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace NivalisUnofficialPatch.Tests;

// Stand-in scenes for the rendering and runtime jobs, and a probe that counts the game methods that really ran.
static class PerfStage
{
    static int scenes;
    static readonly Harmony probe = new("tests.perf.probe");
    static readonly Dictionary<MethodBase, int> runs = new();
    // Called with the instance each time a probed method ran (after the plug-in's prefixes and postfixes).
    internal static Action<object> Seen;

    internal static int Runs(Type type, string method)
    {
        var target = AccessTools.Method(type, method);
        if (!runs.ContainsKey(target))
        {
            runs[target] = 0;
            probe.Patch(target, postfix: new HarmonyMethod(typeof(PerfStage), nameof(Ran)) { priority = Priority.Last - 1 });
        }
        return runs[target];
    }

    static void Ran(MethodBase __originalMethod, bool __runOriginal, object __instance)
    {
        if (!__runOriginal) return;
        runs[__originalMethod]++;
        Seen?.Invoke(__instance);
    }

    // A scene load: the rendering pump re-walks the loaded scenes within its one-second scene check.
    internal static void Walk()
    {
        SceneManager.CreateScene("Perf " + ++scenes);
        Host.Frames(36);
    }

    internal static Mesh Mesh(string name, int triangles, Vector3 size, int blendShapes = 0)
    {
        var mesh = new Mesh { name = name, bounds = new Bounds(Vector3.zero, size) };
        mesh.SetIndices(new int[triangles * 3], MeshTopology.Triangles, 0);
        for (int i = 0; i < blendShapes; i++) mesh.AddBlendShapeFrame(i == 11 ? "11 open" : "shape " + i, 100f, null, null, null);
        return mesh;
    }

    internal static MeshRenderer Renderer(GameObject go, int triangles, ShadowCastingMode shadows = ShadowCastingMode.On)
    {
        go.AddComponent<MeshFilter>().sharedMesh = Mesh(go.name, triangles, Vector3.one);
        var renderer = go.AddComponent<MeshRenderer>();
        renderer.shadowCastingMode = shadows;
        return renderer;
    }

    internal static GameObject Child(GameObject parent, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        return go;
    }

    internal static LOD Lod(float height, params Renderer[] renderers) => new(height, renderers);

    internal static Camera MainCamera(Vector3 position)
    {
        var go = new GameObject("Main Camera") { tag = "MainCamera" };
        go.transform.position = position;
        return go.AddComponent<Camera>();
    }

    internal static void Destroy(params Component[] parts) { foreach (var part in parts) UnityEngine.Object.DestroyImmediate(part.gameObject); }
}
