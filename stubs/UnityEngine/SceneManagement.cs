// Stand-in for UnityEngine.SceneManagement (Scene, SceneManager) and GameObject.scene, used by the rendering
// optimizations and the runtime scheduler. One scene is loaded and active from the start; CreateScene adds one.
// A GameObject belongs to the active scene.
using System.Collections.Generic;
using System;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine.SceneManagement
{
    public partial struct Scene
    {
        internal Scene(int handle) { this.handle = handle; }
        public int handle { get; }
        public string name => SceneManager.Find(handle)?.Name;
        public bool isLoaded => SceneManager.Find(handle)?.Loaded == true;
        public bool IsValid() => SceneManager.Find(handle) != null;
        public GameObject[] GetRootGameObjects()
        {
            int own = handle;
            return Object.All.OfType<GameObject>().Where(g => !g.destroyed && g.transform.parent == null && g.scene.handle == own).ToArray();
        }
    }

    public static partial class SceneManager
    {
        internal sealed class Entry { internal int Handle; internal string Name; internal bool Loaded = true; }
        private static readonly List<Entry> scenes = [new Entry { Handle = 1, Name = "Stand-in" }];
        private static Entry active = scenes[0];

        internal static Entry Find(int handle) => scenes.FirstOrDefault(s => s.Handle == handle);
        public static int sceneCount => scenes.Count;
        public static Scene GetSceneAt(int index) => new(scenes[index].Handle);
        public static Scene GetActiveScene() => new(active.Handle);
        public static Scene CreateScene(string sceneName)
        {
            var entry = new Entry { Handle = scenes.Max(s => s.Handle) + 1, Name = sceneName };
            scenes.Add(entry);
            return new Scene(entry.Handle);
        }
    }
}

namespace UnityEngine
{
    public partial class GameObject
    {
        public Scene scene => SceneManager.GetActiveScene();
    }
}
