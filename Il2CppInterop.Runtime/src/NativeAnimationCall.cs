/*
 * Builds an IL2CPP method record by hand that points at a Unity engine internal call, then runs it
 * through il2cpp_runtime_invoke. The constructor first checks the requested signature against
 * fixed parameter counts, result classes and per-slot storage rules. It then resolves a native
 * invoker from a side library loaded next to this assembly, and allocates the name, the parameter
 * type array and a metadata 29.1 method record. Invoke passes that record with a null instance,
 * and Dispose frees what the constructor allocated, so the instance is unusable after Dispose or
 * after a failed constructor.
 */
using Il2CppInterop.Common;
using Il2CppInterop.Runtime.Runtime;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.MethodInfo;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace Il2CppInterop.Runtime.Injection;
#nullable enable
internal sealed class NativeAnimationCall : IDisposable
{
    /// <summary>
    /// Wraps the unmanaged method record. It stays null until the constructor finishes, which lets
    /// Invoke refuse a half-built instance.
    /// </summary>
    private INativeMethodInfoStruct? method;
    /// <summary>
    /// UTF-8 copy of the internal call name, which the method record points at, so it must live as
    /// long as the record; it is freed with FreeCoTaskMem to match StringToCoTaskMemUTF8.
    /// </summary>
    private IntPtr name;
    private bool disposed;
    /// <summary>
    /// HGlobal blocks other than the method record itself, which Dispose frees on its own through
    /// method.
    /// </summary>
    private readonly List<IntPtr> allocations = [];

    /// <summary>
    /// A static IL2CPP method over the engine internal call of that name, invoked through the
    /// native invoker of its signature. Parameters marked Storage are passed by reference.
    /// </summary>
    internal unsafe NativeAnimationCall(
        string name,
        IntPtr owner,
        Signature signature,
        IntPtr result,
        params (IntPtr Class, bool Storage)[] parameters)
    {
        // Everything is checked before the first allocation, so a refused call has nothing to free.
        ValidateSignature(signature, result, parameters);
        // Only the 29.1 record layout is filled in below, so any other method info handler is
        // refused before anything is allocated.
        if (owner == IntPtr.Zero ||
            UnityVersionHandler.methodInfoStructHandler is not NativeMethodInfoStructHandler_29_1)
        {
            throw new NotSupportedException("Native animation calls require an owner and the metadata 29 method layout.");
        }

        var invoker = Invokers.Resolve(signature);
        // A zero result means no internal call of that name is registered, and that case is
        // refused before any allocation.
        var target = IL2CPP.il2cpp_resolve_icall(name);
        if (target == IntPtr.Zero)
        {
            throw new NotSupportedException($"Unity has no internal call {name}.");
        }

        try
        {
            this.name = Marshal.StringToCoTaskMemUTF8(name);
            // Sized for at least one pointer so the allocation is never zero bytes; validation
            // already demands one to five parameters.
            var types = (Il2CppTypeStruct**)Marshal.AllocHGlobal(Math.Max(parameters.Length, 1) * IntPtr.Size);
            allocations.Add((IntPtr)types);
            for (var index = 0; index < parameters.Length; index++)
            {
                var klass = UnityVersionHandler.Wrap((Il2CppClass*)parameters[index].Class)!;
                // ThisArg is the class's by-reference type and ByValArg its plain type, so the
                // Storage flag decides which one IL2CPP sees for that slot.
                types[index] = (parameters[index].Storage ? klass.ThisArg : klass.ByValArg)!.TypePointer;
            }

            var info = (NativeMethodInfoStructHandler_29_1.Il2CppMethodInfo_29_1*)Marshal.AllocHGlobal(
                sizeof(NativeMethodInfoStructHandler_29_1.Il2CppMethodInfo_29_1));
            *info = default;
            // Both entry points go to the internal call, so the static method lands there
            // whichever one the runtime uses.
            info->methodPointer = info->virtualMethodPointer = target;
            info->invoker_method = invoker;
            info->name = this.name;
            info->klass = (Il2CppClass*)owner;
            info->return_type = UnityVersionHandler.Wrap((Il2CppClass*)result)!.ByValArg!.TypePointer;
            info->parameters = types;
            // The byte cast cannot overflow because validation caps the count at five.
            info->parameters_count = (byte)parameters.Length;
            info->flags = Il2CppMethodFlags.METHOD_ATTRIBUTE_PUBLIC | Il2CppMethodFlags.METHOD_ATTRIBUTE_STATIC;
            // Sets slot to ushort.MaxValue, which in IL2CPP means the method has no vtable slot.
            info->slot = ushort.MaxValue;
            method = UnityVersionHandler.Wrap((Il2CppMethodInfo*)info);
        }
        catch
        {
            // Frees whatever was allocated before the failure; method is still null, so a later
            // Invoke throws instead of running a partial record.
            Dispose();
            throw;
        }
    }

