// Stand-in for Il2Cppmscorlib's Il2CppSystem.Collections.Generic: List, Dictionary, HashSet, LinkedList, Queue as thin
// wrappers over the .NET collections, and the interface wrappers (IList, ICollection, IReadOnlyCollection,
// IEnumerable) that Cast<T>() builds over another collection's Pointer.
using System;
using System.Collections;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes;
using G = System.Collections.Generic;

namespace Il2CppSystem.Collections.Generic
{
    public partial class List<T> : Object, G.IList<T>, G.IReadOnlyList<T>, UnityEngine.IInstantiateCopy
    {
        private G.List<T> items;
        public List() { items = new(); OnCreated(); }
        public List(int capacity) { items = new(capacity); OnCreated(); }
        public List(IntPtr pointer) : base(pointer) { items = new(); OnCreated(); }
        public List(G.IEnumerable<T> collection) { items = new(collection); OnCreated(); }
        public int Count => items.Count;
        public int Capacity { get => items.Capacity; set => items.Capacity = value; }
        public bool IsReadOnly => false;
        public T this[int index] { get => items[index]; set => items[index] = value; }
        public void Add(T item) => items.Add(item);
        public void AddRange(G.IEnumerable<T> collection) => items.AddRange(collection);
        public void Insert(int index, T item) => items.Insert(index, item);
        public bool Remove(T item) => items.Remove(item);
        public void RemoveAt(int index) => items.RemoveAt(index);
        public int RemoveAll(Predicate<T> match) => items.RemoveAll(x => match.Invoke(x));
        public void Clear() => items.Clear();
        public bool Contains(T item) => items.Contains(item);
        public int IndexOf(T item) => items.IndexOf(item);
        public T Find(Predicate<T> match) => items.Find(x => match.Invoke(x));
        public bool Exists(Predicate<T> match) => items.Exists(x => match.Invoke(x));
        public void Sort(G.IComparer<T> comparer) => items.Sort(comparer);
        public T[] ToArray() => items.ToArray();
        public void CopyTo(T[] array, int arrayIndex) => items.CopyTo(array, arrayIndex);
        public G.IEnumerator<T> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
        object UnityEngine.IInstantiateCopy.CopyForInstantiate(System.Func<object, object> remap) => new List<T>(items.Select(i => (T)remap(i)));
    }

