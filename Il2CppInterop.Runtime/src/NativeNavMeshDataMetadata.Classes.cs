using System;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.Runtime;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.Class;
using Il2CppInterop.Runtime.Startup;
using ClassStruct = Il2CppInterop.Runtime.Runtime.Il2CppClass;
using MethodInfoStruct = Il2CppInterop.Runtime.Runtime.Il2CppMethodInfo;
namespace Il2CppInterop.Runtime.Injection;
internal sealed partial class NativeNavMeshDataMetadata {
	private const string AssemblyName = "UnityEngine.AIModule.dll";
	private const string Namespace = "UnityEngine.AI";
	/// <summary>
	/// Builds the graph in the AI module image, each type before the types and methods that use it:
	/// the enums and settings before the NavMeshData methods that return them, and every method
	/// table before the attribute and parameter records that read them. The native job hold covers
	/// the build only; a failure disposes whatever was built.
	/// </summary>
	internal unsafe NativeNavMeshDataMetadata() {
		allocations = new();
		tokens = new();
		enumDefaults = new();
		MethodParameters = new();
		runtime = Il2CppInteropRuntime.Instance;
		runtime.RetainNativeJob();
		try {
			domain = IL2CPP.il2cpp_domain_get();
			// The platform, layouts, player and its internal calls are checked before GameAssembly.
			NativeNavMeshDataMethods.ValidateEnvironment(runtime);
			RequireClassResolver();
			Image = IL2CPP.GetIl2CppImage(AssemblyName);
			if (Image == 0) throw new NotSupportedException("The native Unity AI image is unavailable.");
			foreach (string name in new[] { "NavMeshData", "NavMeshBuildSettings", "NavMeshBuildDebugSettings", "NavMeshBuildDebugFlags", "NavMeshBuildSource", "NavMeshBuildMarkup", "NavMeshBuildSourceShape", "NavMeshCollectGeometry", "NavMeshBuilder" })
				if (IL2CPP.GetIl2CppClass(AssemblyName, Namespace, name) != 0) throw new NotSupportedException("NavMesh preparation cannot replace an existing native class: " + name);
			INativeClassStruct unityObject = RequireBase(IL2CPP.GetIl2CppClass("UnityEngine.CoreModule.dll", "UnityEngine", "Object"), 24);
			INativeClassStruct valueBase = RequireBase(Il2CppClassPointerStore<Il2CppSystem.ValueType>.NativeClassPtr, sizeof(Il2CppObject));
			INativeClassStruct objectBase = RequireBase(Il2CppClassPointerStore<Il2CppSystem.Object>.NativeClassPtr, sizeof(Il2CppObject));
			InjectorHelpers.Setup();
			InjectorHelpers.EnablePreparedTypeHandleResolution();
			DebugFlags = CreateEnum(Image, "NavMeshBuildDebugFlags", ("None", 0), ("InputGeometry", 1), ("Voxels", 2), ("Regions", 4), ("RawContours", 8), ("SimplifiedContours", 16), ("PolygonMeshes", 32), ("PolygonMeshesDetail", 64), ("All", 127));
			INativeClassStruct debug = CreateClass(Image, "NavMeshBuildDebugSettings", valueBase, 1, 1);
			DebugSettings = debug.Pointer;
			SetFields(debug, new Field("m_Flags", 0, Il2CppClassPointerStore<byte>.NativeClassPtr));
			nint intClass = Il2CppClassPointerStore<int>.NativeClassPtr, floatClass = Il2CppClassPointerStore<float>.NativeClassPtr;
			INativeClassStruct settings = CreateClass(Image, "NavMeshBuildSettings", valueBase, 64, 4);
			Settings = settings.Pointer;
			// The layout NativeNavMeshDataMethods.ValidateBuildSettings requires.
			SetFields(settings, new Field("m_AgentTypeID", 0, intClass), new Field("m_AgentRadius", 4, floatClass), new Field("m_AgentHeight", 8, floatClass), new Field("m_AgentSlope", 12, floatClass), new Field("m_AgentClimb", 16, floatClass), new Field("m_LedgeDropHeight", 20, floatClass), new Field("m_MaxJumpAcrossDistance", 24, floatClass), new Field("m_MinRegionArea", 28, floatClass), new Field("m_OverrideVoxelSize", 32, intClass), new Field("m_VoxelSize", 36, floatClass), new Field("m_OverrideTileSize", 40, intClass), new Field("m_TileSize", 44, intClass), new Field("m_BuildHeightMesh", 48, intClass), new Field("m_MaxJobWorkers", 52, Il2CppClassPointerStore<uint>.NativeClassPtr), new Field("m_PreserveTilesOutsideBounds", 56, intClass), new Field("m_Debug", 60, DebugSettings));
			CreateSources(Image, valueBase);
			// NavMeshData adds nothing to UnityEngine.Object's 24 bytes; NavMeshBuilder is static.
			Data = CreateClass(Image, "NavMeshData", unityObject, 24, IntPtr.Size).Pointer;
			Builder = CreateClass(Image, "NavMeshBuilder", objectBase, sizeof(Il2CppObject), IntPtr.Size).Pointer;
			((NativeClassStructHandler_29_1.Il2CppClass_29_1*)Builder)->flags |= Il2CppClassAttributes.TYPE_ATTRIBUTE_ABSTRACT;
			methods = new NativeNavMeshDataMethods(Data, Settings);
			NativeClassStructHandler_29_1.Il2CppClass_29_1* data = (NativeClassStructHandler_29_1.Il2CppClass_29_1*)Data;
			data->methods = (MethodInfoStruct**)methods.Table;
			data->method_count = NativeNavMeshDataMethods.Count;
			MethodParameters.AddRange(methods.ParameterNames);
			NativeNavMeshSettingsMethods.Attach(this);
			NativeNavMeshSourceMethods.Attach(this);
			NativeNavMeshBuilderMethods.Attach(this);
			Complete(UnityVersionHandler.Wrap((ClassStruct*)Data)!);
			Complete(UnityVersionHandler.Wrap((ClassStruct*)Builder)!);
			attributeReflection = CreateAttributeReflection();
			parameterReflection = new NativeMethodParameterReflection(MethodParameters);
		} catch {
			// Not retained yet, so Dispose frees everything built so far.
			Dispose();
			throw;
		} finally {
			runtime.ReleaseNativeJob();
		}
	}
	/// <summary>
	/// A class of the graph, uninitialized until its fields or methods are attached. A value class
	/// takes size bytes after the object header; a reference class keeps its parent's fields and
	/// takes size as its instance size.
	/// </summary>
	private unsafe INativeClassStruct CreateClass(nint image, string name, INativeClassStruct parent, int size, int alignment) {
		bool valueType = parent.Pointer == Il2CppClassPointerStore<Il2CppSystem.ValueType>.NativeClassPtr;
		NativeClassStructHandler_29_1.Il2CppClass_29_1* klass = ClassInjector.DeriveClass(parent.Pointer, name, Namespace,
			Il2CppClassAttributes.TYPE_ATTRIBUTE_PUBLIC | Il2CppClassAttributes.TYPE_ATTRIBUTE_SEALED | (valueType ? Il2CppClassAttributes.TYPE_ATTRIBUTE_SEQUENTIAL_LAYOUT : 0), Allocate, String);
		klass->image = (Il2CppImage*)image;
		if (valueType) ClassInjector.SetValueLayout(klass, size, alignment);
		else {
			klass->instance_size = klass->actualSize = (uint)size;
			klass->minimumAlignment = (byte)alignment;
		}
		klass->_bitfield0 = 0;
		klass->_bitfield1 = valueType ? NativeClassStructHandler_29_1.Il2CppClass_29_1.Bitfield1.is_blittable : 0;
		ClassInjector.SetPreparedType(klass, tokens, valueType);
		return UnityVersionHandler.Wrap((ClassStruct*)klass)!;
	}
	/// <summary>An Int32 enum of the graph, complete with its constants.</summary>
	private unsafe nint CreateEnum(nint image, string name, params (string Name, int Value)[] values) {
		INativeClassStruct enumBase = RequireBase(Il2CppClassPointerStore<Il2CppSystem.Enum>.NativeClassPtr, sizeof(Il2CppObject), allowInterfaces: true);
		nint integer = Il2CppClassPointerStore<int>.NativeClassPtr;
		if (integer == 0) throw new NotSupportedException("The native NavMesh enum underlying type is unavailable.");
		NativeClassStructHandler_29_1.Il2CppClass_29_1* klass = EnumInjector.CreateEnumClass(enumBase, image, Namespace, name, integer, Allocate, String);
		// The constants are typed by the enum itself, so its token comes first.
		ClassInjector.SetPreparedType(klass, tokens, valueType: true);
		EnumInjector.AttachEnumFields(klass, integer, values, Allocate, String, enumDefaults);
		Complete(UnityVersionHandler.Wrap((ClassStruct*)klass)!);
		return (nint)klass;
	}
	/// <summary>The private instance fields of a value class, at offsets after the object header; the class is complete afterwards.</summary>
	private unsafe void SetFields(INativeClassStruct klass, params Field[] fields) {
		ClassInjector.AttachFields((NativeClassStructHandler_29_1.Il2CppClass_29_1*)klass.Pointer,
			fields.Select(field => (field.Name, field.Class, sizeof(Il2CppObject) + field.Offset, (ushort)FieldAttributes.Private)).ToArray(), Allocate, String);
		Complete(klass);
	}
	private static void Complete(INativeClassStruct klass) => klass.InitializedAndNoError = klass.IsVtableInitialized = klass.SizeInited = klass.Initialized = true;
	/// <summary>
	/// Gives a class of the graph its methods over the adapter's table for it, in the table's
	/// order: a public getter and setter per property, then the other methods. The names of their
	/// parameters join the graph's parameter reflection.
	/// </summary>
	internal unsafe void AttachMembers(nint owner, string name, (nint Method, nint Invoker, nint Virtual)[] entries, (string Name, nint Type)[] properties, nint empty,
		params (string Name, Il2CppMethodFlags Flags, nint Result, (string Name, nint Class, bool ByRef)[] Parameters)[] others) {
		const Il2CppMethodFlags accessor = Il2CppMethodFlags.METHOD_ATTRIBUTE_PUBLIC | Il2CppMethodFlags.METHOD_ATTRIBUTE_HIDE_BY_SIG | Il2CppMethodFlags.METHOD_ATTRIBUTE_SPECIAL_NAME;
		var members = properties.SelectMany(property => new[] {
			("get_" + property.Name, accessor, property.Type, Array.Empty<(string Name, nint Class, bool ByRef)>()),
			("set_" + property.Name, accessor, empty, new (string Name, nint Class, bool ByRef)[] { ("value", property.Type, false) }) }).Concat(others).ToArray();
		NativeClassStructHandler_29_1.Il2CppClass_29_1* klass = (NativeClassStructHandler_29_1.Il2CppClass_29_1*)owner;
		MethodInfoStruct** methods = (MethodInfoStruct**)Allocate(Math.Max(members.Length, 1) * IntPtr.Size);
		for (int index = 0; index < members.Length; index++) {
			var (member, flags, result, parameters) = members[index];
			methods[index] = (MethodInfoStruct*)ClassInjector.CreateMethod((ClassStruct*)owner, String(member), flags, ClassInjector.ParameterType(result, false, 0, Allocate),
				Array.ConvertAll(parameters, parameter => ClassInjector.ParameterType(parameter.Class, parameter.ByRef, 0, Allocate)), entries[index].Method, entries[index].Invoker, entries[index].Virtual, Allocate);
			if (parameters.Length != 0) MethodParameters.Add(new NativeMethodParameterReflection.Entry((nint)methods[index], Array.ConvertAll(parameters, parameter => parameter.Name)));
		}
		ClassInjector.AttachProperties(klass, properties.Select((property, index) => (property.Name, (nint)methods[2 * index], (nint)methods[2 * index + 1])).ToArray(), Allocate, String);
		klass->methods = methods;
		klass->method_count = (ushort)members.Length;
	}
}
