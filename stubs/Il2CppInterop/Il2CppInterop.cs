// Stand-in for Il2CppInterop, the bridge between managed plugins and an IL2CPP game runtime.
// Here there is no native runtime: object pointers are plain counters and the injector only
// remembers which managed types were registered.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        public Il2CppObjectBase(IntPtr pointer) { Pointer = pointer; }

        internal IntPtr Pointer { get; }
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    /// <summary>The array type that the engine's GetComponents calls return.</summary>
    public class Il2CppArrayBase<T> : IEnumerable<T>
    {
        private readonly T[] _items;

        internal Il2CppArrayBase(IEnumerable<T> items) { _items = new List<T>(items).ToArray(); }

        public int Length => _items.Length;
        public T this[int index] => _items[index];

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    using Il2CppInterop.Runtime.InteropTypes;

    public static class ClassInjector
    {
        private static readonly HashSet<Type> _registered = new HashSet<Type>();
        private static long _nextPointer;

        public static void RegisterTypeInIl2Cpp<T>() where T : class => _registered.Add(typeof(T));

        internal static bool IsRegistered(Type type) => _registered.Contains(type);

        /// <summary>Allocates the native object of a registered type; an unregistered type has none.</summary>
        public static IntPtr DerivedConstructorPointer<T>()
        {
            if (!IsRegistered(typeof(T)))
                throw new InvalidOperationException($"{typeof(T).FullName} is not registered in IL2CPP: call RegisterTypeInIl2Cpp first.");
            return new IntPtr(Interlocked.Increment(ref _nextPointer));
        }

        public static void DerivedConstructorBody(Il2CppObjectBase objectBase)
        {
            if (!IsRegistered(objectBase.GetType()) || objectBase.Pointer == IntPtr.Zero)
                throw new InvalidOperationException($"{objectBase.GetType().FullName} has no native object.");
        }
    }
}
