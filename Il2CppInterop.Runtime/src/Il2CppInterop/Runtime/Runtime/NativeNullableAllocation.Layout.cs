using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.Class;

namespace Il2CppInterop.Runtime.Runtime;

internal static partial class NativeNullableAllocation
{
    /// <summary>IL2CPP_PROFILE_ALLOCATIONS in the profiler flags.</summary>
    private const int ProfileAllocations = 1 << 7;

    private sealed unsafe partial class Layout
    {
        /// <summary>
        /// The allocation shape of klass as Object::New chooses it: pointer-free, conservatively
        /// scanned, or typed by the class's GC descriptor. The class must be sized already.
        /// </summary>
        internal Layout(nint klass)
        {
            binding = Shared.Value;
            binding.RequireCurrent();
            var native = (NativeClassStructHandler_29_1.Il2CppClass_29_1*)klass;
            if (klass == nint.Zero ||
                (native->_bitfield1 & NativeClassStructHandler_29_1.Il2CppClass_29_1.Bitfield1.size_inited) == 0 ||
                native->instance_size < (uint)sizeof(Il2CppObject))
                throw new ArgumentException("Nullable storage requires a sized native class.", nameof(klass));
            this.klass = klass;
            size = (int)native->instance_size;
            references = (native->_bitfield0 & NativeClassStructHandler_29_1.Il2CppClass_29_1.Bitfield0.has_references) != 0;
            typed = references && native->gc_desc != nint.Zero;
        }

        /// <summary>
        /// A new, zeroed object of the class, counted and reported to an allocation profiler as
        /// Object::New does.
        /// </summary>
        internal nint Allocate()
        {
            binding.RequireCurrent();
            // Boehm's allocation kinds: 0 holds no pointers, 1 is scanned conservatively.
            var value = typed ? binding.Typed((nuint)size, klass) : binding.Raw((nuint)size, references ? 1 : 0);
            if (value == nint.Zero)
                throw new OutOfMemoryException("IL2CPP could not allocate nullable storage.");
            if (!typed)
            {
                new Span<byte>((void*)value, size).Clear();
                ((Il2CppObject*)value)->klass = klass;
            }
            Interlocked.Increment(ref *(long*)binding.ObjectCount);
            if ((*(int*)binding.ProfilerFlags & ProfileAllocations) != 0)
                binding.Profile(value, klass);
            return value;
        }
    }
}
