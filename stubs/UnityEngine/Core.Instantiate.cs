// Stand-in for UnityEngine.Object.Instantiate's copying (UnityEngine.CoreModule): a GameObject hierarchy is
// deep-cloned with its components in the same order; fields that reference objects inside the copied hierarchy
// (also inside arrays, lists and structs) point at the copies; other references are shared.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>A stand-in container or event that copies itself for Instantiate, remapping the objects it holds.</summary>
    internal interface IInstantiateCopy { object CopyForInstantiate(Func<object, object> remap); }

    internal static class Cloning
    {
        private const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        private static readonly Dictionary<Type, FieldInfo[]> fieldCache = new();
        private static readonly HashSet<FieldInfo> engineOwned = new(new[]
        {
            F(typeof(Object), "instanceId"), F(typeof(Object), "destroyed"), F(typeof(Component), "owner"),
            F(typeof(Behaviour), "awoken"), F(typeof(Behaviour), "started"), F(typeof(GameObject), "components"),
            F(typeof(Transform), "children"), F(typeof(Transform), "parentTransform"),
        });
        private static FieldInfo F(Type t, string n) => t.GetField(n, Fields) ?? throw new MissingFieldException(t.Name, n);

        internal static Object Clone(Object original, Transform parent, bool worldPositionStays)
        {
            if (original is null || original.destroyed) throw new ArgumentException("The Object you want to instantiate is null.");
            var sourceRoot = original as GameObject ?? (original as Component)?.gameObject;
            if (sourceRoot == null)
            {
                var single = Construct(original.GetType());
                var one = new Dictionary<object, object>(ReferenceEqualityComparer.Instance) { [original] = single };
                CopyFields(original, single, one);
                single.name = original.name + "(Clone)";
                return single;
            }

            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<(Object from, Object to)>();
            var rootCopy = CopyShells(sourceRoot, map, pairs);
            foreach (var (from, to) in pairs) CopyFields(from, to, map);
            foreach (var (from, to) in pairs)
                if (from is Transform t) foreach (var child in t.children) ((Transform)map[child]).SetParent((Transform)to, false);
            rootCopy.name = sourceRoot.name + "(Clone)";

            var rt = rootCopy.transform;
            if (parent == null || worldPositionStays) { rt.localPosition = sourceRoot.transform.position; rt.localRotation = sourceRoot.transform.rotation; }
            if (parent != null) rt.SetParent(parent, worldPositionStays);

            foreach (var go in rootCopy.Subtree(false).ToArray())
                foreach (var b in go.GetComponents<Behaviour>()) if (b.isActiveAndEnabled) b.Activated();
            return original is Component c ? (Object)map[c] : rootCopy;
        }

        private static GameObject CopyShells(GameObject source, Dictionary<object, object> map, List<(Object, Object)> pairs)
        {
            var copy = new GameObject(true);
            map[source] = copy; pairs.Add((source, copy));
            foreach (var component in source.components)
            {
                if (component.destroyed) continue;
                var c = (Component)Construct(component.GetType());
                c.owner = copy; copy.components.Add(c);
                map[component] = c; pairs.Add((component, c));
            }
            foreach (var child in source.transform.children) CopyShells(child.gameObject, map, pairs);
            return copy;
        }

        internal static Object Construct(Type type)
        {
            var ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(IntPtr) }, null);
            return (Object)(ctor != null ? ctor.Invoke(new object[] { IntPtr.Zero }) : Activator.CreateInstance(type, true));
        }

        private static FieldInfo[] FieldsOf(Type type)
        {
            lock (fieldCache)
            {
                if (fieldCache.TryGetValue(type, out var cached)) return cached;
                var list = new List<FieldInfo>();
                for (var t = type; t != null && t != typeof(Il2CppSystem.Object) && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
                    list.AddRange(t.GetFields(Fields).Where(f => !engineOwned.Contains(f)));
                return fieldCache[type] = list.ToArray();
            }
        }

        private static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            if (from is Object native) ((Object)to).CopyNativeFrom(native);
            foreach (var f in FieldsOf(from.GetType())) f.SetValue(to, Remap(f.GetValue(from), map));
        }

        private static object Remap(object value, Dictionary<object, object> map)
        {
            switch (value)
            {
                case null or string or Delegate: return value;
                case Object o: return map.TryGetValue(o, out var copy) ? copy : o;
                case IInstantiateCopy own: return own.CopyForInstantiate(v => Remap(v, map));
                case Array array:
                    var newArray = (Array)array.Clone();
                    if (!array.GetType().GetElementType()!.IsPrimitive)
                        for (var i = 0; i < newArray.Length; i++) newArray.SetValue(Remap(array.GetValue(i), map), i);
                    return newArray;
                case IList list when value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    var newList = (IList)Activator.CreateInstance(value.GetType());
                    foreach (var item in list) newList.Add(Remap(item, map));
                    return newList;
                default:
                    var type = value.GetType();
                    if (!type.IsValueType || type.IsPrimitive || type.IsEnum || !HasReferences(type)) return value;
                    var boxed = RuntimeCopy(value);
                    CopyFields(value, boxed, map);
                    return boxed;
            }
        }

        private static object RuntimeCopy(object boxedStruct) => typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(boxedStruct, null);

        private static readonly Dictionary<Type, bool> hasReferences = new();
        private static bool HasReferences(Type type)
        {
            lock (hasReferences)
            {
                if (hasReferences.TryGetValue(type, out var known)) return known;
                hasReferences[type] = false;
                var result = type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .Any(f => !f.FieldType.IsValueType ? f.FieldType != typeof(string) : !f.FieldType.IsPrimitive && !f.FieldType.IsEnum && HasReferences(f.FieldType));
                return hasReferences[type] = result;
            }
        }
    }
}
