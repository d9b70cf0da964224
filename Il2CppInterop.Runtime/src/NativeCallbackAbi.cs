/*
 * Describes how a managed callback maps onto a Windows x64 native signature and emits the IL that
 * moves IL2CPP value-type proxies in and out. The constructor decides whether the return travels
 * in a register or through a hidden buffer and where the receiver sits. It then fills
 * ParameterTypes with native types, ending with a method-info pointer. Value sizes come from
 * IL2CPP and are cached per type, and the emit helpers call NativeValueReference Read and Write on
 * addresses taken from arguments or locals.
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.Runtime;

namespace Il2CppInterop.Runtime.Injection;

internal sealed class NativeCallbackAbi
{
    /// <summary>
    /// Cache of native value sizes; a factory that throws stores nothing in GetOrAdd, so the same
    /// failure repeats on the next call.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, int> ValueSizes = new();
    private readonly Type managedReturnType;

    internal unsafe NativeCallbackAbi(MethodInfo method, bool hasThis)
    {
        managedReturnType = method.ReturnType;
        var attribute = method.GetCustomAttribute<NativeJobCallbackMethodAttribute>(false);
        UsesRawValueReferences = attribute is not null;
        AllowsNullJobRanges = attribute?.AllowsNullRanges ?? false;
        IsNativeValueReturn = IsNativeValue(managedReturnType);
        ReturnValueSize = IsNativeValueReturn ? GetValueSize(managedReturnType) : 0;
        // Values of 1, 2, 4 or 8 bytes come back in a register as nint; any other size, such as 12
        // or 16, goes through a caller-provided buffer.
        HasReturnBuffer = IsNativeValueReturn && !IsRegisterValueSize(ReturnValueSize);
        ReturnType = IsNativeValueReturn
            ? typeof(nint)
            : managedReturnType == typeof(char)
                ? typeof(ushort)
                : TrampolineHelpers.NativeType(managedReturnType);

        // With a return buffer, argument 0 is the buffer pointer and the receiver moves to 1; a
        // buffer plus this gives ReceiverIndex 1 and ArgumentOffset 2.
        ReceiverIndex = hasThis ? (HasReturnBuffer ? 1 : 0) : -1;
        ArgumentOffset = (HasReturnBuffer ? 1 : 0) + (hasThis ? 1 : 0);
        var parameters = method.GetParameters();
        // The slots are the hidden leading arguments, then the managed parameters, then one
        // trailing Il2CppMethodInfo pointer.
        ParameterTypes = new Type[ArgumentOffset + parameters.Length + 1];
        if (HasReturnBuffer)
        {
            ParameterTypes[0] = typeof(nint);
        }

        if (hasThis)
        {
            ParameterTypes[ReceiverIndex] = typeof(nint);
        }

        for (var i = 0; i < parameters.Length; i++)
        {
            var type = parameters[i].ParameterType;
            if (IsNativeValue(type))
            {
                // Called for its validation and caching effects; the size itself is not used here.
                GetValueSize(type);
            }

            var native = type == typeof(char)
                ? typeof(ushort)
                : type.IsByRef && type.GetElementType() == typeof(char)
                    ? typeof(ushort).MakeByRefType()
                    : TrampolineHelpers.NativeType(type);
            // With the job callback attribute, by-ref value types are passed as raw addresses
            // instead of managed references.
            ParameterTypes[ArgumentOffset + i] = UsesRawValueReferences && type.IsByRef && type.GetElementType()!.IsValueType
                ? typeof(nint)
                : native;
        }

        ParameterTypes[^1] = typeof(Il2CppMethodInfo*);
    }

    internal Type ReturnType { get; }

    internal bool UsesRawValueReferences { get; }

    internal bool AllowsNullJobRanges { get; }

    internal Type[] ParameterTypes { get; }

    internal int ReceiverIndex { get; }
    internal int ArgumentOffset { get; }
    internal bool HasReturnBuffer { get; }
    internal bool IsNativeValueReturn { get; }
    internal int ReturnValueSize { get; }

    internal static bool IsNativeValue(Type type)
    {
        return typeof(Il2CppSystem.ValueType).IsAssignableFrom(type);
    }

    internal static bool IsRegisterValueSize(int size)
    {
        return size is 1 or 2 or 4 or 8;
    }

    internal static int GetValueSize(Type type)
    {
        return ValueSizes.GetOrAdd(type, static valueType =>
        {
            // The register-versus-buffer rules used by this class are those of Windows x64, so
            // other platforms are refused.
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ||
                RuntimeInformation.ProcessArchitecture != Architecture.X64)
            {
                throw new PlatformNotSupportedException("By-value native callback proxies require the Windows x64 ABI.");
            }

            var pointer = Il2CppClassPointerStore.GetNativeClassPointer(valueType);
            if (!IsNativeValue(valueType) || valueType.ContainsGenericParameters || pointer == 0 ||
                !IL2CPP.il2cpp_class_is_valuetype(pointer) ||
                (IL2CPP.il2cpp_class_is_generic(pointer) && !IL2CPP.il2cpp_class_is_inflated(pointer)))
            {
                throw new NotSupportedException($"Native callback values require an exact constructed value class: {valueType}.");
            }

            uint alignment = 0;
            var size = IL2CPP.il2cpp_class_value_size(pointer, ref alignment);
            if (size <= 0)
            {
                throw new NotSupportedException($"The native callback value has no payload: {valueType}.");
            }

            // Runs the static constructor of NativeValueReference for this type before its first
            // use.
            RuntimeHelpers.RunClassConstructor(typeof(NativeValueReference<>).MakeGenericType(valueType).TypeHandle);
            return size;
        });
    }

    internal static bool TryEmitValueArgument(ILGenerator il, Type type, int nativeIndex)
    {
        if (!IsNativeValue(type))
        {
            return false;
        }

        // A register-sized value arrives in the argument itself, so its address is loaded; a
        // larger value arrives as a pointer, which is loaded directly. Either way, Read receives
        // an address and offset 0.
        il.Emit(IsRegisterValueSize(GetValueSize(type)) ? OpCodes.Ldarga : OpCodes.Ldarg, (short)nativeIndex);
        il.Emit(OpCodes.Conv_I);
        il.Emit(OpCodes.Ldc_I4_0);
        il.Emit(OpCodes.Call, ValueMethod(type, "Read"));
        return true;
    }

    internal void EmitInitializeReturn(ILGenerator il)
    {
        if (!HasReturnBuffer)
        {
            return;
        }

        // Checks argument 0, the return buffer, before the body runs.
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Call, typeof(NativeCallbackAbi).GetMethod(
            nameof(RequireReturnBuffer),
            BindingFlags.Static | BindingFlags.NonPublic)!);
    }

    internal void EmitClearReturn(ILGenerator il)
    {
        if (!HasReturnBuffer)
        {
            return;
        }

        // Zeroes ReturnValueSize bytes of the buffer, skipping the clear when the pointer is null.
        var skip = il.DefineLabel();
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Brfalse, skip);
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Ldc_I4_0);
        il.Emit(OpCodes.Ldc_I4, ReturnValueSize);
        il.Emit(OpCodes.Initblk);
        il.MarkLabel(skip);
    }

    internal void EmitValueReturn(ILGenerator il, LocalBuilder managedResult, LocalBuilder nativeReturn)
    {
        if (!IsNativeValueReturn)
        {
            throw new InvalidOperationException("The callback does not return a native value proxy.");
        }

        // Write targets the caller's buffer, or, for register-sized results, the local whose value
        // is then returned.
        if (HasReturnBuffer)
        {
            il.Emit(OpCodes.Ldarg_0);
        }
        else
        {
            il.Emit(OpCodes.Ldloca, nativeReturn ?? throw new ArgumentNullException(nameof(nativeReturn)));
        }

        il.Emit(OpCodes.Conv_I);
        il.Emit(OpCodes.Ldloc, managedResult);
        il.Emit(OpCodes.Call, ValueMethod(managedReturnType, "Write"));
    }

    private static MethodInfo ValueMethod(Type type, string name)
    {
        return typeof(NativeValueReference<>).MakeGenericType(type)
            .GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic)!;
    }

    private static void RequireReturnBuffer(IntPtr address)
    {
        // A null buffer would send Write to address zero, so it is rejected up front with an
        // exception.
        if (address == 0)
        {
            throw new ArgumentNullException(nameof(address), "The native callback return buffer is null.");
        }
    }
}
