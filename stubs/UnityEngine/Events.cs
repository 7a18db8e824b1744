// Stand-in for UnityEngine.Events (UnityEngine.CoreModule, as seen through Il2CppInterop): UnityAction delegate
// wrappers (implicit from System delegates) and UnityEvent/UnityEvent<T0>. Invoke calls the persistent listeners
// (those set up in the scene/prefab; Instantiate copies them) and then the runtime ones (AddListener; not copied).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Events
{
    public sealed partial class UnityAction : Il2CppSystem.MulticastDelegate
    {
        public void Invoke() => ((System.Action)Target)?.Invoke();
        public static implicit operator UnityAction(System.Action d) => Wrap<UnityAction>(d);
        public static UnityAction operator +(UnityAction a, UnityAction b) => Combine(a, b);
        public static UnityAction operator -(UnityAction a, UnityAction b) => Without(a, b);
    }

    public sealed partial class UnityAction<T0> : Il2CppSystem.MulticastDelegate
    {
        public void Invoke(T0 arg0) => ((System.Action<T0>)Target)?.Invoke(arg0);
        public static implicit operator UnityAction<T0>(System.Action<T0> d) => Wrap<UnityAction<T0>>(d);
        public static UnityAction<T0> operator +(UnityAction<T0> a, UnityAction<T0> b) => Combine(a, b);
        public static UnityAction<T0> operator -(UnityAction<T0> a, UnityAction<T0> b) => Without(a, b);
    }

    public abstract partial class UnityEventBase : Il2CppSystem.Object, IInstantiateCopy
    {
        internal readonly List<Il2CppSystem.Delegate> persistent = new(), runtime = new();
        public int GetPersistentEventCount() => persistent.Count;
        public void RemoveAllListeners() => runtime.Clear();
        internal void AddCall(Il2CppSystem.Delegate call, bool isPersistent) { if (call != null) (isPersistent ? persistent : runtime).Add(call); }
        internal void RemoveCall(Il2CppSystem.Delegate call) { if (call != null) runtime.RemoveAll(c => Equals(c.Target, call.Target)); }
        internal Il2CppSystem.Delegate[] Calls => persistent.Concat(runtime).ToArray();
        object IInstantiateCopy.CopyForInstantiate(Func<object, object> remap)
        {
            var copy = (UnityEventBase)Activator.CreateInstance(GetType());
            copy.persistent.AddRange(persistent);
            return copy;
        }
    }

    public partial class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => AddCall(call, false);
        public void RemoveListener(UnityAction call) => RemoveCall(call);
        /// <summary>Host side: a listener as the scene or prefab sets it up (kept by Instantiate).</summary>
        public void AddPersistentListener(UnityAction call) => AddCall(call, true);
        public void Invoke() { foreach (UnityAction call in Calls) call.Invoke(); }
    }

    public partial class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => AddCall(call, false);
        public void RemoveListener(UnityAction<T0> call) => RemoveCall(call);
        /// <summary>Host side: a listener as the scene or prefab sets it up (kept by Instantiate).</summary>
        public void AddPersistentListener(UnityAction<T0> call) => AddCall(call, true);
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> call in Calls) call.Invoke(arg0); }
    }
}