    public partial class Dictionary<TKey, TValue> : Object, G.IEnumerable<G.KeyValuePair<TKey, TValue>>
    {
        private readonly G.Dictionary<TKey, TValue> items = new();
        public Dictionary() { }
        public Dictionary(IntPtr pointer) : base(pointer) { }
        public int Count => items.Count;
        public TValue this[TKey key] { get => items[key]; set => items[key] = value; }
        public G.Dictionary<TKey, TValue>.KeyCollection Keys => items.Keys;
        public G.Dictionary<TKey, TValue>.ValueCollection Values => items.Values;
        public void Add(TKey key, TValue value) => items.Add(key, value);
        public bool TryAdd(TKey key, TValue value) => items.TryAdd(key, value);
        public bool Remove(TKey key) => items.Remove(key);
        public bool ContainsKey(TKey key) => items.ContainsKey(key);
        public bool ContainsValue(TValue value) => items.ContainsValue(value);
        public bool TryGetValue(TKey key, out TValue value) => items.TryGetValue(key, out value);
        public void Clear() => items.Clear();
        public G.IEnumerator<G.KeyValuePair<TKey, TValue>> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    public partial class HashSet<T> : Object, G.IEnumerable<T>
    {
        private readonly G.HashSet<T> items = new();
        public HashSet() { }
        public HashSet(IntPtr pointer) : base(pointer) { }
        public int Count => items.Count;
        public bool Add(T item) => items.Add(item);
        public bool Remove(T item) => items.Remove(item);
        public bool Contains(T item) => items.Contains(item);
        public void Clear() => items.Clear();
        public G.IEnumerator<T> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    public partial class Queue<T> : Object, G.IEnumerable<T>
    {
        private readonly G.Queue<T> items = new();
        public Queue() { }
        public Queue(IntPtr pointer) : base(pointer) { }
        public int Count => items.Count;
        public void Enqueue(T item) => items.Enqueue(item);
        public T Dequeue() => items.Dequeue();
        public T Peek() => items.Peek();
        public bool Contains(T item) => items.Contains(item);
        public void Clear() => items.Clear();
        public G.IEnumerator<T> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    public sealed partial class LinkedListNode<T> : Object
    {
        internal G.LinkedListNode<T> node;
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<G.LinkedListNode<T>, LinkedListNode<T>> wrappers = new();
        internal static LinkedListNode<T> Of(G.LinkedListNode<T> n) => n == null ? null : wrappers.GetValue(n, k => new LinkedListNode<T> { node = k });
        public T Value { get => node.Value; set => node.Value = value; }
        public LinkedListNode<T> Next => Of(node.Next);
        public LinkedListNode<T> Previous => Of(node.Previous);
    }

    public partial class LinkedList<T> : Object, G.IEnumerable<T>
    {
        private readonly G.LinkedList<T> items = new();
        public LinkedList() { }
        public LinkedList(IntPtr pointer) : base(pointer) { }
        public int Count => items.Count;
        public LinkedListNode<T> First => LinkedListNode<T>.Of(items.First);
        public LinkedListNode<T> Last => LinkedListNode<T>.Of(items.Last);
        public LinkedListNode<T> AddLast(T value) => LinkedListNode<T>.Of(items.AddLast(value));
        public LinkedListNode<T> AddFirst(T value) => LinkedListNode<T>.Of(items.AddFirst(value));
        public bool Remove(T value) => items.Remove(value);
        public void Remove(LinkedListNode<T> node) => items.Remove(node.node);
        public bool Contains(T value) => items.Contains(value);
        public void Clear() => items.Clear();
        public G.IEnumerator<T> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    /// <summary>Interface wrappers: made by Cast/TryCast over another collection's Pointer; they act on that collection.</summary>
    [Il2CppInterface]
    public partial class IEnumerable<T> : Object, G.IEnumerable<T>
    {
        public IEnumerable(IntPtr pointer) : base(pointer) { }
        protected object Target => Il2CppObjectBase.FromPointer(Pointer);
        public G.IEnumerator<T> GetEnumerator() => ((G.IEnumerable<T>)Target).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
    [Il2CppInterface]
    public partial class IReadOnlyCollection<T> : IEnumerable<T>
    {
        public IReadOnlyCollection(IntPtr pointer) : base(pointer) { }
        public int Count => Target is ICollection c ? c.Count : Target is G.IReadOnlyCollection<T> r ? r.Count : this.Count();
    }
    [Il2CppInterface]
    public partial class ICollection<T> : IReadOnlyCollection<T>
    {
        public ICollection(IntPtr pointer) : base(pointer) { }
        public void Add(T item) => ((G.ICollection<T>)Target).Add(item);
        public bool Remove(T item) => ((G.ICollection<T>)Target).Remove(item);
        public bool Contains(T item) => ((G.ICollection<T>)Target).Contains(item);
        public void Clear() => ((G.ICollection<T>)Target).Clear();
    }
    [Il2CppInterface]
    public partial class IList<T> : ICollection<T>
    {
        public IList(IntPtr pointer) : base(pointer) { }
        public T this[int index] { get => ((G.IList<T>)Target)[index]; set => ((G.IList<T>)Target)[index] = value; }
        public int IndexOf(T item) => ((G.IList<T>)Target).IndexOf(item);
        public void Insert(int index, T item) => ((G.IList<T>)Target).Insert(index, item);
        public void RemoveAt(int index) => ((G.IList<T>)Target).RemoveAt(index);
    }
}
