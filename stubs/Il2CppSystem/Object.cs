// Stand-in for Il2Cppmscorlib's core types: Il2CppSystem.Object (base of every interop wrapper of a managed
// IL2CPP object), Il2CppSystem.Type, the delegate wrappers (Action, Func; implicit from System delegates) and ValueTuple.
using System;
using System.Linq;

namespace Il2CppSystem
{
    public partial class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public Object() { }
        public Object(IntPtr pointer) : base(pointer) { }
        public Type GetIl2CppType() => Type.From(GetType());
    }

    /// <summary>The IL2CPP type of an object; names are the game's (Il2CppSystem.X is System.X there).</summary>
    public partial class Type : Object
    {
        private System.Type type;
        public static Type From(System.Type type) => new() { type = type };
        public string Name => type.Name;
        public string FullName => type.FullName is { } n && n.StartsWith("Il2CppSystem.") ? n.Substring(3) : type.FullName;
        public string Namespace => type.Namespace;
        public bool IsAssignableFrom(Type other) => type.IsAssignableFrom(other.type);
        public override string ToString() => FullName;
        public override bool Equals(object o) => o is Type t && t.type == type;
        public override int GetHashCode() => type.GetHashCode();
    }

    /// <summary>An IL2CPP delegate wrapping a .NET one; + and - combine and remove as for .NET delegates.</summary>
    public abstract partial class Delegate : Object
    {
        protected System.Delegate target;
        public System.Delegate Target => target;
        public object DynamicInvoke(params object[] args) => target?.DynamicInvoke(args);
        protected static TD Combine<TD>(TD a, TD b) where TD : Delegate, new() => new() { target = System.Delegate.Combine(a?.target, b?.target) };
        protected static TD Without<TD>(TD a, TD b) where TD : Delegate, new() { var t = System.Delegate.Remove(a?.target, b?.target); return t == null ? null : new() { target = t }; }
        protected static TD Wrap<TD>(System.Delegate d) where TD : Delegate, new() => d == null ? null : new() { target = d };
    }
    public abstract partial class MulticastDelegate : Delegate { }

    public sealed partial class Action : MulticastDelegate
    {
        public void Invoke() => ((System.Action)target)?.Invoke();
        public static implicit operator Action(System.Action d) => Wrap<Action>(d);
        public static Action operator +(Action a, Action b) => Combine(a, b);
        public static Action operator -(Action a, Action b) => Without(a, b);
    }
    public sealed partial class Action<T> : MulticastDelegate
    {
        public void Invoke(T arg) => ((System.Action<T>)target)?.Invoke(arg);
        public static implicit operator Action<T>(System.Action<T> d) => Wrap<Action<T>>(d);
        public static Action<T> operator +(Action<T> a, Action<T> b) => Combine(a, b);
        public static Action<T> operator -(Action<T> a, Action<T> b) => Without(a, b);
    }
    public sealed partial class Action<T1, T2> : MulticastDelegate
    {
        public void Invoke(T1 a1, T2 a2) => ((System.Action<T1, T2>)target)?.Invoke(a1, a2);
        public static implicit operator Action<T1, T2>(System.Action<T1, T2> d) => Wrap<Action<T1, T2>>(d);
        public static Action<T1, T2> operator +(Action<T1, T2> a, Action<T1, T2> b) => Combine(a, b);
        public static Action<T1, T2> operator -(Action<T1, T2> a, Action<T1, T2> b) => Without(a, b);
    }
    public sealed partial class Func<TResult> : MulticastDelegate
    {
        public TResult Invoke() => ((System.Func<TResult>)target).Invoke();
        public static implicit operator Func<TResult>(System.Func<TResult> d) => Wrap<Func<TResult>>(d);
    }
    public sealed partial class Func<T, TResult> : MulticastDelegate
    {
        public TResult Invoke(T arg) => ((System.Func<T, TResult>)target).Invoke(arg);
        public static implicit operator Func<T, TResult>(System.Func<T, TResult> d) => Wrap<Func<T, TResult>>(d);
    }

    public partial struct ValueTuple<T1, T2, T3, T4>
    {
        public T1 Item1; public T2 Item2; public T3 Item3; public T4 Item4;
        public ValueTuple(T1 item1, T2 item2, T3 item3, T4 item4) { Item1 = item1; Item2 = item2; Item3 = item3; Item4 = item4; }
    }
}
