/*
 * Returns the native pointer stored in a TransformAccessArray value. Before returning it, the code
 * checks that the CLR struct holds one 8-byte pointer field named m_TransformArray at offset 0. It
 * also checks that the IL2CPP class found by name is the class registered for TTransforms. The
 * managed check runs once per generic instantiation through Lazy. The native check runs under
 * double-checked locking and stores the binding and class it saw, so later calls with another
 * binding or class pointer throw.
 */
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace Il2CppInterop.Runtime.Injection;

internal static class NativeJobTransformAccess<TTransforms>
	where TTransforms : struct
{
	private static readonly object Gate = new();
	/// <summary>
	/// An exception thrown by ValidateManagedLayout is cached by Lazy and rethrown on every later
	/// Read.
	/// </summary>
	private static readonly Lazy<bool> ManagedLayoutValid = new(ValidateManagedLayout);
	private static NativeValidation? validated;

	internal static nint Read(in TTransforms transforms, NativeJobBindings binding)
	{
		ArgumentNullException.ThrowIfNull(binding);
		_ = ManagedLayoutValid.Value;
		// Pairs with the Volatile.Write below, so a thread that sees the record also sees its
		// initialized fields.
		var validation = Volatile.Read(in validated);
		if (validation is null)
		{
			lock (Gate)
			{
				// Read again under the lock, because another thread may have stored the record
				// while this one waited.
				validation = validated;
				if (validation is null)
				{
					var nativeType = IL2CPP.GetIl2CppClass(
						"UnityEngine.CoreModule.dll",
						"UnityEngine.Jobs",
						"TransformAccessArray");
					if (nativeType == nint.Zero || nativeType != Il2CppClassPointerStore<TTransforms>.NativeClassPtr)
						throw new NotSupportedException("TransformAccessArray does not have the expected native class identity.");
					NativeJobBindings.ValidateLayout(
						nativeType,
						8,
						("m_TransformArray", 0, Il2CppClassPointerStore<nint>.NativeClassPtr));
					validation = new NativeValidation(binding, nativeType);
					Volatile.Write(ref validated, validation);
				}
			}
		}
		// Runs on every call, so a call with a different binding object throws after the first
		// validation.
		if (!ReferenceEquals(validation.Binding, binding) || Il2CppClassPointerStore<TTransforms>.NativeClassPtr != validation.NativeClass)
			throw new NotSupportedException("TransformAccessArray native binding or class identity has changed.");
		// Reads the struct's first pointer-sized bytes directly, which relies on the layout checks
		// placing m_TransformArray at offset 0.
		var transformArray = Unsafe.As<TTransforms, nint>(ref Unsafe.AsRef(in transforms));
		if (transformArray == nint.Zero)
			throw new ArgumentException("TransformAccessArray is disposed or default.", nameof(transforms));
		return transformArray;
	}

	private static bool ValidateManagedLayout()
	{
		var type = typeof(TTransforms);
		if (type.FullName != "UnityEngine.Jobs.TransformAccessArray" ||
			type.Assembly.GetName().Name != "UnityEngine.CoreModule" ||
			!type.IsValueType ||
			type.ContainsGenericParameters ||
			(!type.IsLayoutSequential && !type.IsExplicitLayout) ||
			RuntimeHelpers.IsReferenceOrContainsReferences<TTransforms>() ||
			Unsafe.SizeOf<TTransforms>() != nint.Size)
			throw new NotSupportedException("TransformAccessArray must be the reference-free CoreModule CLR value type.");
		var layout = ManagedValueLayout.Create(type);
		// These fixed 8-byte values reject a 32-bit process even though the nint.Size test above
		// would pass there.
		if (layout.Size != 8 ||
			layout.Alignment != 8 ||
			layout.Fields.Count != 1)
			throw new NotSupportedException("TransformAccessArray CLR layout differs from the inspected x64 contract.");
		var field = layout.Fields[0];
		if (field.Field.Name != "m_TransformArray" ||
			field.Field.FieldType != typeof(nint) ||
			field.Offset != 0 ||
			field.Layout.Size != 8 ||
			field.Layout.Alignment != 8)
			throw new NotSupportedException("TransformAccessArray CLR field differs from the expected pointer layout.");
		return true;
	}

	private sealed record NativeValidation(NativeJobBindings Binding, nint NativeClass);
}
