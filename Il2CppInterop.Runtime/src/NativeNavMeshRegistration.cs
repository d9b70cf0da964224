/*
 * Builds a set of UnityEngine.AI classes once, from inside a native bootstrap window, registers
 * them in the IL2CPP type lookup and answers later requests for them by name.
 * PublishDuringBootstrap checks the window and three values in the native player's memory, then
 * creates a NativeNavMeshDataMetadata graph. It registers the graph's nine classes under
 * UnityEngine.AI and stores it in a static field that RequirePublishedClass reads under the same
 * lock. NativeNavMeshSettingsMethods configures a native adapter once per runtime and domain and
 * loads its method, invoker and virtual entries. It then attaches getters, setters and validation
 * methods to the settings classes of a graph.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.Runtime;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.Class;
using Il2CppInterop.Runtime.Startup;

namespace Il2CppInterop.Runtime.Injection;

/// <summary>
/// Publishes the private UnityEngine.AI NavMesh type graph once during native bootstrap and hands out its classes.
/// </summary>
public static class NativeNavMeshRegistration
{
	public const int PublishedGraphVersion = 3;

	/// <summary>
	/// Null until a publication completes; it is read and written only under Gate.
	/// </summary>
	private static NativeNavMeshDataMetadata? published;

	/// <summary>Returns a member of the published NavMesh graph.</summary>
	public static nint RequirePublishedClass(string name)
	{
		lock (Gate)
		{
			// A lookup before publication, or after a publication that threw, fails here instead
			// of returning zero.
			NativeNavMeshDataMetadata graph = published ?? throw new InvalidOperationException(
				"Native NavMesh restoration was not published during startup. Use a matching native host, runtime and preloader.");
			// Only the nine names registered during publication are accepted, matched exactly and
			// case-sensitively, so "navmeshdata" throws ArgumentException.
			return name switch
			{
				"NavMeshData" => graph.Data,
				"NavMeshBuildSettings" => graph.Settings,
				"NavMeshBuildDebugSettings" => graph.DebugSettings,
				"NavMeshBuildDebugFlags" => graph.DebugFlags,
				"NavMeshBuildSource" => graph.Source,
				"NavMeshBuildMarkup" => graph.Markup,
				"NavMeshBuildSourceShape" => graph.SourceShape,
				"NavMeshCollectGeometry" => graph.CollectGeometry,
				"NavMeshBuilder" => graph.Builder,
				_ => throw new ArgumentException("The type is not part of the published NavMesh graph.", nameof(name))
			};
		}
	}
	/// <summary>Publishes the complete graph exactly once inside the original native bootstrap window.</summary>
	public static void PublishDuringBootstrap(nint bootstrapWindowQuery)
	{
		// The window is resolved before Gate is taken, so the query runs outside the lock.
		NativeTypePublication.BootstrapWindow window = NativeTypePublication.GetWindow(bootstrapWindowQuery);
		lock (Gate)
		{
			// After a success, a later call returns here without rechecking the window; a call
			// that threw left published null, so the next call tries again.
			if (published != null) return;
			// Any result other than 1 from the window check rejects the call before the runtime or
			// player is touched.
			if (window.Invoke(1) != 1)
			{
				throw new InvalidOperationException("NavMesh types require the original native bootstrap thread and interval.");
			}
			Il2CppInteropRuntime runtime = Il2CppInteropRuntime.Instance;
			// The native job is retained for the whole build and released in finally, even when a
			// check or the registration throws.
			runtime.RetainNativeJob();
			try
			{
				nint player = NativeTypePublication.RequirePlayer();
				NativeTypePublication.RequireEarlyWindow(window, player);
				// Three fixed values read relative to the player pointer must all match before any
				// metadata is built; any mismatch stops publication with nothing registered.
				if (Marshal.ReadIntPtr(player + 28831024) != player + 26803224
					|| Marshal.ReadIntPtr(player + 28831040) != player + 26291820
					|| Marshal.ReadInt32(player + 28831048) != 238)
				{
					throw new NotSupportedException("The native NavMeshData RTTI has not reached its inspected AI module state.");
				}
				// The graph is disposed when this block exits, success included; its Retain call
				// inside the registration callback runs before that.
				using var graph = new NativeNavMeshDataMetadata();
				InjectorHelpers.AddPreparedTypesToLookup("UnityEngine.AI", graph.Image,
					new (string, nint)[]
					{
						("NavMeshData", graph.Data),
						("NavMeshBuildSettings", graph.Settings),
						("NavMeshBuildDebugSettings", graph.DebugSettings),
						("NavMeshBuildDebugFlags", graph.DebugFlags),
						("NavMeshBuildSource", graph.Source),
						("NavMeshBuildMarkup", graph.Markup),
						("NavMeshBuildSourceShape", graph.SourceShape),
						("NavMeshCollectGeometry", graph.CollectGeometry),
						("NavMeshBuilder", graph.Builder)
					},
					() =>
				{
					// The early window is checked again when the callback runs, right before the
					// graph is retained.
					NativeTypePublication.RequireEarlyWindow(window, player);
					graph.Retain();
				});
				// This is set only after registration returns, so a throw anywhere above leaves
				// published null and RequirePublishedClass keeps failing.
				published = graph;
			}
			finally { runtime.ReleaseNativeJob(); }
		}
	}

	/// <summary>
	/// Guards published; PublishDuringBootstrap holds it for the whole build, so a concurrent
	/// RequirePublishedClass waits until publication ends.
	/// </summary>
	private static readonly object Gate = new();
}

/// <summary>Decodes native settings methods exactly once under the original native bootstrap gate.</summary>
internal static class NativeNavMeshSettingsMethods
{
	/// <summary>
	/// Built by the first GetBinding and reused afterwards; it is tied to one runtime object and
	/// one domain pointer.
	/// </summary>
	private static Binding? binding;

	/// <summary>
	/// Gives NavMeshBuildSettings a getter and setter per field, in field order, then its
	/// validation report methods, and NavMeshBuildDebugSettings its flags, over the adapter's tables.
	/// </summary>
	internal static void Attach(NativeNavMeshDataMetadata metadata)
	{
		// The adapter tables are resolved or reused before any class is checked, so a thread or
		// domain failure surfaces first.
		Binding current = GetBinding(Il2CppInteropRuntime.Instance);
		nint settings = RequireOwner(metadata.Settings, "NavMeshBuildSettings").Pointer;
		nint debug = RequireOwner(metadata.DebugSettings, "NavMeshBuildDebugSettings").Pointer;
		nint integer = RequireType(Il2CppClassPointerStore<int>.NativeClassPtr);
		nint single = RequireType(Il2CppClassPointerStore<float>.NativeClassPtr);
		nint boolean = RequireType(Il2CppClassPointerStore<bool>.NativeClassPtr);
		nint empty = RequireType(Il2CppClassPointerStore<Il2CppSystem.Void>.NativeClassPtr);
		nint bounds = RequireType(IL2CPP.GetIl2CppClass("UnityEngine.CoreModule.dll", "UnityEngine", "Bounds"));
		// string[], the return class of all three validation report methods.
		nint report = RequireType(IL2CPP.il2cpp_array_class_get(RequireType(Il2CppClassPointerStore<string>.NativeClassPtr), 1));
		const Il2CppMethodFlags internalCall = Il2CppMethodFlags.METHOD_ATTRIBUTE_PRIVATE | Il2CppMethodFlags.METHOD_ATTRIBUTE_STATIC |
			Il2CppMethodFlags.METHOD_ATTRIBUTE_HIDE_BY_SIG;
		(string, nint, bool)[] Signature(params Parameter[] parameters) =>
			Array.ConvertAll(parameters, parameter => (parameter.Name, parameter.Class, parameter.ByRef));
		// The 16 fields give 16 getters and 16 setters, which is 32 entries, and the three
		// validation methods bring the total to the 35 entries loaded for family 0. maxJobWorkers
		// is the only uint field, and debug is typed by the debug settings class. The _Injected
		// variant takes both arguments by reference.
		metadata.AttachMembers(settings, "NavMeshBuildSettings", Entries(current.Settings),
			[
				("agentTypeID", integer), ("agentRadius", single), ("agentHeight", single), ("agentSlope", single),
				("agentClimb", single), ("ledgeDropHeight", single), ("maxJumpAcrossDistance", single),
				("minRegionArea", single), ("overrideVoxelSize", boolean), ("voxelSize", single),
				("overrideTileSize", boolean), ("tileSize", integer), ("buildHeightMesh", boolean),
				("maxJobWorkers", RequireType(Il2CppClassPointerStore<uint>.NativeClassPtr)),
				("preserveTilesOutsideBounds", boolean), ("debug", debug)
			], empty,
			("ValidationReport", Il2CppMethodFlags.METHOD_ATTRIBUTE_PUBLIC | Il2CppMethodFlags.METHOD_ATTRIBUTE_HIDE_BY_SIG, report,
				Signature(new Parameter("buildBounds", bounds))),
			("InternalValidationReport", internalCall, report,
				Signature(new Parameter("buildSettings", settings), new Parameter("buildBounds", bounds))),
			("InternalValidationReport_Injected", internalCall, report,
				Signature(new Parameter("buildSettings", settings, true), new Parameter("buildBounds", bounds, true))));
		// The single flags field gives a getter and a setter, matching the two entries loaded for
		// family 1.
		metadata.AttachMembers(debug, "NavMeshBuildDebugSettings", Entries(current.Debug),
			[("flags", RequireType(metadata.DebugFlags))], empty);
	}

	/// <summary>
	/// Flattens each entry into the (method, invoker, virtual) tuple that AttachMembers takes,
	/// keeping the order.
	/// </summary>
	private static (nint, nint, nint)[] Entries(Entry[] entries) =>
		Array.ConvertAll(entries, entry => (entry.Method, entry.Invoker, entry.Virtual));

	private static unsafe INativeClassStruct RequireOwner(nint pointer, string name)
	{
		// Accepts only a non-zero class with exactly this name, in namespace UnityEngine.AI, whose
		// image is UnityEngine.AIModule.dll.
		if (pointer == nint.Zero || IL2CPP.il2cpp_class_get_name_(pointer) != name ||
			IL2CPP.il2cpp_class_get_namespace_(pointer) != "UnityEngine.AI" ||
			IL2CPP.il2cpp_class_get_image(pointer) != IL2CPP.GetIl2CppImage("UnityEngine.AIModule.dll"))
		{
			throw new NotSupportedException("NavMesh settings methods require exact native AI identities.");
		}
		INativeClassStruct? metadata = UnityVersionHandler.Wrap((Il2CppClass*)pointer);
		// A reference type, or a class that already has methods, is refused, so members are never
		// attached over an existing table.
		if (metadata == null || !metadata.ValueType || metadata.MethodCount != 0 || metadata.Methods != null)
		{
			throw new NotSupportedException("NavMesh settings methods require unpublished value-class tables.");
		}
		return metadata;
	}

	/// <summary>
	/// Turns a missing class pointer into NotSupportedException, so every signature type is checked
	/// before any method is built.
	/// </summary>
	private static nint RequireType(nint pointer) =>
		pointer != nint.Zero ? pointer : throw new NotSupportedException("A NavMesh settings signature type is unavailable.");

	private static Binding GetBinding(Il2CppInteropRuntime runtime)
	{
		nint domain = IL2CPP.il2cpp_domain_get();
		// These checks run before the lock: the runtime must report native jobs ready, and the
		// caller must be an attached thread with a live domain.
		if (!runtime.NativeJobsReady || domain == nint.Zero || IL2CPP.il2cpp_thread_current() == nint.Zero)
		{
			throw new InvalidOperationException("NavMesh settings methods require an attached live-domain thread.");
		}
		lock (Gate)
		{
			if (binding != null)
			{
				// A cached binding is reused only for the same runtime object and domain pointer;
				// if either has changed, this throws instead of rebinding.
				if (!ReferenceEquals(binding.Runtime, runtime) || binding.Domain != domain)
				{
					throw new NotSupportedException("NavMesh settings bindings cannot survive runtime or domain replacement.");
				}
				return binding;
			}
			// The first caller builds the binding under Gate; a constructor that throws leaves
			// binding null, so a later call retries.
			return binding = new Binding(runtime, domain);
		}
	}

	private static readonly object Gate = new();

	/// <summary>
	/// ByRef defaults to false; only the injected validation call passes its arguments by
	/// reference.
	/// </summary>
	private readonly record struct Parameter(string Name, nint Class, bool ByRef = false);
	private readonly record struct Entry(nint Method, nint Invoker, nint Virtual);
	private sealed class Binding
	{
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate uint Configure(uint abi, nint validationCall);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate nint GetEntry(uint abi, uint family, uint method, uint kind);

		internal readonly Il2CppInteropRuntime Runtime;
		internal readonly nint Domain;
		/// <summary>
		/// 35 settings slots and 2 debug slots, filled in index order by Load.
		/// </summary>
		internal readonly Entry[] Settings = new Entry[35];
		internal readonly Entry[] Debug = new Entry[2];

		internal Binding(Il2CppInteropRuntime runtime, nint domain)
		{
			Runtime = runtime;
			Domain = domain;
			using Process process = Process.GetCurrentProcess();
			using ProcessModule? player = process.Modules.Cast<ProcessModule>().SingleOrDefault(module =>
				string.Equals(module.ModuleName, "UnityPlayer.dll", StringComparison.OrdinalIgnoreCase));
			// SingleOrDefault throws if more than one module matches; if there is none, or the
			// resolved address differs, construction stops before the adapter is configured.
			nint validation = IL2CPP.il2cpp_resolve_icall("UnityEngine.AI.NavMeshBuildSettings::InternalValidationReport_Injected");
			// The loaded build resolves this internal call to RVA 1497808
			if (player == null || validation != player.BaseAddress + 1497808)
			{
				throw new NotSupportedException("NavMesh settings validation does not match the inspected binding.");
			}
			var configure = Marshal.GetDelegateForFunctionPointer<Configure>(NativeAnimationCall.GetNativeExport("Il2CppInterop_ConfigureNavMeshSettings"));
			var get = Marshal.GetDelegateForFunctionPointer<GetEntry>(NativeAnimationCall.GetNativeExport("Il2CppInterop_GetNavMeshSettingsEntry"));
			// The adapter is configured with the resolved call before any entry is read.
			if (configure(1, validation) != 1) throw new NotSupportedException("The native NavMesh settings adapter rejected its binding.");
			Load(Settings, 0, get);
			Load(Debug, 1, get);
		}

		private static void Load(Entry[] entries, uint family, GetEntry get)
		{
			for (int index = 0; index < entries.Length; index++)
			{
				// Kinds 0, 1 and 2 of the same family and index give the method, invoker and
				// virtual pointer; for example, settings slot 3 reads get(1,0,3,0), get(1,0,3,1)
				// and get(1,0,3,2).
				var entry = new Entry(get(1, family, (uint)index, 0), get(1, family, (uint)index, 1), get(1, family, (uint)index, 2));
				// A zero in any kind throws, so the Binding is never constructed with a partial
				// table.
				if (entry.Method == nint.Zero || entry.Invoker == nint.Zero || entry.Virtual == nint.Zero)
				{
					throw new NotSupportedException("The native NavMesh settings method table is incomplete.");
				}
				entries[index] = entry;
			}
		}
	}
}