    internal unsafe IntPtr Invoke(void** arguments, out IntPtr exception)
    {
        if (disposed || this.method is null)
        {
            throw new ObjectDisposedException(nameof(NativeAnimationCall));
        }

        // Cleared so the caller can test it for zero afterwards; the runtime only writes it when
        // the call throws.
        exception = IntPtr.Zero;
        // The instance argument is zero because the record is flagged static.
        return IL2CPP.il2cpp_runtime_invoke(
            (IntPtr)this.method.MethodInfoPointer,
            IntPtr.Zero,
            arguments,
            ref exception);
    }

    /// <summary>
    /// Looks up the symbol in the same native library that supplies the invokers, loading it on
    /// first use.
    /// </summary>
    internal static IntPtr GetNativeExport(string symbol) => Invokers.GetExport(symbol);

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        // Set before freeing so a second Dispose returns at once.
        disposed = true;
        if (method is not null)
        {
            Marshal.FreeHGlobal(method.Pointer);
        }

        foreach (var allocation in allocations)
        {
            Marshal.FreeHGlobal(allocation);
        }

        if (name != IntPtr.Zero)
        {
            Marshal.FreeCoTaskMem(name);
        }

        method = null;
        name = IntPtr.Zero;
        allocations.Clear();
    }

    private static void ValidateSignature(
        Signature signature,
        IntPtr result,
        (IntPtr Class, bool Storage)[] parameters)
    {
        // A zero pointer from the store means the class is not resolved, so comparing parameters
        // and results against it would prove nothing.
        var boolClass = Il2CppClassPointerStore<bool>.NativeClassPtr;
        var intPtrClass = Il2CppClassPointerStore<IntPtr>.NativeClassPtr;
        var typeClass = Il2CppClassPointerStore<Il2CppSystem.Type>.NativeClassPtr;
        if (result == IntPtr.Zero || boolClass == IntPtr.Zero || intPtrClass == IntPtr.Zero ||
            typeClass == IntPtr.Zero)
        {
            throw new NotSupportedException("Native animation call type identities are unavailable.");
        }

        foreach (var parameter in parameters)
        {
            if (parameter.Class == IntPtr.Zero)
            {
                throw new ArgumentException("Native animation call parameters require exact class identities.");
            }
        }

        // Fixed arity per signature, for example VoidReferencePointersIntBool needs five
        // parameters.
        var expectedParameters = signature switch
        {
            Signature.VoidReferencePointersInt => 4,
            Signature.VoidReferencePointersIntBool => 5,
            Signature.BoolReferencesPointer or Signature.VoidReferenceIntReference => 3,
            Signature.VoidReferences or Signature.FloatReferenceInt => 2,
            Signature.PointerReference or Signature.ObjectReference or Signature.VoidReference or
                Signature.FloatReference or Signature.BoolReference or Signature.IntReference => 1,
            _ => throw new ArgumentOutOfRangeException(nameof(signature)),
        };
        // The result class must match by exact pointer; for example, VoidReferences requires the
        // Void class pointer.
        var expectedResult = signature switch
        {
            Signature.BoolReferencesPointer or Signature.BoolReference => boolClass,
            Signature.PointerReference => intPtrClass,
            Signature.ObjectReference => typeClass,
            Signature.VoidReference or Signature.VoidReferences or Signature.VoidReferenceIntReference or
                Signature.VoidReferencePointersInt or Signature.VoidReferencePointersIntBool =>
                Il2CppClassPointerStore<Il2CppSystem.Void>.NativeClassPtr,
            Signature.FloatReference or Signature.FloatReferenceInt =>
                Il2CppClassPointerStore<float>.NativeClassPtr,
            Signature.IntReference => Il2CppClassPointerStore<int>.NativeClassPtr,
            _ => throw new ArgumentOutOfRangeException(nameof(signature)),
        };
        if (parameters.Length != expectedParameters || result != expectedResult)
        {
            throw new ArgumentException("Native animation call signature does not match its invoker.");
        }

        for (var index = 0; index < expectedParameters; index++)
        {
            var pointerParameter = signature switch
            {
                Signature.VoidReferencePointersInt or Signature.VoidReferencePointersIntBool =>
                    index == 1 || index == 2,
                _ => signature == Signature.BoolReferencesPointer && index == 2,
            };
            var intParameter = signature switch
            {
                Signature.VoidReferenceIntReference or Signature.FloatReferenceInt => index == 1,
                Signature.VoidReferencePointersInt or Signature.VoidReferencePointersIntBool => index == 3,
                _ => false,
            };
            var boolParameter = signature == Signature.VoidReferencePointersIntBool && index == 4;
            var expectedStorage = pointerParameter || intParameter || boolParameter;
            // The check throws when Storage equals the computed flag, so pointer, int and bool
            // slots must have Storage false and every other slot Storage true. For example,
            // VoidReferencePointersIntBool needs slot 0 with Storage true, slots 1 and 2 with the
            // IntPtr class, slot 3 with the int class and slot 4 with the bool class, all four
            // with Storage false.
            if (parameters[index].Storage == expectedStorage ||
                (pointerParameter && parameters[index].Class != intPtrClass) ||
                (intParameter && parameters[index].Class != Il2CppClassPointerStore<int>.NativeClassPtr) ||
                (boolParameter && parameters[index].Class != boolClass))
            {
                throw new ArgumentException(
                    "Native animation call argument storage does not match its invoker.");
            }
        }
    }

    /// <summary>
    /// Finds the native invoker for each signature and the other exports of the side library.
    /// </summary>
    private static class Invokers
    {
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate IntPtr ResolveInvoker(uint abi, uint signature);

        /// <summary>
        /// Loaded at most once; Lazy also caches a failed load and rethrows it on later calls.
        /// </summary>
        private static readonly Lazy<IntPtr> Library = new(Load);

        internal static IntPtr Resolve(Signature signature)
        {
            // The delegate is built from the export again on each Resolve; only the library handle
            // is cached.
            var resolver = Marshal.GetDelegateForFunctionPointer<ResolveInvoker>(
                GetExport("Il2CppInterop_GetAnimationInvoker"));
            // Passes ABI version 1 and the numeric value of the Signature member; a zero result
            // means the library has no invoker for that pair.
            var result = resolver(1u, (uint)signature);
            if (result == IntPtr.Zero)
            {
                throw new NotSupportedException("The native animation invoker ABI is unavailable.");
            }

            return result;
        }

        internal static IntPtr GetExport(string symbol) => NativeLibrary.GetExport(Library.Value, symbol);

        private static IntPtr Load()
        {
            // Location is empty when the assembly was not loaded from a file, and then there is no
            // directory in which to look for the library.
            var location = typeof(NativeAnimationCall).Assembly.Location;
            if (string.IsNullOrEmpty(location))
            {
                throw new NotSupportedException(
                    "Native animation invokers require a file-backed runtime assembly.");
            }
            return NativeLibrary.Load(Path.Combine(
                Path.GetDirectoryName(location)!,
                "Il2CppInterop.Native.dll"));
        }
    }
    /// <summary>
    /// Members are sent to the native resolver by their numeric value, so inserting or reordering
    /// members changes which invoker each one selects.
    /// </summary>
    internal enum Signature
    {
        BoolReferencesPointer,
        PointerReference,
        ObjectReference,
        VoidReference,
        VoidReferences,
        VoidReferenceIntReference,
        FloatReference,
        FloatReferenceInt,
        BoolReference,
        IntReference,
        VoidReferencePointersInt,
        VoidReferencePointersIntBool,
    }
}
