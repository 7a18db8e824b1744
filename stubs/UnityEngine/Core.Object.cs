// Stand-in for UnityEngine's object model (UnityEngine.CoreModule): Object, GameObject, Component, Behaviour,
// MonoBehaviour, ScriptableObject, Resources. Destroyed objects compare equal to null; Destroy takes effect at
// the end of the frame (StandIn.Host.Frame), DestroyImmediate at once.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags] public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public partial class Object : Il2CppSystem.Object
    {
        internal static readonly List<Object> All = new();
        internal static readonly List<Object> PendingDestroy = new();
        private static int nextId;
        private readonly int instanceId;
        private string ownName = "";
        internal bool destroyed;

        public Object() { instanceId = ++nextId; All.Add(this); }
        public Object(IntPtr pointer) : base(pointer) { instanceId = ++nextId; All.Add(this); }

        public virtual string name { get => ownName; set => ownName = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => instanceId;
        public override string ToString() => destroyed ? "null" : $"{name} ({GetType().FullName})";
        public override int GetHashCode() => instanceId;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;

        private static bool IsNull(Object o) => o is null || o.destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t) { if (!IsNull(obj) && !PendingDestroy.Contains(obj)) PendingDestroy.Add(obj); }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) { if (!IsNull(obj)) obj.DestroyNow(); }
        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>Runs the destroys queued by Destroy (the host calls this at the end of each frame).</summary>
        internal static void FlushDestroys()
        {
            while (PendingDestroy.Count > 0)
            {
                var batch = PendingDestroy.ToArray(); PendingDestroy.Clear();
                foreach (var obj in batch) if (!obj.destroyed) obj.DestroyNow();
            }
        }

        internal virtual void DestroyNow() { destroyed = true; All.Remove(this); PendingDestroy.Remove(this); }

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object =>
            All.OfType<T>().Where(o => !o.destroyed && InScene(o, includeInactive)).ToArray();
        public static Object[] FindObjectsOfType(Type type) => All.Where(o => type.IsInstanceOfType(o) && !o.destroyed && InScene(o, false)).ToArray();
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => FindObjectsOfType<T>(includeInactive).FirstOrDefault();

        private static bool InScene(Object o, bool includeInactive) => o switch
        {
            GameObject go => includeInactive || go.activeInHierarchy,
            Component c => c.gameObject is { } go && (includeInactive || go.activeInHierarchy),
            _ => false,
        };

        public static T Instantiate<T>(T original) where T : Object => (T)Cloning.Clone(original, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloning.Clone(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Cloning.Clone(original, parent, worldPositionStays);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var copy = (T)Cloning.Clone(original, null, false);
            (copy as GameObject ?? (copy as Component)?.gameObject)?.transform.SetPositionAndRotation(position, rotation);
            return copy;
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            var copy = (T)Cloning.Clone(original, parent, true);
            (copy as GameObject ?? (copy as Component)?.gameObject)?.transform.SetPositionAndRotation(position, rotation);
            return copy;
        }
        public static Object Instantiate(Object original) => Cloning.Clone(original, null, false);
    }

    public sealed partial class GameObject : Object
    {
        internal readonly List<Component> components = new();
        private bool active = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Attach(components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
            foreach (var type in components) if (type != typeof(Transform) && type != typeof(RectTransform)) AddComponent(type);
        }
        internal GameObject(bool bare) { }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool CompareTag(string tag) => this.tag == tag;
        public bool activeSelf => active;
        public bool activeInHierarchy => !destroyed && active && (transform.parent is not { } p || p.gameObject.activeInHierarchy);
        public bool isStatic { get; set; }

        public void SetActive(bool value)
        {
            if (active == value) return;
            var before = Behaviours(true).Where(b => b.isActiveAndEnabled).ToList();
            active = value;
            if (value) foreach (var b in Behaviours(true)) { if (b.isActiveAndEnabled) b.Activated(); }
            else foreach (var b in before) b.Call("OnDisable");
        }

        internal IEnumerable<Behaviour> Behaviours(bool children) => (children ? GetComponentsInChildren<Behaviour>(true) : GetComponents<Behaviour>());

        internal void Attach(Component component)
        {
            component.owner = this;
            if (component is Transform && components.Count > 0 && components[0] is Transform old && old is not RectTransform && component is RectTransform rect)
            { rect.TakeOver(old); components[0] = rect; old.owner = null; old.DestroyNow(); return; }
            components.Add(component);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (type == typeof(Transform)) return transform;
            if (type == typeof(RectTransform) && transform is RectTransform existing) return existing;
            var ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(IntPtr) }, null);
            var component = (Component)(ctor != null ? ctor.Invoke(new object[] { IntPtr.Zero }) : Activator.CreateInstance(type, true));
            Attach(component);
            if (component is Behaviour b) b.Added();
            return component;
        }

        public T GetComponent<T>() => components.Where(c => !c.destroyed).OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();
        public Component[] GetComponents(Type type) => components.Where(c => !c.destroyed && type.IsInstanceOfType(c)).ToArray();

        internal IEnumerable<GameObject> Subtree(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (var child in transform.children.ToArray()) foreach (var go in child.gameObject.Subtree(includeInactive)) yield return go;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Subtree(includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => Subtree(includeInactive).SelectMany(g => g.GetComponents(type)).ToArray();
        public Component GetComponentInChildren(Type type, bool includeInactive = false) => GetComponentsInChildren(type, includeInactive).FirstOrDefault();

        internal IEnumerable<GameObject> Ancestry(bool includeInactive)
        {
            for (var t = transform; t != null; t = t.parent) if (includeInactive || t.gameObject.activeInHierarchy) yield return t.gameObject;
        }
        public T[] GetComponentsInParent<T>() => GetComponentsInParent<T>(false);
        public T[] GetComponentsInParent<T>(bool includeInactive) => Ancestry(includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => GetComponentsInParent<T>(includeInactive).FirstOrDefault();
        public Component GetComponentInParent(Type type) => Ancestry(false).Select(g => g.GetComponent(type)).FirstOrDefault(c => c != null);

        public static GameObject Find(string name) => All.OfType<GameObject>().FirstOrDefault(g => !g.destroyed && g.activeInHierarchy && g.name == name);

        internal override void DestroyNow()
        {
            if (destroyed) return;
            foreach (var child in transform.children.ToArray()) child.gameObject.DestroyNow();
            foreach (var c in components.Skip(1).Reverse().ToArray()) c.DestroyNow();
            transform.Detach();
            base.DestroyNow();
            transform.DestroyNow();
        }
    }

    public partial class Component : Object
    {
        internal GameObject owner;
        public Component() { }
        public Component(IntPtr pointer) : base(pointer) { }

        public GameObject gameObject => owner;
        public Transform transform => owner?.transform;
        public override string name { get => owner?.name ?? base.name; set { if (owner != null) owner.name = value; else base.name = value; } }
        public string tag { get => owner.tag; set => owner.tag = value; }
        public bool CompareTag(string tag) => owner.CompareTag(tag);

        public T GetComponent<T>() => owner.GetComponent<T>();
        public Component GetComponent(Type type) => owner.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => owner.TryGetComponent(out component);
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        public Component[] GetComponents(Type type) => owner.GetComponents(type);
        public T[] GetComponentsInChildren<T>() => owner.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => owner.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInChildren<T>() => owner.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => owner.GetComponentInChildren<T>(includeInactive);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => owner.GetComponentsInChildren(type, includeInactive);
        public Component GetComponentInChildren(Type type, bool includeInactive = false) => owner.GetComponentInChildren(type, includeInactive);
        public T[] GetComponentsInParent<T>() => owner.GetComponentsInParent<T>(false);
        public T[] GetComponentsInParent<T>(bool includeInactive) => owner.GetComponentsInParent<T>(includeInactive);
        public T GetComponentInParent<T>() => owner.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => owner.GetComponentInParent<T>(includeInactive);
        public Component GetComponentInParent(Type type) => owner.GetComponentInParent(type);

        internal override void DestroyNow()
        {
            if (destroyed) return;
            if (this is Transform && owner is { destroyed: false }) return; // a Transform goes only with its GameObject
            if (this is Behaviour b && owner != null && b.awoken) { if (b.isActiveAndEnabled) b.Call("OnDisable"); b.Call("OnDestroy"); }
            base.DestroyNow();
        }
    }

    public partial class Behaviour : Component
    {
        private bool enabledSelf = true;
        internal bool awoken, started;
        public Behaviour() { }
        public Behaviour(IntPtr pointer) : base(pointer) { }

        public bool enabled
        {
            get => enabledSelf;
            set
            {
                if (enabledSelf == value) return;
                var was = isActiveAndEnabled; enabledSelf = value;
                if (!was && isActiveAndEnabled) Activated(); else if (was && !isActiveAndEnabled) Call("OnDisable");
            }
        }
        public bool isActiveAndEnabled => !destroyed && enabledSelf && owner != null && owner.activeInHierarchy;

        internal void Added() { if (owner.activeInHierarchy) Activated(); }
        internal void Activated()
        {
            if (!awoken) { awoken = true; Call("Awake"); }
            if (isActiveAndEnabled) Call("OnEnable");
        }

        private static readonly Dictionary<(Type, string), MethodInfo> messages = new();

        /// <summary>Calls a Unity message (Awake, Update, ...) declared on this behaviour's class, as Unity finds them by name.</summary>
        internal void Call(string message)
        {
            if (this is not MonoBehaviour) return;
            var key = (GetType(), message);
            MethodInfo method;
            lock (messages)
                if (!messages.TryGetValue(key, out method))
                {
                    for (var t = GetType(); method == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                        method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    messages[key] = method;
                }
            if (method == null) return;
            try { method.Invoke(this, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }
    }

    public partial class MonoBehaviour : Behaviour
    {
        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr pointer) : base(pointer) { }
        public bool useGUILayout { get; set; } = true;
    }

    public partial class ScriptableObject : Object
    {
        public ScriptableObject() { }
        public ScriptableObject(IntPtr pointer) : base(pointer) { }
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(IntPtr) }, null);
            return (ScriptableObject)(ctor != null ? ctor.Invoke(new object[] { IntPtr.Zero }) : Activator.CreateInstance(type, true));
        }
    }

    public static partial class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.All.OfType<T>().Where(o => !o.destroyed).ToArray();
        public static Object[] FindObjectsOfTypeAll(Type type) => Object.All.Where(o => !o.destroyed && type.IsInstanceOfType(o)).ToArray();
    }
}
