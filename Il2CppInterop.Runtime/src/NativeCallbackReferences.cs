/*
 * Emits IL for native-to-managed callback trampolines so that by-ref string and Il2CppObjectBase
 * parameters reach managed code as refs to managed locals, and their final values are copied back
 * to the native storage afterwards. The constructor finds these parameters. Initialize then emits
 * the null checks, aliasing checks and input conversions, EmitArgument pushes each argument's
 * reference, and WriteBack emits the guarded copy-back. A shared phase local records which step is
 * running, so the catch code emitted by EmitCatch and WriteBack can report where a failure
 * happened.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using Il2CppInterop.Common;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.Runtime;
using Microsoft.Extensions.Logging;

namespace Il2CppInterop.Runtime.Injection;

/// <summary>
/// One instance serves one emitted method; every emitting call writes into the same ILGenerator, in
/// the order the caller makes them.
/// </summary>
internal sealed class NativeCallbackReferences
{
    private readonly ILGenerator il;
    private readonly ParameterInfo[] parameters;
    private readonly Reference[] references;
    /// <summary>
    /// Number of emitted-method arguments before the first entry of parameters, so parameter i is
    /// loaded as argument i + offset.
    /// </summary>
    private readonly int offset;
    private readonly bool rawValueReferences;
    private readonly bool allowNullJobRanges;

    internal NativeCallbackReferences(
        ILGenerator il,
        ParameterInfo[] parameters,
        int offset,
        bool rawValueReferences = false,
        bool allowNullJobRanges = false)
    {
        this.il = il;
        this.parameters = parameters;
        this.offset = offset;
        this.rawValueReferences = rawValueReferences;
        // Null storage at index 3 is accepted only when raw value references are also on.
        this.allowNullJobRanges = rawValueReferences && allowNullJobRanges;
        references = new Reference[parameters.Length];
        // Only by-ref parameters whose element type is string or derives from Il2CppObjectBase get
        // a Reference with its own locals; the other by-ref parameters are handled in
        // EmitArgument.
        for (var index = 0; index < parameters.Length; index++)
        {
            var type = parameters[index].ParameterType;
            if (!type.IsByRef)
                continue;
            var element = type.GetElementType();
            if (element == typeof(string) ||
                typeof(Il2CppObjectBase).IsAssignableFrom(element))
                references[index] = new Reference(il, parameters[index], index, offset);
        }
        HasConverted = references.Any(reference => reference != null);
    }

    internal bool HasConverted { get; }

    internal void Initialize(LocalBuilder phase)
    {
        var initialized = new List<Reference>();
        // Ordering by OutputOnly puts every input reference before the output-only ones, keeping
        // declaration order within each group, so an output that aliases an input reuses storage
        // that already holds the converted input.
        foreach (var reference in references.Where(reference => reference != null).Select(reference => reference).OrderBy(reference => reference.OutputOnly))
        {
            // The phase is the managed index times two, so a conversion failure of parameter 2 is
            // reported as phase 4, "argument 2 conversion".
            EmitPhase(il, phase, reference.Index * 2);
            var ready = il.DefineLabel();
            if (AllowsNull(reference.Index))
            {
                il.Emit(OpCodes.Ldarg, (short)reference.NativeIndex);
                il.Emit(OpCodes.Brfalse, ready);
            }
            il.Emit(OpCodes.Ldarg, (short)reference.NativeIndex);
            il.Emit(OpCodes.Conv_I);
            il.Emit(OpCodes.Call, Method(nameof(RequireAddress)));
            // If an earlier reference of the same element type points at the same native address,
            // this one shares its managed storage. OwnsStorage stays unset, so WriteBack copies
            // that value back only once, through the earlier reference.
            foreach (var seen in initialized)
            {
                if (seen.Element != reference.Element)
                    continue;
                var next = il.DefineLabel();
                il.Emit(OpCodes.Ldarg, (short)reference.NativeIndex);
                il.Emit(OpCodes.Ldarg, (short)seen.NativeIndex);
                il.Emit(OpCodes.Bne_Un, next);
                il.Emit(OpCodes.Ldloc, seen.Address);
                il.Emit(OpCodes.Stloc, reference.Address);
                il.Emit(OpCodes.Br, ready);
                il.MarkLabel(next);
            }
            // Il2Cpp value types are read through NativeValueReference<T>.Read, which also
            // receives whether the parameter is output-only.
            if (reference.IsNativeValue)
            {
                il.Emit(OpCodes.Ldarg, (short)reference.NativeIndex);
                il.Emit(OpCodes.Conv_I);
                il.Emit(reference.OutputOnly ? OpCodes.Ldc_I4_1 : OpCodes.Ldc_I4_0);
                il.Emit(OpCodes.Call, ValueMethod(reference.Element, "Read"));
                il.Emit(OpCodes.Stloc, reference.Value);
            }
            else
            {
                // Output-only object and string references are not read; the managed local keeps
                // its default value until the callback assigns it.
                if (!reference.OutputOnly)
                {
                    il.Emit(OpCodes.Ldarg, (short)reference.NativeIndex);
                    // The native argument points at a slot holding an Il2Cpp object pointer, and
                    // that pointer is converted into a managed string or pooled wrapper.
                    il.Emit(OpCodes.Ldind_I);
                    il.Emit(OpCodes.Call, reference.Element == typeof(string)
                        ? typeof(IL2CPP).GetMethod(nameof(IL2CPP.Il2CppStringToManaged))
                        : typeof(Il2CppObjectPool).GetMethod(nameof(Il2CppObjectPool.Get))
                            .MakeGenericMethod(reference.Element));
                    il.Emit(OpCodes.Stloc, reference.Value);
                }
            }
            // The address of the managed local is passed to the callback in place of the native
            // pointer, and OwnsStorage marks this reference as the one that must write back.
            il.Emit(OpCodes.Ldloca, reference.Value);
            il.Emit(OpCodes.Stloc, reference.Address);
            il.Emit(OpCodes.Ldc_I4_1);
            il.Emit(OpCodes.Stloc, reference.OwnsStorage);
            il.MarkLabel(ready);
            initialized.Add(reference);
        }
    }

    /// <summary>
    /// Returns true once it has pushed the argument for parameter index; false tells the caller to
    /// load the argument itself.
    /// </summary>
    internal bool EmitArgument(int index)
    {
        var reference = references[index];
        if (reference != null)
        {
            il.Emit(OpCodes.Ldloc, reference.Address);
            return true;
        }

        var type = parameters[index].ParameterType;
        if (!type.IsByRef)
            return false;
        var element = type.GetElementType();
        // Only by-ref value types and pointers are adapted here; any other by-ref type returns
        // false without emitting code.
        if (!element.IsValueType && !element.IsPointer)
            return false;
        if (!AllowsNull(index))
        {
            il.Emit(OpCodes.Ldarg, (short)(index + offset));
            il.Emit(OpCodes.Conv_I);
            il.Emit(OpCodes.Call, Method(nameof(RequireAddress)));
        }
        il.Emit(OpCodes.Ldarg, (short)(index + offset));
        // In raw mode the native address is reinterpreted as ref T through Unsafe.AsRef<T>(void*).
        // Otherwise bool and char are retyped from ref byte and ref ushort, and other types pass
        // unchanged.
        if (rawValueReferences && element.IsValueType)
        {
            il.Emit(OpCodes.Conv_U);
            il.Emit(OpCodes.Call, typeof(Unsafe).GetMethods(BindingFlags.Public | BindingFlags.Static)
                .Single(method => method.Name == nameof(Unsafe.AsRef) &&
                    method.GetParameters()[0].ParameterType.IsPointer)
                .MakeGenericMethod(element));
        }
        else if (element == typeof(bool))
            il.Emit(OpCodes.Call, Method(nameof(BooleanReference)));
        else if (element == typeof(char))
            il.Emit(OpCodes.Call, Method(nameof(CharacterReference)));
        return true;
    }

    private bool AllowsNull(int index)
    {
        return allowNullJobRanges && index == 3;
    }

    /// <summary>
    /// Emits one try/catch per owning reference. A failure is logged or captured, sets the failed
    /// local and lets the remaining references still write back.
    /// </summary>
    internal void WriteBack(LocalBuilder failed, string method, LocalBuilder failureFrame = null)
    {
        foreach (var reference in references)
        {
            if (reference == null)
                continue;
            var skip = il.DefineLabel();
            il.Emit(OpCodes.Ldloc, reference.OwnsStorage);
            il.Emit(OpCodes.Brfalse, skip);
            il.BeginExceptionBlock();
            il.Emit(OpCodes.Ldarg, (short)reference.NativeIndex);
            il.Emit(OpCodes.Conv_I);
            il.Emit(OpCodes.Ldloc, reference.Address);
            // ldind.ref reads the managed value the callback left in the shared local.
            il.Emit(OpCodes.Ldind_Ref);
            if (reference.IsNativeValue)
                il.Emit(OpCodes.Call, ValueMethod(reference.Element, "Write"));
            else
            {
                il.Emit(OpCodes.Call, reference.Element == typeof(string)
                    ? typeof(IL2CPP).GetMethod(nameof(IL2CPP.ManagedStringToIl2Cpp))
                    : typeof(IL2CPP).GetMethod(nameof(IL2CPP.Il2CppObjectBaseToPtr)));
                il.Emit(OpCodes.Call, Method(nameof(StoreReference)));
            }
            il.Emit(OpCodes.Ldloc, reference.Address);
            il.Emit(OpCodes.Ldind_Ref);
            // Keeps the managed object reachable until after the converted pointer has been
            // stored.
            il.Emit(OpCodes.Call, typeof(System.GC).GetMethod(nameof(System.GC.KeepAlive)));
            il.BeginCatchBlock(typeof(Exception));
            il.Emit(OpCodes.Ldstr, method);
            // Odd phases mark writeback: parameter 2 reports phase 5, "argument 2 writeback".
            il.Emit(OpCodes.Ldc_I4, reference.Index * 2 + 1);
            EmitExceptionReport(il, failureFrame);
            il.Emit(OpCodes.Ldc_I4_1);
            il.Emit(OpCodes.Stloc, failed);
            il.EndExceptionBlock();
            il.MarkLabel(skip);
        }
    }

    internal static void EmitPhase(ILGenerator il, LocalBuilder phase, int value)
    {
        il.Emit(OpCodes.Ldc_I4, value);
        il.Emit(OpCodes.Stloc, phase);
    }

    /// <summary>
    /// Starts the catch handler only; the caller must already have begun the exception block and
    /// must end it after this call.
    /// </summary>
    internal static void EmitCatch(ILGenerator il, string method, LocalBuilder phase, LocalBuilder failureFrame = null)
    {
        il.BeginCatchBlock(typeof(Exception));
        il.Emit(OpCodes.Ldstr, method);
        // The caught exception is already on the stack, so method and phase complete the arguments
        // of ReportException or ReportDelegateException.
        il.Emit(OpCodes.Ldloc, phase);
        EmitExceptionReport(il, failureFrame);
    }

    private static void EmitExceptionReport(ILGenerator il, LocalBuilder failureFrame)
    {
        if (failureFrame == null)
            il.Emit(OpCodes.Call, Method(nameof(ReportException)));
        else
        {
            il.Emit(OpCodes.Ldloc, failureFrame);
            il.Emit(OpCodes.Call, Method(nameof(ReportDelegateException)));
        }
    }

    /// <summary>
    /// Resolves private static helpers of this class so emitted code can call them.
    /// </summary>
    private static MethodInfo Method(string name)
    {
        return typeof(NativeCallbackReferences).GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic);
    }

    private static MethodInfo ValueMethod(Type element, string name)
    {
        return typeof(NativeValueReference<>).MakeGenericType(element)
            .GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic);
    }

    private static ref bool BooleanReference(ref byte value)
    {
        return ref Unsafe.As<byte, bool>(ref value);
    }

    private static ref char CharacterReference(ref ushort value)
    {
        return ref Unsafe.As<ushort, char>(ref value);
    }

    private static void RequireAddress(IntPtr address)
    {
        if (address == IntPtr.Zero)
            throw new ArgumentNullException(nameof(address), "Native reference storage is null.");
    }

    private static void StoreReference(IntPtr address, IntPtr value)
    {
        // Stores through the Il2Cpp GC write barrier, passing IntPtr.Zero as the owning object, so
        // the collector sees the new pointer.
        IL2CPP.il2cpp_gc_wbarrier_set_field(IntPtr.Zero, address, value);
    }

    private static void ReportException(Exception error, string method, int phase)
    {
        try
        {
            // Negative phases name whole-call steps; any other value is decoded as managed index
            // times two plus one for writeback.
            var location = phase switch
            {
                -1 => "receiver conversion",
                -2 => "managed callback",
                -3 => "return conversion",
                _ => "argument " + (phase / 2) + (phase % 2 == 0 ? " conversion" : " writeback")
            };
            Logger.Instance.LogError(error,
                "Exception in native-to-managed callback {Method}, phase: {Phase}", method, location);
        }
        catch
        {
        }
    }

    private static void ReportDelegateException(Exception error, string method, int phase, IntPtr failureFrame)
    {
        // When NativeCallbackExceptions captures the error for the given frame it is not logged
        // here.
        if (!NativeCallbackExceptions.TryCapture(failureFrame, error))
            ReportException(error, method, phase);
    }

    /// <summary>
    /// Per-parameter metadata plus three locals: the managed value, the by-ref address handed to
    /// the callback, and the storage-ownership flag.
    /// </summary>
    private sealed class Reference
    {
        internal readonly int Index;
        internal readonly int NativeIndex;
        internal readonly Type Element;
        internal readonly bool OutputOnly;
        internal readonly bool IsNativeValue;
        internal readonly LocalBuilder Value;
        internal readonly LocalBuilder Address;
        internal readonly LocalBuilder OwnsStorage;

        internal Reference(ILGenerator il, ParameterInfo parameter, int index, int offset)
        {
            Index = index;
            NativeIndex = index + offset;
            var type = parameter.ParameterType.GetElementType();
            Element = type;
            // A parameter is output-only when it is out without also being marked in.
            OutputOnly = parameter.IsOut && !parameter.IsIn;
            IsNativeValue = typeof(Il2CppSystem.ValueType).IsAssignableFrom(type);
            Value = il.DeclareLocal(type);
            Address = il.DeclareLocal(parameter.ParameterType);
            OwnsStorage = il.DeclareLocal(typeof(bool));
        }
    }
}
