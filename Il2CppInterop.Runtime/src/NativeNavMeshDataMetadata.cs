/*
 * Builds native IL2CPP metadata for NavMesh types and owns the unmanaged memory behind it, but
 * only after checking that the loaded GameAssembly matches the one the fixed offsets below
 * describe. RequireClassResolver checks the file hash and the Class::Init entry point.
 * CreateSources adds two enums and two value types whose layouts are checked field by field.
 * CreateAttributeReflection builds attribute entries for every class, field, property, method and
 * parameter of the prepared classes, so it must run after those class pointers are set. Retain
 * pins the instance for a native job, and from then on Dispose returns without releasing anything.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Il2CppInterop.Runtime.Runtime;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.Class;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.MethodInfo;
using Il2CppInterop.Runtime.Startup;
using MethodInfoStruct = Il2CppInterop.Runtime.Runtime.Il2CppMethodInfo;
using ClassStruct = Il2CppInterop.Runtime.Runtime.Il2CppClass;
namespace Il2CppInterop.Runtime.Injection;
internal sealed partial class NativeNavMeshDataMetadata : IDisposable {
	/// <summary>
	/// Offsets from the GameAssembly base address. RequireClassResolver and VerifiedConstructor
	/// compare resolved native entry points against base plus these values and throw on any
	/// mismatch.
	/// </summary>
	private const int NavMeshDataClassInitRva = 5278592;
	/// <summary>
	/// Uppercase hex so it can be compared exactly with the output of Convert.ToHexString, which is
	/// also uppercase.
	/// </summary>
	private const string NavMeshDataAssemblySha256 = "9BEED2673A205A07F9CB00A6911CA7B3372F74F98F8AA05D90A021423980AA9B";
	private const int NativeHeaderRva = 73018912;
	private const int StaticAccessorRva = 7845200;
	private const int NativeMethodRva = 73019648;
	private const int FreeFunctionRva = 73020736;
	private const int WritableAttributeRva = 5861728;
	private const int FlagsAttributeRva = 5861728;
	private const int UsedByNativeCodeAttributeRva = 5861728;
	/// <summary>
	/// Integer value passed as the StaticAccessorType argument of StaticAccessorAttribute:
	/// Singleton for the binding classes, Manager only for Builder.Cancel.
	/// </summary>
	private const int NativeBindingAccessorSingleton = 2;
	private const int NativeBindingAccessorManager = 1;
	/// <summary>
	/// Matrix4x4 is 16 floats of 4 bytes, so 64. Source is 64 + 12 (Vector3) + 5 ints × 4 = 96.
	/// Markup is 8 ints × 4 = 32. ValidateLayout enforces each of these.
	/// </summary>
	private const int Matrix4x4Size = 64;
	private const int SourceSize = 96;
	private const int MarkupSize = 32;

	private readonly Il2CppInteropRuntime runtime;
	private readonly nint domain;
	private NativeMethodParameterReflection? parameterReflection;
	private NativeAttributeReflection? attributeReflection;
	private NativeNavMeshDataMethods? methods;
	/// <summary>
	/// Once Retain succeeds this is set, and in the shown code it is never cleared, so Dispose
	/// becomes a no-op.
	/// </summary>
	private bool retained;
	private bool disposed;
	internal nint Data { get; private set; }
	internal nint Settings { get; private set; }
	internal nint DebugSettings { get; private set; }
	internal nint DebugFlags { get; private set; }
	internal nint Image { get; private set; }
	internal nint Builder { get; private set; }
	/// <summary>
	/// Every unmanaged block from Allocate or Track lands here and is freed in reverse order by
	/// Dispose.
	/// </summary>
	private readonly List<nint> allocations;
	/// <summary>
	/// Keys that Dispose removes from InjectorHelpers.s_InjectedClasses.
	/// </summary>
	private readonly List<long> tokens;
	/// <summary>
	/// Each pointer is handed back to EnumInjector.RemovePreparedDefaultValue on Dispose.
	/// </summary>
	private readonly List<nint> enumDefaults;
	internal readonly List<NativeMethodParameterReflection.Entry> MethodParameters;

	private static void RequireClassResolver() {
		ProcessModule module = InjectorHelpers.Il2CppModule;
		// The resolver delegate must exist, and its native function pointer must equal the module
		// base plus NavMeshDataClassInitRva; otherwise nothing else is attempted.
		if (InjectorHelpers.ClassInit == null
			|| Marshal.GetFunctionPointerForDelegate(InjectorHelpers.ClassInit) != module.BaseAddress + NavMeshDataClassInitRva) throw new InvalidOperationException("NavMeshData preparation requires the preloader's matched Class::Init resolver.");
		// A module without a file name cannot be hashed, so it is rejected rather than assumed to
		// match.
		string file = module.FileName;
		if (string.IsNullOrEmpty(file)) throw new NotSupportedException("The loaded GameAssembly has no file identity.");
		using FileStream stream = File.OpenRead(file);
		using SHA256 python = SHA256.Create();
		// Hashes the whole file from the start of the stream. The constant pattern is an exact
		// string comparison, so any differing byte in the file rejects it.
		if (Convert.ToHexString(python.ComputeHash(stream)) is not NavMeshDataAssemblySha256) throw new NotSupportedException("GameAssembly does not match the inspected NavMeshData class contract.");
	}
	/// <summary>
	/// Wraps a base class, initializes it, and only then checks it, because the initialized and
	/// vtable flags are meaningful only after InitializeClass. Any deviation from the expected
	/// shape throws instead of returning.
	/// </summary>
	private static unsafe INativeClassStruct RequireBase(nint pointer, int instanceSize, bool allowInterfaces = false) {
		if (pointer == 0) throw new NotSupportedException("A required native NavMeshData base class is missing.");
		INativeClassStruct wrapped = UnityVersionHandler.Wrap((ClassStruct*)pointer) ?? throw new NotSupportedException("A required native NavMeshData base class descriptor is unavailable.");
		InjectorHelpers.InitializeClass(wrapped.ClassPointer);
		// Rejects value, enum, generic or finalizable types, a size other than instanceSize, and
		// types with GC references. Also rejects a hierarchy depth of 0 or a null hierarchy, and
		// interfaces unless allowInterfaces is set. Nonzero interface counts with null arrays
		// fail, as do types not initialized without error or lacking an initialized vtable.
		if (wrapped.ValueType || wrapped.EnumType || wrapped.IsGeneric || wrapped.HasFinalize || wrapped.InstanceSize != instanceSize
			|| IL2CPP.il2cpp_class_has_references(pointer) || wrapped.TypeHierarchyDepth == 0 || (nint)wrapped.TypeHierarchy == 0
			|| !allowInterfaces && (wrapped.InterfaceCount != 0 || wrapped.InterfaceOffsetsCount != 0) || wrapped.InterfaceCount != 0 && (nint)wrapped.ImplementedInterfaces == 0 || wrapped.InterfaceOffsetsCount != 0 && (nint)wrapped.InterfaceOffsets == 0 || !wrapped.InitializedAndNoError || !wrapped.IsVtableInitialized)
			throw new NotSupportedException("A native NavMeshData base class differs from its inspected inheritance contract.");
		return wrapped;
	}
	private unsafe NativeAttributeReflection CreateAttributeReflection() {
		// An attribute declaration whose constructor takes no arguments.
		NativeAttributeReflection.Declaration[] Mark(nint constructor) => new[] { new NativeAttributeReflection.Declaration(constructor, Array.Empty<NativeAttributeReflection.Argument>(), null) };
		nint stringClass = Il2CppClassPointerStore<string>.NativeClassPtr;
		nint accessor = IL2CPP.GetIl2CppClass("UnityEngine.SharedInternalsModule.dll", "UnityEngine.Bindings", "StaticAccessorType");
		// The string class and StaticAccessorType are needed as argument types; the latter is
		// initialized before any constructor lookup uses it.
		if (stringClass == 0 || accessor == 0) throw new NotSupportedException("Native binding attribute argument types are unavailable.");
		InjectorHelpers.InitializeClass((ClassStruct*)accessor);
		nint header = VerifiedConstructor("UnityEngine.SharedInternalsModule.dll", "UnityEngine.Bindings", "NativeHeaderAttribute", NativeHeaderRva, stringClass);
		nint staticAccessor = VerifiedConstructor("UnityEngine.SharedInternalsModule.dll", "UnityEngine.Bindings", "StaticAccessorAttribute", StaticAccessorRva, stringClass, accessor);
		// Header takes a single string argument. The trailing integer of Argument is 0 for strings
		// and carries the enum value only for the accessor argument.
		NativeAttributeReflection.Declaration[] Header(string path) => new[] { new NativeAttributeReflection.Declaration(header,
			new[] { new NativeAttributeReflection.Argument(stringClass, path, 0) }, null) };
		NativeAttributeReflection.Declaration[] Accessor(string singleton, int type) => new[] { new NativeAttributeReflection.Declaration(staticAccessor,
			new[] { new NativeAttributeReflection.Argument(stringClass, singleton, 0),
				new NativeAttributeReflection.Argument(accessor, null, type) }, null) };
		nint nativeMethod = VerifiedConstructor("UnityEngine.SharedInternalsModule.dll", "UnityEngine.Bindings", "NativeMethodAttribute", NativeMethodRva, stringClass);
		nint freeFunction = VerifiedConstructor("UnityEngine.SharedInternalsModule.dll", "UnityEngine.Bindings", "FreeFunctionAttribute", FreeFunctionRva);
		nint writable = VerifiedConstructor("UnityEngine.SharedInternalsModule.dll", "UnityEngine", "WritableAttribute", WritableAttributeRva);
		nint flags = VerifiedConstructor("mscorlib.dll", "System", "FlagsAttribute", FlagsAttributeRva);
		nint usedByNative = VerifiedConstructor("UnityEngine.SharedInternalsModule.dll", "UnityEngine.Scripting", "UsedByNativeCodeAttribute", UsedByNativeCodeAttributeRva);
		NativeAttributeReflection.Declaration[] empty = Array.Empty<NativeAttributeReflection.Declaration>();
		List<NativeAttributeReflection.Entry> entries = new();
		// All of these must already be set; in the shown code Source, Markup, SourceShape and
		// CollectGeometry come from CreateSources, so that has to run first.
		nint[] modeled = new[] { Data, Settings, DebugSettings, DebugFlags, Source, Markup, SourceShape, CollectGeometry, Builder };
		foreach (nint classPointer in modeled) {
			INativeClassStruct wrapped = UnityVersionHandler.Wrap((ClassStruct*)classPointer) ?? throw new InvalidOperationException("A prepared NavMesh class descriptor is unavailable for attribute reflection.");
			// Property count and array are read through the 29.1 class layout directly rather than
			// through the wrapper.
			NativeClassStructHandler_29_1.Il2CppClass_29_1* pythonClass = (NativeClassStructHandler_29_1.Il2CppClass_29_1*)classPointer;
			// DebugFlags gets Flags, and the two enums get nothing. Source gets UsedByNativeCode
			// plus a header, and Builder gets a singleton accessor plus a header. Data, Settings
			// and Markup get their own header, and DebugSettings falls through to the last header
			// path.
			NativeAttributeReflection.Declaration[] classMetadata = classPointer == DebugFlags ? Mark(flags)
				: classPointer == SourceShape || classPointer == CollectGeometry ? empty
				: classPointer == Source ? Mark(usedByNative).Concat(Header("Modules/AI/Public/NavMeshBindingTypes.h")).ToArray()
				: classPointer == Builder ? Accessor("NavMeshBuilderBindings", NativeBindingAccessorSingleton).Concat(Header("Modules/AI/Builder/NavMeshBuilder.bindings.h")).ToArray()
				: Header(classPointer == Data ? "Modules/AI/NavMesh/NavMesh.bindings.h" : classPointer == Settings ? "Modules/AI/Public/NavMeshBuildSettings.h"
					: classPointer == Markup ? "Modules/AI/Public/NavMeshBindingTypes.h" : "Modules/AI/Public/NavMeshBuildDebugSettings.h");
			// Class entries use index 0; the index only matters for parameter entries.
			entries.Add(new NativeAttributeReflection.Entry(classPointer, NativeAttributeReflection.OwnerKind.Class, 0, classMetadata));
			// Each field gets an entry even without attributes. Its address is Fields plus index ×
			// FieldInfoSize, so field 3 sits 3 × FieldInfoSize bytes in.
			for (int index = 0; index < wrapped.FieldCount; index++)
				entries.Add(new NativeAttributeReflection.Entry((nint)((byte*)wrapped.Fields + index * UnityVersionHandler.FieldInfoSize()), NativeAttributeReflection.OwnerKind.Field, 0, empty));
			for (int index = 0; index < pythonClass->property_count; index++) entries.Add(new NativeAttributeReflection.Entry((nint)((byte*)pythonClass->properties + index * UnityVersionHandler.propertyInfoStructHandler.Size()), NativeAttributeReflection.OwnerKind.Property, 0, empty));
			for (int index = 0; index < wrapped.MethodCount; index++) {
				// Reads the index-th method descriptor pointer from the class's method table and
				// fails if it cannot be wrapped.
				INativeMethodInfoStruct method = UnityVersionHandler.Wrap((MethodInfoStruct*)Marshal.ReadIntPtr((nint)(wrapped.Methods + index))) ?? throw new InvalidOperationException("A prepared NavMesh method descriptor is unavailable for attribute reflection.");
				string name = Marshal.PtrToStringUTF8(method.Name)!;
				// Kept as a flag because Internal_Create also marks its first parameter as
				// Writable below.
				bool create = classPointer == Data && name == "Internal_Create";
				NativeAttributeReflection.Declaration[] methodMetadata = empty;
				// Methods are matched by owning class and name. Any method not matched here gets
				// an empty declaration list.
				if (create)
					methodMetadata = new[] { new NativeAttributeReflection.Declaration(staticAccessor,
						new[] { new NativeAttributeReflection.Argument(stringClass, "NavMeshDataBindings", 0),
							new NativeAttributeReflection.Argument(accessor, null, NativeBindingAccessorSingleton) }, null) };
				else if (classPointer == Data && name == "get_hasHeightMeshData")
					methodMetadata = new[] { new NativeAttributeReflection.Declaration(nativeMethod,
						new[] { new NativeAttributeReflection.Argument(stringClass, "HasHeightMeshData", 0) }, null) };
				else if (classPointer == Settings && name == "InternalValidationReport")
					methodMetadata = Mark(freeFunction).Concat(Header("Modules/AI/Public/NavMeshBuildSettings.h")).ToArray();
				else if (classPointer == Source && name is "InternalGetComponent" or "InternalGetObject"
					|| classPointer == Markup && name == "InternalGetRootGO")
					methodMetadata = new[] { new NativeAttributeReflection.Declaration(staticAccessor,
						new[] { new NativeAttributeReflection.Argument(stringClass, classPointer == Source ? "NavMeshBuildSource" : "NavMeshBuildMarkup", 0),
							new NativeAttributeReflection.Argument(accessor, null, NativeBindingAccessorSingleton) }, null) };
				else if (classPointer == Builder && name == "Cancel")
					methodMetadata = Header("Modules/AI/NavMeshManager.h")
						.Concat(Accessor("GetNavMeshManager().GetNavMeshBuildManager()", NativeBindingAccessorManager))
						.Append(new NativeAttributeReflection.Declaration(nativeMethod,
							new[] { new NativeAttributeReflection.Argument(stringClass, "Purge", 0) }, null)).ToArray();
				entries.Add(new NativeAttributeReflection.Entry(method.Pointer, NativeAttributeReflection.OwnerKind.Method, 0, methodMetadata));
				// Starts at -1, so each method yields one parameter entry more than its
				// ParametersCount; a two-parameter method yields -1, 0 and 1.
				for (int parameter = -1; parameter < method.ParametersCount; parameter++)
					entries.Add(new NativeAttributeReflection.Entry(method.Pointer, NativeAttributeReflection.OwnerKind.Parameter, parameter,
						create && parameter == 0 ? Mark(writable) : empty));
			}
		}
		return new NativeAttributeReflection(entries);
	}
	/// <summary>
	/// Idempotent once retained. The job count is taken first and released again if the domain or
	/// thread check, or methods.Retain, throws, so a failed Retain leaves the count unchanged.
	/// </summary>
	internal void Retain() {
		if (disposed) throw new ObjectDisposedException(nameof(NativeNavMeshDataMetadata));
		if (retained) return;
		runtime.RetainNativeJob();
		try {
			// The domain must be the one captured at construction, and the calling thread must be
			// attached to IL2CPP.
			if (IL2CPP.il2cpp_domain_get() != domain || IL2CPP.il2cpp_thread_current() == 0) throw new InvalidOperationException("NavMeshData metadata cannot be retained outside its original live domain.");
			methods!.Retain();
			retained = true;
		} catch {
			runtime.ReleaseNativeJob();
			throw;
		}
	}
	/// <summary>
	/// Does nothing if already disposed or retained. Registrations, enum defaults and method state
	/// are dropped first, class pointers are zeroed, and the unmanaged blocks are freed last.
	/// </summary>
	public void Dispose() {
		if (disposed || retained) return;
		attributeReflection?.Dispose();
		parameterReflection?.Dispose(); disposed = true;
		MethodParameters.Clear();
		foreach (nint defaultValue in enumDefaults) EnumInjector.RemovePreparedDefaultValue(defaultValue);
		enumDefaults.Clear();
		foreach (long token in tokens) InjectorHelpers.s_InjectedClasses.TryRemove(token, out _);
		tokens.Clear();
		methods?.Dispose();
		Data = Settings = DebugSettings = DebugFlags = Image = Source = Markup = SourceShape = CollectGeometry = Builder = 0;
		// Frees in reverse allocation order, then empties the list so a block is never freed
		// twice.
		for (int index = allocations.Count - 1; index >= 0; index--) Marshal.FreeHGlobal(allocations[index]);
		allocations.Clear();
	}
	internal void Track(nint pointer) {
		// If adding to the list throws, the block is freed before rethrowing, so an untracked
		// allocation never leaks.
		try { allocations.Add(pointer); } catch { Marshal.FreeHGlobal(pointer); throw; }
	}
	/// <summary>
	/// Tracks the block before clearing it, and returns it zero-filled, which String relies on.
	/// </summary>
	internal unsafe nint Allocate(int bytes) {
		nint pointer = Marshal.AllocHGlobal(bytes);
		Track(pointer);
		new Span<byte>((void*)pointer, bytes).Clear();
		return pointer;
	}
	internal nint String(string value) {
		byte[] encoded = Encoding.UTF8.GetBytes(value);
		// One extra byte is left at zero by Allocate and serves as the terminator: "Box" takes 3 +
		// 1 = 4 bytes with the last one 0. The checked addition throws on overflow instead of
		// wrapping.
		nint pointer = Allocate(checked(encoded.Length + 1));
		Marshal.Copy(encoded, 0, pointer, encoded.Length);
		return pointer;
	}
	internal nint Source { get; private set; }
	internal nint Markup { get; private set; }
	internal nint SourceShape { get; private set; }
	internal nint CollectGeometry { get; private set; }
	/// <summary>
	/// The enums are created first because Source's m_Shape field uses SourceShape as its type.
	/// Matrix4x4 and Vector3 are validated before being used as field types. Each new class is then
	/// checked against the same offsets its fields were set with.
	/// </summary>
	private void CreateSources(nint image, INativeClassStruct valueBase) {
		SourceShape = CreateEnum(image, "NavMeshBuildSourceShape", ("Mesh", 0), ("Terrain", 1), ("Box", 2), ("Sphere", 3), ("Capsule", 4), ("ModifierBox", 5));
		CollectGeometry = CreateEnum(image, "NavMeshCollectGeometry", ("RenderMeshes", 0), ("PhysicsColliders", 1));
		nint matrix = IL2CPP.GetIl2CppClass("UnityEngine.CoreModule.dll", "UnityEngine", "Matrix4x4");
		nint vector = IL2CPP.GetIl2CppClass("UnityEngine.CoreModule.dll", "UnityEngine", "Vector3");
		nint single = Il2CppClassPointerStore<float>.NativeClassPtr;
		nint intClass = Il2CppClassPointerStore<int>.NativeClassPtr;
		NativeJobBindings.ValidateLayout(matrix, Matrix4x4Size, 4, ("m00", 0, single), ("m10", 4, single), ("m20", 8, single), ("m30", 12, single), ("m01", 16, single), ("m11", 20, single), ("m21", 24, single), ("m31", 28, single), ("m02", 32, single), ("m12", 36, single), ("m22", 40, single), ("m32", 44, single), ("m03", 48, single), ("m13", 52, single), ("m23", 56, single), ("m33", 60, single));
		NativeJobBindings.ValidateLayout(vector, 12, 4, ("x", 0, single), ("y", 4, single), ("z", 8, single));
		INativeClassStruct nativeSource = CreateClass(image, "NavMeshBuildSource", valueBase, SourceSize, 4);
		Source = nativeSource.Pointer;
		// Offsets follow the sizes: the matrix fills 0–63, so m_Size starts at 64. The 12-byte
		// vector puts m_Shape at 76, and the ints step by 4 to m_GenerateLinks at 92, ending at
		// 96.
		SetFields(nativeSource, new Field("m_Transform", 0, matrix), new Field("m_Size", 64, vector), new Field("m_Shape", 76, SourceShape), new Field("m_Area", 80, intClass), new Field("m_InstanceID", 84, intClass), new Field("m_ComponentID", 88, intClass), new Field("m_GenerateLinks", 92, intClass));
		NativeJobBindings.ValidateLayout(Source, SourceSize, 4, ("m_Transform", 0, matrix), ("m_Size", 64, vector), ("m_Shape", 76, SourceShape), ("m_Area", 80, intClass), ("m_InstanceID", 84, intClass), ("m_ComponentID", 88, intClass), ("m_GenerateLinks", 92, intClass));
		INativeClassStruct nativeMarkup = CreateClass(image, "NavMeshBuildMarkup", valueBase, MarkupSize, 4);
		Markup = nativeMarkup.Pointer;
		// Eight ints at 4-byte steps from 0 to 28, ending at MarkupSize 32.
		SetFields(nativeMarkup, new Field("m_OverrideArea", 0, intClass), new Field("m_Area", 4, intClass), new Field("m_InheritIgnoreFromBuild", 8, intClass), new Field("m_IgnoreFromBuild", 12, intClass), new Field("m_OverrideGenerateLinks", 16, intClass), new Field("m_GenerateLinks", 20, intClass), new Field("m_InstanceID", 24, intClass), new Field("m_IgnoreChildren", 28, intClass));
		NativeJobBindings.ValidateLayout(Markup, MarkupSize, 4, ("m_OverrideArea", 0, intClass), ("m_Area", 4, intClass), ("m_InheritIgnoreFromBuild", 8, intClass), ("m_IgnoreFromBuild", 12, intClass), ("m_OverrideGenerateLinks", 16, intClass), ("m_GenerateLinks", 20, intClass), ("m_InstanceID", 24, intClass), ("m_IgnoreChildren", 28, intClass));
	}
	/// <summary>
	/// Looks up the constructor by image, namespace, name and parameter classes. It then compares
	/// the first pointer-sized word of the returned descriptor with the module base plus rva, and
	/// throws with the attribute name on mismatch.
	/// </summary>
	internal static nint VerifiedConstructor(string image, string ns, string name, int rva, params nint[] arguments) {
		nint constructor = NativeAttributeReflection.Constructor(image, ns, name, arguments);
		if (Marshal.ReadIntPtr(constructor) != InjectorHelpers.Il2CppModule.BaseAddress + rva) throw new NotSupportedException("A native binding attribute constructor differs from the inspected implementation: " + name);
		return constructor;
	}
	/// <summary>
	/// Field name, byte offset inside the instance, and the class pointer of the field's type, as
	/// consumed by SetFields.
	/// </summary>
	private readonly record struct Field(string Name, int Offset, nint Class);
}
