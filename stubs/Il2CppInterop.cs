// Stand-in for Il2CppInterop, which can't be had here: only what the plug-in calls.
using System.Collections.Generic;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static nint _last;
        // A number of its own stands in for each object's native pointer.
        public nint Pointer { get; } = ++_last;
        public T? TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static System.Type Of<T>() => typeof(T);
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppReferenceArray<T> : List<T>
    {
        public Il2CppReferenceArray(T[] items) : base(items) { }
    }
}
