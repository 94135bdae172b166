// Stand-in for Il2CppInterop and the Il2CppSystem types the mod uses: arrays, types, casts and
// delegates over plain managed objects, since no Il2Cpp runtime runs here.
namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase { public T? TryCast<T>() where T : Il2CppObjectBase => this as T; }
}
namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public sealed class Il2CppStructArray<T> where T : struct
    {
        private readonly T[] _items;
        public Il2CppStructArray(int length) => _items = new T[length];
        public int Length => _items.Length;
        public T this[int index] { get => _items[index]; set => _items[index] = value; }
    }
}
namespace Il2CppInterop.Runtime
{
    public static class Il2CppType { public static Il2CppSystem.Type Of<T>() => new(typeof(T)); }
}
namespace Il2CppSystem
{
    public sealed class Type { public readonly System.Type Managed; public Type(System.Type managed) => Managed = managed; }
    /// <summary>Wraps a managed delegate; Invoke calls what is subscribed.</summary>
    public abstract class Delegate
    {
        internal readonly System.Action Inner;
        protected Delegate(System.Action inner) => Inner = inner;
        public void Invoke() => Inner();
    }
    public sealed class Action : Delegate
    {
        private Action(System.Action inner) : base(inner) { }
        public static implicit operator Action(System.Action inner) => new(inner);
        public static Action? operator +(Action? a, Action? b) => a == null ? b : b == null ? a : new(a.Inner + b.Inner);
        public static Action? operator -(Action? a, Action? b) => a == null || b == null ? a : System.Delegate.Remove(a.Inner, b.Inner) is System.Action rest ? new(rest) : null;
    }
}
