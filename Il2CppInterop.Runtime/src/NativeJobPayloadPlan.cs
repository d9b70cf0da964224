using System.Collections.Concurrent;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime.Injection;

/// <summary>
/// How a job payload type is laid out in native job memory. A reference-free payload crosses as it
/// is. The only managed references with a native form are Unity's container wrappers (NativeArray,
/// NativeSlice, NativeArray.ReadOnly), whose value is their 16-byte native header; a payload holding
/// them, directly or in nested structs, crosses as an emitted mirror struct in which each container
/// is a NativeJobContainerPayload. Any other reference has no native projection and is refused.
/// </summary>
internal sealed class NativeJobPayloadPlan
{
    private static readonly ConcurrentDictionary<Type, NativeJobPayloadPlan> Plans = new();

    private static readonly string[] Containers =
        ["Unity.Collections.NativeArray`1", "Unity.Collections.NativeSlice`1", "Unity.Collections.NativeArray`1+ReadOnly"];

    private static int mirrorSequence;

    private NativeJobPayloadPlan(Type nativeType) => NativeType = nativeType;

    /// <summary>The payload type itself when it is reference-free, else its mirror.</summary>
    internal Type NativeType { get; }

    internal static NativeJobPayloadPlan Get(Type payloadType)
    {
        ArgumentNullException.ThrowIfNull(payloadType);
        return Plans.GetOrAdd(payloadType, static type => new NativeJobPayloadPlan(Project(type)));
    }

    /// <summary>
    /// A container header in a mirror is registered as the container's own native class rather
    /// than as a new one.
    /// </summary>
    internal static bool TryGetNativeClass(Type payloadType, out nint nativeClass)
    {
        nativeClass = 0;
        if (!payloadType.IsConstructedGenericType || payloadType.GetGenericTypeDefinition() != typeof(NativeJobContainerPayload<>))
            return false;
        nativeClass = (nint)typeof(NativeJobContainerCodec<>).MakeGenericType(payloadType.GetGenericArguments())
            .GetMethod(nameof(NativeJobContainerCodec<Il2CppObjectBase>.GetNativeClass), BindingFlags.Static | BindingFlags.NonPublic)!
            .Invoke(null, null)!;
        return true;
    }

    internal static bool IsContainer(Type type) =>
        type.IsClass && typeof(Il2CppSystem.ValueType).IsAssignableFrom(type) && type.IsConstructedGenericType &&
        Containers.Contains(type.GetGenericTypeDefinition().FullName);

    private static Type Project(Type type)
    {
        if (!type.IsValueType || type.IsByRefLike || type.ContainsGenericParameters)
            throw new ArgumentException($"Job payload {type} must be a closed struct.", nameof(type));
        if (!ContainsReferences(type))
            return type;
        if (type.IsExplicitLayout)
            throw new NotSupportedException($"Job payload {type} has references in an explicit layout, which has no mirror.");
        // Mirrors live beside the emitted job callbacks, whose module is granted access to every
        // assembly whose types they name.
        lock (NativeJobCallback.Gate)
        {
            var mirror = NativeJobCallback.EmissionModule.DefineType($"NativeJobPayloadMirror_{++mirrorSequence}_{type.Name}",
                TypeAttributes.Public | TypeAttributes.Sealed | TypeAttributes.SequentialLayout, typeof(ValueType),
                (PackingSize)(type.StructLayoutAttribute?.Pack ?? 0));
            var granted = new HashSet<Type>();
            foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                var fieldType = MirrorField(type, field);
                NativeJobCallback.GrantSignatureAccess(fieldType, granted);
                mirror.DefineField(field.Name, fieldType, FieldAttributes.Public);
            }
            return mirror.CreateType();
        }
    }

    private static Type MirrorField(Type owner, FieldInfo field)
    {
        var type = field.FieldType;
        if (IsContainer(type))
            return typeof(NativeJobContainerPayload<>).MakeGenericType(type);
        if (type.IsValueType && !type.IsByRefLike)
            return Get(type).NativeType;
        throw new NotSupportedException($"{owner}.{field.Name} holds a managed reference with no native job projection.");
    }

    private static bool ContainsReferences(Type type) =>
        (bool)typeof(RuntimeHelpers).GetMethod(nameof(RuntimeHelpers.IsReferenceOrContainsReferences))!
            .MakeGenericMethod(type).Invoke(null, null)!;
}

