/*
 * Connects managed callback failures and return values to a native helper that must run on one
 * exact Windows x64 IL2CPP layout. The Binding object, built once on first use, checks that
 * layout, hands the helper the IL2CPP exports and corlib pointer, and resolves the fixed entry
 * points. Later entries are looked up by numeric kind, and the Get*Kind methods compute those
 * kinds from argument and result types. Callers pick a target and invoker pair, build a method
 * record with CreateTargetMethod, claim a frame per method, and then report exceptions through
 * TryCapture or keep returned references alive through the Preserve methods.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using Il2CppInterop.Common;
using Il2CppInterop.Runtime.Runtime;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.MethodInfo;
using Il2CppInterop.Runtime.Startup;

namespace Il2CppInterop.Runtime.Injection;

internal static class NativeCallbackExceptions
{
    /// <summary>
    /// Passed by reference to the configure export; its marshalled size must equal 64 bytes, eight
    /// pointer-sized fields on x64, or Binding refuses to run.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Configuration
    {
        internal nint VoidInvoker, StringInvoker, Corlib, ExceptionFromName, Raise, HandleNew, HandleGet, HandleFree;
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate uint Configure(uint abi, ref Configuration config, uint size);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint Entry(uint abi, uint kind);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private unsafe delegate uint RecordFailure(uint abi, nint frame, nint exception, uint type, byte* message);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint ClaimFrame(uint abi, nint method);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate uint RetainReturn(uint abi, nint frame, nint value);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint RetainReturnReference(uint abi, nint frame, nint value);

    /// <summary>
    /// A method record with one extra pointer after it; Binding requires 96 bytes in total with
    /// Trampoline at offset 88, directly after the 88-byte metadata.
    /// </summary>
    internal struct TargetMethod
    {
        internal NativeMethodInfoStructHandler_29_1.Il2CppMethodInfo_29_1 Metadata;
        internal nint Trampoline;
    }

    /// <summary>
    /// Every other lazy value reads Shared.Value first, so the native side is configured before any
    /// entry is resolved. A failure in the Binding constructor is cached by Lazy and thrown again
    /// on later reads.
    /// </summary>
    private static readonly Lazy<Binding> Shared = new(() => new Binding());
    /// <summary>
    /// Entry kinds 4 and 5 under abi 2 give the target and invoker.
    /// </summary>
    private static readonly Lazy<(nint Target, nint Invoker)> BooleanObject = new(() =>
    {
        _ = Shared.Value;
        var entry = Marshal.GetDelegateForFunctionPointer<Entry>(NativeAnimationCall.GetNativeExport("Il2CppInterop_GetCallbackExceptionEntry"));
        return (Binding.RequireEntry(entry, 2, 4), Binding.RequireEntry(entry, 2, 5));
    });
    private static readonly Lazy<(nint Target, nint Invoker)> Boolean = new(() =>
    {
        _ = Shared.Value;
        var entry = Marshal.GetDelegateForFunctionPointer<Entry>(NativeAnimationCall.GetNativeExport("Il2CppInterop_GetCallbackExceptionEntry"));
        return (Binding.RequireEntry(entry, 2, 6), Binding.RequireEntry(entry, 2, 7));
    });
    private static readonly Lazy<(nint Target, nint Invoker)> Reference = new(() =>
    {
        _ = Shared.Value;
        var entry = Marshal.GetDelegateForFunctionPointer<Entry>(NativeAnimationCall.GetNativeExport("Il2CppInterop_GetCallbackExceptionEntry"));
        return (Binding.RequireEntry(entry, 2, 8), Binding.RequireEntry(entry, 2, 9));
    });
    private static readonly Lazy<RetainReturn> ReturnRoot = new(() =>
    {
        _ = Shared.Value;
        var entry = Marshal.GetDelegateForFunctionPointer<Entry>(NativeAnimationCall.GetNativeExport("Il2CppInterop_GetCallbackExceptionEntry"));
        return Marshal.GetDelegateForFunctionPointer<RetainReturn>(Binding.RequireEntry(entry, 1, 4));
    });
    private static readonly Lazy<RetainReturnReference> ValueReturnRoot = new(() =>
    {
        _ = Shared.Value;
        var entry = Marshal.GetDelegateForFunctionPointer<Entry>(NativeAnimationCall.GetNativeExport("Il2CppInterop_GetCallbackExceptionEntry"));
        return Marshal.GetDelegateForFunctionPointer<RetainReturnReference>(Binding.RequireEntry(entry, 1, 5));
    });

    /// <summary>
    /// The two direct targets pair with invokers built from Action and Action&lt;string&gt;, so
    /// only zero or one parameter is accepted.
    /// </summary>
    internal static (nint Target, nint Invoker) GetDirectTarget(int parameterCount) => parameterCount switch
    {
        0 => (Shared.Value.VoidTarget, Shared.Value.VoidInvoker),
        1 => (Shared.Value.StringTarget, Shared.Value.StringInvoker),
        _ => throw new ArgumentOutOfRangeException(nameof(parameterCount)),
    };
    /// <summary>
    /// Returns the frame handle that TryCapture, PreserveReturn and PreserveValueReferenceReturn
    /// expect for this method.
    /// </summary>
    internal static nint Claim(nint method) => Shared.Value.Claim(1, method);

    /// <summary>
    /// A method record served through a callback target: entries are the target, which becomes
    /// the method pointer, and its invoker; body, the managed method the target calls with the
    /// same arguments, follows the record as its trampoline.
    /// </summary>
    internal static unsafe NativeMethodInfoStructHandler_29_1.Il2CppMethodInfo_29_1* CreateTargetMethod(Il2CppClass* owner,
        nint name, Il2CppMethodFlags flags, nint returnType, nint[] parameters, (nint Target, nint Invoker) entries, nint body,
        Func<int, nint> allocate)
    {
        // The extra size is sizeof(TargetMethod) minus the metadata size, so the allocation has
        // room for the trampoline slot written next.
        var method = ClassInjector.CreateMethod(owner, name, flags, returnType, parameters, entries.Target, entries.Invoker, 0,
            allocate, sizeof(TargetMethod) - sizeof(NativeMethodInfoStructHandler_29_1.Il2CppMethodInfo_29_1));
        ((TargetMethod*)method)->Trampoline = body;
        return method;
    }
    internal static (nint Target, nint Invoker) GetBooleanObjectTarget() => BooleanObject.Value;
    internal static (nint Target, nint Invoker) GetBooleanTarget() => Boolean.Value;
    /// <summary>
    /// A boolean result uses scalar kind 70, giving entries 70 and 71; otherwise entries 8 and 9.
    /// </summary>
    internal static (nint Target, nint Invoker) GetReferenceTarget(bool returnsBoolean) =>
        returnsBoolean ? GetScalarTarget(70) : Reference.Value;
    internal static (nint Target, nint Invoker) GetReferenceArgumentTarget(bool returnsBoolean) =>
        returnsBoolean ? BooleanObject.Value : GetDirectTarget(1);
    internal static (nint Target, nint Invoker) GetReferenceFunctionTarget() => GetReferenceResultTarget(672);
    internal static (nint Target, nint Invoker) GetReferenceFactoryTarget() => GetReferenceResultTarget(6104);
    /// <summary>
    /// Resolves the retain entry now, so a missing entry throws while the target is being chosen
    /// rather than later inside PreserveReturn.
    /// </summary>
    internal static (nint Target, nint Invoker) GetReferenceResultTarget(uint kind)
    {
        var result = GetScalarTarget(kind);
        _ = ReturnRoot.Value;
        return result;
    }
    /// <summary>
    /// A zero value needs no retention. A zero frame, or any helper result other than 1, throws.
    /// </summary>
    internal static void PreserveReturn(nint frame, nint value)
    {
        if (value == nint.Zero) return;
        if (frame == nint.Zero || ReturnRoot.Value(1, frame, value) != 1)
            throw new InvalidOperationException("The native callback return could not be retained.");
    }
    internal static (nint Target, nint Invoker) GetSingleReferenceValueTarget()
    {
        var result = GetScalarTarget(672);
        _ = ValueReturnRoot.Value;
        return result;
    }
    /// <summary>
    /// Returns the pointer the helper gives back in place of value. The finally keeps owner
    /// reachable until the helper has finished, even when this method throws.
    /// </summary>
    internal static nint PreserveValueReferenceReturn(nint frame, nint value, Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase owner)
    {
        try
        {
            if (value == nint.Zero) return nint.Zero;
            var retained = frame == nint.Zero ? nint.Zero : ValueReturnRoot.Value(1, frame, value);
            if (retained == nint.Zero)
                throw new InvalidOperationException("The reference in the native callback value could not be retained.");
            return retained;
        }
        finally
        {
            GC.KeepAlive(owner);
        }
    }
    /// <summary>
    /// Enums use the kind of their underlying integer type. Some kinds are shared: char and ushort
    /// both give 16, nint and long 22, nuint and ulong 24. Unsupported types give null.
    /// </summary>
    internal static uint? GetScalarKind(Type type)
    {
        if (type.IsEnum) return GetIntegerKind(Enum.GetUnderlyingType(type));
        if (type == typeof(bool)) return 6;
        if (type == typeof(char)) return 16;
        if (type == typeof(nint)) return 22;
        if (type == typeof(nuint)) return 24;
        if (type == typeof(float)) return 26;
        if (type == typeof(double)) return 28;
        return GetIntegerKind(type);
    }
    private static uint? GetIntegerKind(Type type) =>
        type == typeof(sbyte) ? 10 : type == typeof(byte) ? 12 : type == typeof(short) ? 14 :
        type == typeof(ushort) ? 16 : type == typeof(int) ? 18 : type == typeof(uint) ? 20 :
        type == typeof(long) ? 22 : type == typeof(ulong) ? 24 : null;
    /// <summary>
    /// Kind 6 goes to the cached boolean pair. Any other kind k resolves entries k and k+1, and
    /// checked makes k equal to uint.MaxValue throw instead of wrapping.
    /// </summary>
    internal static (nint Target, nint Invoker) GetScalarTarget(uint kind)
    {
        if (kind == 6) return GetBooleanTarget();
        _ = Shared.Value;
        var entry = Marshal.GetDelegateForFunctionPointer<Entry>(NativeAnimationCall.GetNativeExport("Il2CppInterop_GetCallbackExceptionEntry"));
        return (Binding.RequireEntry(entry, 2, kind), Binding.RequireEntry(entry, 2, checked(kind + 1)));
    }

    /// <summary>
    /// bool maps to 32; every other scalar maps to its kind plus 20, for example int 18 becomes 38.
    /// A boolean return adds 20 more, so int gives 58.
    /// </summary>
    internal static uint? GetScalarArgumentKind(Type type, bool returnsBoolean)
    {
        var scalarKind = GetScalarKind(type);
        if (scalarKind is not { } scalar) return null;
        var offset = scalar is 6 ? 32u : scalar + 20u;
        return returnsBoolean ? offset + 20u : offset;
    }
    /// <summary>
    /// Each argument becomes a digit (kind − 30) / 2. For int then bool: (38−30)/2 = 4 and
    /// (32−30)/2 = 1, so index 41 and the kind is 72 + 164 = 236, or 238 with a boolean return.
    /// </summary>
    internal static uint? GetScalarPairKind(Type first, Type second, bool returnsBoolean)
    {
        var firstIndex = GetScalarArgumentKind(first, false);
        var secondIndex = GetScalarArgumentKind(second, false);
        if (firstIndex is not { } left || secondIndex is not { } right) return null;
        var index = ((left - 30) / 2) * 10 + (right - 30) / 2;
        return 72 + index * 4 + (returnsBoolean ? 2u : 0);
    }
    /// <summary>
    /// A null value type means two references, index 0, giving 674. For int: reference first gives
    /// index 1 + 4 = 5, so 694; value first gives 11 + 4 = 15, so 734.
    /// </summary>
    internal static uint? GetReferencePairKind(Type? valueType, bool referenceFirst, bool returnsBoolean)
    {
        uint index = 0;
        if (valueType is not null)
        {
            var scalar = GetScalarArgumentKind(valueType, false);
            if (scalar is not { } kind) return null;
            index = (uint)(referenceFirst ? 1 : 11) + (kind - 30) / 2;
        }
        return 674 + index * 4 + (returnsBoolean ? 2u : 0);
    }
    /// <summary>
    /// Each position is a base-11 digit, where 10 stands for a reference. For int, int, reference:
    /// (4·11 + 4)·11 + 10 = 538, giving 758 + 2152 = 2910.
    /// </summary>
    internal static uint? GetTripleKind(Type first, Type second, Type third, bool returnsBoolean)
    {
        var a = GetValueArgumentIndex(first);
        var b = GetValueArgumentIndex(second);
        var c = GetValueArgumentIndex(third);
        if (a is not { } left || b is not { } middle || c is not { } right) return null;
        var index = (left * 11 + middle) * 11 + right;
        return 758 + index * 4 + (returnsBoolean ? 2u : 0);
    }
    /// <summary>
    /// A null type returns 10, the reference slot. Scalars give digits 0 to 9, with sbyte at 0 and
    /// double at 9.
    /// </summary>
    private static uint? GetValueArgumentIndex(Type? type)
    {
        if (type is null) return 10;
        var scalar = GetScalarArgumentKind(type, false);
        return scalar is null ? null : (scalar.Value - 30) / 2;
    }
    /// <summary>
    /// Results must have a kind of at least 10, so bool results are rejected. For an int argument
    /// and long result: (22−10)/2 = 6, giving index 64 and kind 472 + 128 = 600.
    /// </summary>
    internal static uint? GetScalarFunctionKind(Type argument, Type result)
    {
        var argumentIndex = GetScalarArgumentKind(argument, false);
        var resultKind = GetScalarKind(result);
        if (argumentIndex is not { } left || resultKind is not { } right || right < 10) return null;
        var index = ((right - 10) / 2) * 10 + (left - 30) / 2;
        return 472 + index * 2;
    }
    /// <summary>
    /// Result, first and second argument are base-10 digits with a stride of 2. For int, int
    /// returning int: (4·10 + 4)·10 + 4 = 444, giving 6108 + 888 = 6996.
    /// </summary>
    internal static uint? GetScalarPairFunctionKind(Type first, Type second, Type result)
    {
        var firstIndex = GetScalarArgumentKind(first, false);
        var secondIndex = GetScalarArgumentKind(second, false);
        var resultKind = GetScalarKind(result);
        if (firstIndex is not { } left || secondIndex is not { } right || resultKind is not { } output || output < 10) return null;
        var index = ((output - 10) / 2 * 10 + (left - 30) / 2) * 10 + (right - 30) / 2;
        return 6108 + index * 2;
    }
    /// <summary>
    /// For example an int result, kind 18, gives 8114 + 8 = 8122.
    /// </summary>
    internal static uint? GetReferenceScalarFunctionKind(Type result)
    {
        var kind = GetScalarKind(result);
        return kind is null or < 10 ? null : 8114 + kind.Value - 10u;
    }
    /// <summary>
    /// For example an int value, argument kind 38, gives 6090.
    /// </summary>
    internal static uint? GetReferenceValueFunctionKind(Type type)
    {
        var kind = GetScalarArgumentKind(type, false);
        return kind is null ? null : 6082 + kind.Value - 30u;
    }

    /// <summary>
    /// The first Record call, with no exception or message, decides the result. Only if it returns
    /// 1 are details sent: the native exception of an Il2CppException, or else a type index and a
    /// UTF-8 message. Any exception thrown here is swallowed, and the result stays as the first
    /// call set it.
    /// </summary>
    internal static unsafe bool TryCapture(nint frame, Exception error)
    {
        if (frame == nint.Zero) return false;
        var recorded = false;
        try
        {
            var config = Shared.Value;
            recorded = config.Record(1, frame, nint.Zero, 0, null) == 1;
            if (!recorded) return false;
            if (error is Il2CppException il2Cpp)
            {
                var original = il2Cpp.NativeException;
                config.Record(1, frame, original.Pointer, 0, null);
                GC.KeepAlive(original);
                return true;
            }

            // Array.IndexOf matches the exact type only, so a subclass or unlisted type finds no
            // position and is sent as index 0.
            var typeIndex = Array.IndexOf(ExceptionTypes, error.GetType());
            var message = Utf8(error.ToString());
            // The array is pinned only for the native call, so the helper must not keep the
            // pointer afterwards.
            fixed (byte* pointer = message)
            {
                config.Record(1, frame, nint.Zero, typeIndex < 0 ? 0 : (uint)typeIndex, pointer);
            }
        }
        catch
        {
            // An unrecorded interop failure remains the method's ordinary return value.
        }
        return recorded;
    }

    /// <summary>
    /// Embedded NUL characters become the two characters backslash and 0, so the added terminator
    /// is the only NUL and native code reads the whole text.
    /// </summary>
    private static byte[] Utf8(string value) => Encoding.UTF8.GetBytes(value.Replace("\0", "\\0") + "\0");

    /// <summary>
    /// A type's position in this array is the index TryCapture sends; the order must not change.
    /// </summary>
    private static readonly Type[] ExceptionTypes =
    [
        typeof(Exception), typeof(SystemException), typeof(InvalidOperationException), typeof(ArgumentException),
        typeof(ArgumentNullException), typeof(ArgumentOutOfRangeException), typeof(NotSupportedException),
        typeof(NotImplementedException), typeof(NullReferenceException), typeof(IndexOutOfRangeException),
        typeof(InvalidCastException), typeof(ObjectDisposedException), typeof(OperationCanceledException),
        typeof(TimeoutException),
    ];

    private sealed class Binding
    {
        internal readonly nint VoidTarget, StringTarget, VoidInvoker, StringInvoker;
        internal readonly ClaimFrame Claim;
        internal readonly RecordFailure Record;

        internal unsafe Binding()
        {
            // Every check must pass before anything native is touched. Any mismatch in platform,
            // Unity version, struct handler or record sizes throws PlatformNotSupportedException.
            if (!OperatingSystem.IsWindows() || RuntimeInformation.ProcessArchitecture != Architecture.X64 ||
                Il2CppInteropRuntime.Instance.UnityVersion != new Version(2022, 2, 16) ||
                !(Il2CppInterop.Runtime.Runtime.UnityVersionHandler.methodInfoStructHandler is NativeMethodInfoStructHandler_29_1) ||
                Marshal.SizeOf<Configuration>() != 64 ||
                Il2CppInterop.Runtime.Runtime.UnityVersionHandler.MethodSize() != 88 ||
                sizeof(TargetMethod) != 96 ||
                Marshal.OffsetOf<TargetMethod>(nameof(TargetMethod.Trampoline)).ToInt32() != 88)
                throw new PlatformNotSupportedException("Callback failures require the inspected Windows x64 metadata-29 ABI.");

            var config = new Configuration
            {
                VoidInvoker = Marshal.GetFunctionPointerForDelegate(ClassInjector.GetOrCreateInvoker(typeof(Action).GetMethod("Invoke")!)),
                StringInvoker = Marshal.GetFunctionPointerForDelegate(ClassInjector.GetOrCreateInvoker(typeof(Action<string>).GetMethod("Invoke")!)),
                Corlib = IL2CPP.il2cpp_get_corlib(),
                ExceptionFromName = Export("il2cpp_exception_from_name_msg", 0x536380),
                Raise = Export("il2cpp_raise_exception", 0x536370),
                HandleNew = Export("il2cpp_gchandle_new", 0x536C40),
                HandleGet = Export("il2cpp_gchandle_get_target", 0x536C90),
                HandleFree = Export("il2cpp_gchandle_free", 0x536D30)
            };
            // Only checks the corlib export against its expected offset; the pointer itself comes
            // from il2cpp_get_corlib above.
            _ = Export("il2cpp_get_corlib", 0x5358B0);
            // Fails early if the corlib pointer or the injected class pointer for
            // Il2CppSystem.Exception is zero.
            if (config.Corlib == nint.Zero || Il2CppClassPointerStore<Il2CppSystem.Exception>.NativeClassPtr == nint.Zero)
                throw new NotSupportedException("Native callback exception types are unavailable.");
            // The struct size is passed along with the struct, and any reply other than 1 stops
            // setup.
            if (Marshal.GetDelegateForFunctionPointer<Configure>(NativeAnimationCall.GetNativeExport("Il2CppInterop_ConfigureCallbackExceptions"))(
                    1, ref config, checked((uint)Marshal.SizeOf<Configuration>())) != 1)
                throw new NotSupportedException("Native callback exception configuration was rejected.");
            // Entries 0 to 3 under abi 2 are the direct pairs; entries 2 and 3 under abi 1 are the
            // claim and record functions.
            var resolve = Marshal.GetDelegateForFunctionPointer<Entry>(NativeAnimationCall.GetNativeExport("Il2CppInterop_GetCallbackExceptionEntry"));
            VoidTarget = RequireEntry(resolve, 2, 0);
            StringTarget = RequireEntry(resolve, 2, 1);
            VoidInvoker = RequireEntry(resolve, 2, 2);
            StringInvoker = RequireEntry(resolve, 2, 3);
            Claim = Marshal.GetDelegateForFunctionPointer<ClaimFrame>(RequireEntry(resolve, 1, 2));
            Record = Marshal.GetDelegateForFunctionPointer<RecordFailure>(RequireEntry(resolve, 1, 3));
        }
        /// <summary>
        /// Resolves the export by name and accepts it only if it sits at the IL2CPP module base
        /// plus rva.
        /// </summary>
        private static nint Export(string name, int rva)
        {
            var module = InjectorHelpers.Il2CppModule.BaseAddress;
            var address = NativeLibrary.GetExport(module, name);
            if (address != module + rva) throw new NotSupportedException("A callback exception export differs from the inspected entry: " + name);
            return address;
        }
        /// <summary>
        /// A zero address means the helper has no entry for this abi and kind, and throws
        /// NotSupportedException.
        /// </summary>
        internal static nint RequireEntry(Entry resolve, uint abi, uint kind)
        {
            var entry = resolve(abi, kind);
            if (entry == nint.Zero) throw new NotSupportedException("A native callback exception entry is unavailable.");
            return entry;
        }
    }
}