/// <summary>
/// Copies a payload into its native mirror and back, field by field: containers through their
/// codec, nested mirrors through their own binding, everything else as it is.
/// </summary>
internal static class NativeJobPayloadBinding<TSource, TNative>
    where TSource : struct
    where TNative : struct
{
    private delegate void Copy<TFrom, TTo>(ref TFrom source, ref TTo target);

    private static readonly Copy<TSource, TNative> Encoder = Emit<TSource, TNative>(encode: true);
    private static readonly Copy<TNative, TSource> Decoder = Emit<TNative, TSource>(encode: false);

    internal static readonly NativeJobPayloadCopy<TSource, TNative> Encode = (in TSource source, out TNative native) =>
    {
        native = default;
        Encoder(ref Unsafe.AsRef(in source), ref native);
    };

    internal static readonly NativeJobPayloadCopy<TNative, TSource> Decode = (in TNative native, out TSource source) =>
    {
        source = default;
        Decoder(ref Unsafe.AsRef(in native), ref source);
    };

    private static Copy<TFrom, TTo> Emit<TFrom, TTo>(bool encode)
    {
        var method = new DynamicMethod($"{(encode ? "Encode" : "Decode")}_{typeof(TSource).Name}", typeof(void),
            [typeof(TFrom).MakeByRefType(), typeof(TTo).MakeByRefType()], typeof(NativeJobPayloadPlan).Module, skipVisibility: true);
        var il = method.GetILGenerator();
        const BindingFlags Instance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        foreach (var from in typeof(TFrom).GetFields(Instance))
        {
            var to = typeof(TTo).GetField(from.Name, Instance)!;
            var managed = encode ? from.FieldType : to.FieldType;
            if (NativeJobPayloadPlan.IsContainer(managed))
            {
                il.Emit(OpCodes.Ldarg_1);
                il.Emit(OpCodes.Ldarg_0);
                il.Emit(OpCodes.Ldfld, from);
                il.Emit(OpCodes.Call, typeof(NativeJobContainerCodec<>).MakeGenericType(managed)
                    .GetMethod(encode ? "Encode" : "Decode", BindingFlags.Static | BindingFlags.NonPublic)!);
                il.Emit(OpCodes.Stfld, to);
            }
            else if (from.FieldType != to.FieldType)
            {
                // A nested mirror is copied in place by its own binding.
                var binding = typeof(NativeJobPayloadBinding<,>).MakeGenericType(
                    encode ? from.FieldType : to.FieldType, encode ? to.FieldType : from.FieldType);
                var copy = binding.GetField(encode ? nameof(Encoder) : nameof(Decoder), BindingFlags.Static | BindingFlags.NonPublic)!;
                il.Emit(OpCodes.Ldsfld, copy);
                il.Emit(OpCodes.Ldarg_0);
                il.Emit(OpCodes.Ldflda, from);
                il.Emit(OpCodes.Ldarg_1);
                il.Emit(OpCodes.Ldflda, to);
                il.Emit(OpCodes.Callvirt, copy.FieldType.GetMethod("Invoke")!);
            }
            else
            {
                il.Emit(OpCodes.Ldarg_1);
                il.Emit(OpCodes.Ldarg_0);
                il.Emit(OpCodes.Ldfld, from);
                il.Emit(OpCodes.Stfld, to);
            }
        }
        il.Emit(OpCodes.Ret);
        return method.CreateDelegate<Copy<TFrom, TTo>>();
    }
}

/// <summary>
/// Lets a job callback written for a payload with containers run on its native mirror: the
/// adapted callback decodes the mirror, runs the original and encodes the result back, so the
/// callback's writes reach job memory. A payload that fails to project is reported to the
/// execution whose token the mirror carries.
/// </summary>
internal static class NativeJobPayloadBridge
{
    private delegate void Job<TPayload, TRanges>(ref TPayload payload, nint additional, nint patches, ref TRanges ranges, int index);

    internal static Delegate Adapt(Delegate callback, MethodInfo signature, NativeJobPayloadPlan plan)
    {
        var parameters = signature.GetParameters();
        var payload = parameters[0].ParameterType.GetElementType()!;
        if (plan.NativeType == payload)
            return callback;
        return (Delegate)typeof(NativeJobPayloadBridge).GetMethod(nameof(Create), BindingFlags.Static | BindingFlags.NonPublic)!
            .MakeGenericMethod(payload, plan.NativeType, parameters[3].ParameterType.GetElementType()!)
            .Invoke(null, [callback, signature])!;
    }

    private static Delegate Create<TSource, TNative, TRanges>(Delegate callback, MethodInfo signature)
        where TSource : struct
        where TNative : struct
    {
        var typed = (Job<TSource, TRanges>)signature.CreateDelegate(typeof(Job<TSource, TRanges>), callback);
        return new Job<TNative, TRanges>((ref TNative native, nint additional, nint patches, ref TRanges ranges, int index) =>
        {
            TSource source;
            try
            {
                NativeJobPayloadBinding<TSource, TNative>.Decode(in native, out source);
            }
            catch (Exception error)
            {
                NativeJobExecution.RecordProjectionFailure(ExecutionOf<TSource, TNative>(native), error);
                throw;
            }
            typed(ref source, additional, patches, ref ranges, index);
            try
            {
                NativeJobPayloadBinding<TSource, TNative>.Encode(in source, out native);
            }
            catch (Exception error)
            {
                NativeJobExecution.RecordProjectionFailure(ExecutionOf<TSource, TNative>(native), error);
                throw;
            }
        });
    }

    /// <summary>The execution token an envelope's mirror carries; zero for any other payload.</summary>
    private static long ExecutionOf<TSource, TNative>(TNative native) where TNative : struct =>
        typeof(TSource).IsGenericType && typeof(TSource).GetGenericTypeDefinition() == typeof(NativeJobEnvelope<>)
            ? (long)typeof(TNative).GetField(nameof(NativeJobEnvelope<int>.Execution))!.GetValue(native)!
            : 0;
}
