/*
 * Registers replacement parameter names and optional default values for native methods with a
 * native adapter, after proving that the loaded GameAssembly is exactly the build this code
 * expects. The first construction builds a shared Binding. Binding hashes the module, compares
 * function prologues and export addresses, and checks reflection class layouts. It then detours
 * the native parameter-name and parameter-list functions straight to native forwarders and hands
 * those forwarders the original trampolines plus runtime helper pointers. Each instance marshals
 * its Entry list into NativeEntry records and passes them to Register, keeping the returned batch
 * handle until Dispose unregisters it. EnableAsyncMessages needs a live registration and lazily
 * adds a second detour on the async message initializer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.Type;
using Il2CppInterop.Runtime.Startup;

namespace Il2CppInterop.Runtime.Injection;

// Windows x64, metadata 29, and the Unity 2022.2.16 GameAssembly whose fixed 72-byte RuntimeParameterInfo and 32-byte method records were inspected. Any other runtime is rejected.
internal sealed class NativeMethodParameterReflection : IDisposable
{
	/// <summary>
	/// After the native adapter has been given a hook's original trampoline, a later failure must
	/// not dispose that hook. The native side already holds the trampoline address, so the detour
	/// stays referenced here for the rest of the process.
	/// </summary>
	private static IDetour? failedAsyncHook, failedNamesHook, failedParametersHook;
	private readonly Binding binding;
	/// <summary>
	/// Native batch handle, where zero means not registered or already disposed. It is read with
	/// Volatile and swapped with Interlocked so that concurrent Dispose calls unregister only once.
	/// </summary>
	private nint batch;
	/// <summary>
	/// Built on the first EnableAsyncMessages call; because Lazy caches a factory exception, a
	/// failed async install fails every later call the same way.
	/// </summary>
	private static readonly Lazy<AsyncBinding> AsyncShared = new(static () => new AsyncBinding());
	/// <summary>
	/// Requires a live registration, the same runtime and domain the shared Binding captured, and a
	/// thread attached to the runtime. Later calls repeat only these checks, because the hook is
	/// installed once.
	/// </summary>
	internal void EnableAsyncMessages()
	{
		if (Volatile.Read(ref batch) == IntPtr.Zero) throw new ObjectDisposedException(nameof(NativeMethodParameterReflection));
		if (!ReferenceEquals(binding.Runtime, Il2CppInteropRuntime.Instance) || binding.Domain != IL2CPP.il2cpp_domain_get() || IL2CPP.il2cpp_thread_current() == IntPtr.Zero) throw new NotSupportedException("Async message reflection requires the registration's attached native domain.");
		_ = AsyncShared.Value;
	}
	/// <summary>
	/// Built by the first constructor. A failed Binding is cached as its exception, so parameter
	/// reflection stays unavailable for the rest of the process.
	/// </summary>
	private static readonly Lazy<Binding> Shared = new(static () => new Binding());
	[StructLayout(LayoutKind.Auto)]
	private struct AllocationList { public List<nint> strings; }
	private sealed class AsyncBinding
	{
		private readonly IDetour hook;

		internal AsyncBinding()
		{
			// Forcing the shared Binding first runs its module hash and ABI checks before anything
			// here reads native memory, and it supplies the same detour provider.
			Binding runtimeBinding = Shared.Value;
			// AsyncConfiguration is four pointers, so 4 × 8 = 32 bytes on x64.
			if (Marshal.SizeOf<AsyncConfiguration>() != 32) throw new PlatformNotSupportedException("Async message reflection requires the inspected x64 configuration.");
			const int rva = 0x4E5C90;
			nint entry = InjectorHelpers.Il2CppModule.BaseAddress + rva;
			// The expected bytes are compared with the live entry before any patching, so a moved
			// or altered function is rejected untouched.
			byte[] prologue = Convert.FromHexString("48895C240848896C2410488974241857"), actual = new byte[prologue.Length];
			Marshal.Copy(entry, actual, 0, actual.Length);
			if (!actual.AsSpan().SequenceEqual(prologue)) throw new NotSupportedException("The native async message initializer was changed or does not match.");
			// The instance sizes and field offsets the native adapter depends on are checked up
			// front; for example, RuntimeMethodInfo must be 40 bytes with mhandle at offset 16.
			RequireLayout("System.Reflection", "RuntimeMethodInfo", 40, ("mhandle", 16), ("name", 24), ("reftype", 32));
			RequireLayout("System.Runtime.Remoting.Messaging", "MonoMethodMessage", 120, ("method", 16), ("args", 24), ("names", 32), ("arg_types", 40), ("ctx", 48), ("rval", 56), ("exc", 64), ("asyncResult", 72), ("call_type", 80), ("uri", 88), ("properties", 96), ("identity", 104), ("methodSignature", 112));
			// These class pointers go to the native adapter through AsyncConfiguration; a zero
			// means the class has not been resolved yet.
			nint objectClass = Il2CppClassPointerStore<Il2CppSystem.Object>.NativeClassPtr, stringClass = Il2CppClassPointerStore<string>.NativeClassPtr, byteClass = Il2CppClassPointerStore<byte>.NativeClassPtr;
			if (objectClass == IntPtr.Zero || stringClass == IntPtr.Zero || byteClass == IntPtr.Zero) throw new NotSupportedException("Native async message array types are unavailable.");
			GetAsyncEntry getEntry = Marshal.GetDelegateForFunctionPointer<GetAsyncEntry>(NativeAnimationCall.GetNativeExport("Il2CppInterop_GetAsyncMethodMessageEntry"));
			ConfigureAsync configure = Marshal.GetDelegateForFunctionPointer<ConfigureAsync>(NativeAnimationCall.GetNativeExport("Il2CppInterop_ConfigureAsyncMethodMessages"));
			nint initializeEntry = getEntry(1);
			if (initializeEntry == IntPtr.Zero) throw new NotSupportedException("The native async message adapter is unavailable.");
			IDetour? candidate = null;
			var installed = false;
			try
			{
				candidate = runtimeBinding.Runtime.DetourProvider.Create<InitializeMessage>(entry, Marshal.GetDelegateForFunctionPointer<InitializeMessage>(initializeEntry));
				// If the provider wrapped the forwarder in its own thunk, Detour would differ from
				// the native entry. Such a hook is rejected, so the patched call lands directly in
				// native code.
				if (candidate.Detour != initializeEntry) throw new NotSupportedException("Async message forwarding must not introduce a managed frame.");
				// The trampoline is generated before configure, so OriginalTrampoline is a valid
				// address when it is handed to the native side.
				candidate.GenerateTrampoline<InitializeMessage>();
				AsyncConfiguration configuration = new()
				{
					OriginalInitialize = candidate.OriginalTrampoline, ObjectClass = objectClass, StringClass = stringClass, ByteClass = byteClass
				};
				// ABI version 1 is passed along with the struct size; the call must return exactly
				// 1.
				if (configure(1, ref configuration, (uint)Marshal.SizeOf<AsyncConfiguration>()) != 1) throw new NotSupportedException("Native async message forwarding could not be configured.");
				// From this point the native side holds the trampoline, so a failure in Apply
				// parks the hook in failedAsyncHook instead of disposing it.
				installed = true;
				candidate.Apply();
				hook = candidate;
			}
			catch
			{
				if (installed) failedAsyncHook = candidate;
				else candidate?.Dispose();
				throw;
			}
		}

		/// <summary>
		/// The class is initialized before wrapping so that its instance size and field offsets are
		/// computed. The method throws on the first missing field or mismatch.
		/// </summary>
		private static unsafe void RequireLayout(string ns, string name, uint size, params (string Field, uint Offset)[] fields)
		{
			var type = IL2CPP.GetIl2CppClass("mscorlib.dll", ns, name);
			if (type == IntPtr.Zero) throw new NotSupportedException($"A native async reflection class is unavailable: {name}");
			InjectorHelpers.InitializeClass((Il2CppInterop.Runtime.Runtime.Il2CppClass*)type);
			var layout = Il2CppInterop.Runtime.Runtime.UnityVersionHandler.Wrap((Il2CppInterop.Runtime.Runtime.Il2CppClass*)type);
			if (layout is null || layout.InstanceSize != size) throw new NotSupportedException($"A native async reflection class has an incompatible layout: {name}");
			foreach ((string fieldName, uint expected) in fields)
			{
				var field = IL2CPP.il2cpp_class_get_field_from_name(type, fieldName);
				if (field == IntPtr.Zero || IL2CPP.il2cpp_field_get_offset(field) != expected) throw new NotSupportedException($"A native async reflection field has an incompatible layout: {name}.{fieldName}");
			}
		}
	}

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	private unsafe delegate uint Configure(uint abi, ref Configuration configuration, uint size);
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	private unsafe delegate uint ConfigureAsync(uint abi, ref AsyncConfiguration configuration, uint size);

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	private delegate nint GetAsyncEntry(uint abi);
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	private delegate nint GetEntry(uint abi, uint kind);
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	private delegate nint GetName(nint method, uint index);
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	private delegate nint GetParameters(nint method, nint reflectedClass);
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	private delegate void InitializeMessage(nint message, nint reflectionMethod);
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	private unsafe delegate nint RegisterBatch(uint abi, NativeEntry* entries, uint count);
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	private delegate uint UnregisterBatch(uint abi, nint batch);

	[StructLayout(LayoutKind.Sequential)]
	private struct AsyncConfiguration
	{
		internal nint OriginalInitialize, ObjectClass, StringClass, ByteClass;
	}

	/// <summary>
	/// Fourteen pointer fields, 14 × 8 = 112 bytes, which the Binding constructor checks before
	/// use.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	private struct Configuration
	{
		internal nint OriginalGetName, OriginalGetParameters;
		internal nint GetMethodObject, TypeGetObject, ArrayNew, ObjectNew, StringNew, HandleNew, HandleGet, HandleFree;
		internal nint WriteBarrier, DefaultValue, ArrayElementClass, ParameterClass;
	}

	/// <summary>
	/// Process-wide binding that validates the module, installs both parameter detours once and
	/// exposes the register and unregister entry points.
	/// </summary>
	private sealed class Binding
	{
		internal readonly Il2CppInteropRuntime Runtime;
		internal readonly nint Domain;
		internal readonly RegisterBatch Register;
		internal readonly UnregisterBatch Unregister;
		private readonly IDetour namesHook, parametersHook;
		[StructLayout(LayoutKind.Auto)]
		internal struct ModuleContext { public ProcessModule module; }

		internal unsafe Binding()
		{
			Runtime = Il2CppInteropRuntime.Instance;
			Domain = IL2CPP.il2cpp_domain_get();
			// Every fixed size below assumes 8-byte pointers; NativeEntry must be 32 bytes and
			// Configuration 112.
			if (!OperatingSystem.IsWindows() || RuntimeInformation.ProcessArchitecture != Architecture.X64 || Runtime.UnityVersion != new Version(2022, 2, 16) || Domain == IntPtr.Zero || Marshal.SizeOf<NativeEntry>() != 32 || Marshal.SizeOf<Configuration>() != 112)
				throw new PlatformNotSupportedException("Parameter reflection requires the inspected Windows x64 metadata-29 ABI.");
			ModuleContext cs;
			cs.module = InjectorHelpers.Il2CppModule;
			var runtimePath = cs.module.FileName;
			if (string.IsNullOrEmpty(runtimePath)) throw new NotSupportedException("GameAssembly has no file identity.");
			// Hashing the whole file rejects any other build before a single hard-coded offset is
			// trusted.
			using (var file = File.OpenRead(runtimePath))
			using (var sha = SHA256.Create()) if (Convert.ToHexString(sha.ComputeHash(file)) != "9BEED2673A205A07F9CB00A6911CA7B3372F74F98F8AA05D90A021423980AA9B") throw new NotSupportedException("GameAssembly does not match the parameter reflection adapter.");
			// These are offsets from the module base. Each one is confirmed either by its prologue
			// bytes in Bind or by equality with a named export in Export.
			const int nameRva = 0x5370A0, parametersRva = 0x4C8900, methodObjectRva = 0x4C80D0, defaultValueRva = 0x4C8850, typeObjectRva = 0x537B10, arrayNewRva = 0x535910;
			const int objectNewRva = 0x5373F0, stringNewRva = 0x537520, handleNewRva = 0x536C40, handleGetRva = 0x536C90, handleFreeRva = 0x536D30, writeBarrierRva = 0x536CD0;
			nint nativeDefaultValue = Bind(defaultValueRva, "4883EC28F6C1100F848C00000048895C", ref cs);
			nint nameEntry = Bind(nameRva, "0FB641523BD0720333C0C3F641530274", ref cs), parametersEntry = Bind(parametersRva, "48895C241048896C2418488974242057", ref cs);
			nint methodObject = Bind(methodObjectRva, "48895C240848896C2410488974241857", ref cs);
			// Cross-checks the prologue match against the export table, so both kinds of evidence
			// agree on one address.
			if (Export("il2cpp_method_get_param_name", nameRva, ref cs) != nameEntry) throw new NotSupportedException("The parameter-name export differs from the inspected entry.");
			// Two of these offsets locate pointer slots in the module's data that must already
			// hold the classes resolved by name; the two sizes are the expected instance sizes.
			const int parameterInfoClassOffset = 0x5B3E798, parameterInfoInstanceSize = 64, runtimeParameterInfoInstanceSize = 72, runtimeParameterInfoArrayClassOffset = 0x5B3E768;
			var parameterInfo = IL2CPP.GetIl2CppClass("mscorlib.dll", "System.Reflection", "ParameterInfo");
			var parameter = IL2CPP.GetIl2CppClass("mscorlib.dll", "System.Reflection", "RuntimeParameterInfo");
			if (parameterInfo == IntPtr.Zero || parameter == IntPtr.Zero || Marshal.ReadIntPtr(cs.module.BaseAddress + parameterInfoClassOffset) != parameter) throw new NotSupportedException("Native reflection parameter classes differ from the inspected cache.");
			InjectorHelpers.InitializeClass((Il2CppInterop.Runtime.Runtime.Il2CppClass*)parameterInfo);
			InjectorHelpers.InitializeClass((Il2CppInterop.Runtime.Runtime.Il2CppClass*)parameter);
			var layout = Il2CppInterop.Runtime.Runtime.UnityVersionHandler.Wrap((Il2CppInterop.Runtime.Runtime.Il2CppClass*)parameterInfo);
			var runtimeLayout = Il2CppInterop.Runtime.Runtime.UnityVersionHandler.Wrap((Il2CppInterop.Runtime.Runtime.Il2CppClass*)parameter);
			// The rank-1 array class must be the one the module has cached, and
			// RuntimeParameterInfo must be assignable to ParameterInfo.
			if (layout is null || layout.InstanceSize != parameterInfoInstanceSize || runtimeLayout is null || runtimeLayout.InstanceSize != runtimeParameterInfoInstanceSize || Marshal.ReadIntPtr(cs.module.BaseAddress + runtimeParameterInfoArrayClassOffset) != IL2CPP.il2cpp_array_class_get(parameter, 1) || !IL2CPP.il2cpp_class_is_assignable_from(parameterInfo, parameter)) throw new NotSupportedException("Native parameter objects have an incompatible layout.");
			(string Name, int Offset)[] expectedFields = [("AttrsImpl", 16), ("ClassImpl", 24), ("DefaultValueImpl", 32), ("MemberImpl", 40), ("NameImpl", 48), ("PositionImpl", 56), ("marshalAs", 64)];
			foreach ((string name, int expected) in expectedFields)
			{
				var field = IL2CPP.il2cpp_class_get_field_from_name(parameter, name);
				if (field == IntPtr.Zero || IL2CPP.il2cpp_field_get_offset(field) != expected) throw new NotSupportedException($"Native parameter field differs from its inspected layout: {name}");
			}
			Register = Marshal.GetDelegateForFunctionPointer<RegisterBatch>(NativeAnimationCall.GetNativeExport("Il2CppInterop_RegisterMethodParameters"));
			Unregister = Marshal.GetDelegateForFunctionPointer<UnregisterBatch>(NativeAnimationCall.GetNativeExport("Il2CppInterop_UnregisterMethodParameters"));
			GetEntry getEntry = Marshal.GetDelegateForFunctionPointer<GetEntry>(NativeAnimationCall.GetNativeExport("Il2CppInterop_GetMethodParameterEntry"));
			Configure configure = Marshal.GetDelegateForFunctionPointer<Configure>(NativeAnimationCall.GetNativeExport("Il2CppInterop_ConfigureMethodParameters"));
			nint nameForwarder = getEntry(1, 0), parametersForwarder = getEntry(1, 1);
			if (nameForwarder == IntPtr.Zero || parametersForwarder == IntPtr.Zero) throw new NotSupportedException("The native parameter reflection ABI is unavailable.");
			IDetour? pendingNameHook = null, pendingParametersHook = null;
			// Set only after configure succeeds; it decides whether the catch disposes the hooks
			// or parks them.
			var committed = false;
			try
			{
				pendingNameHook = Runtime.DetourProvider.Create<GetName>(nameEntry, Marshal.GetDelegateForFunctionPointer<GetName>(nameForwarder));
				pendingParametersHook = Runtime.DetourProvider.Create<GetParameters>(parametersEntry, Marshal.GetDelegateForFunctionPointer<GetParameters>(parametersForwarder));
				// Both detours must target the native forwarders directly, so no managed frame
				// sits between the native caller and the forwarder.
				if (pendingNameHook.Detour != nameForwarder || pendingParametersHook.Detour != parametersForwarder) throw new NotSupportedException("Parameter reflection forwarding must not introduce a managed frame.");
				pendingNameHook.GenerateTrampoline<GetName>();
				pendingParametersHook.GenerateTrampoline<GetParameters>();
				// Each Export call in this initializer can still throw; that happens before
				// committed is set, so both pending hooks are disposed.
				Configuration configuration = new()
				{
					OriginalGetName = pendingNameHook.OriginalTrampoline, OriginalGetParameters = pendingParametersHook.OriginalTrampoline, GetMethodObject = methodObject, TypeGetObject = Export("il2cpp_type_get_object", typeObjectRva, ref cs), ArrayNew = Export("il2cpp_array_new", arrayNewRva, ref cs), ObjectNew = Export("il2cpp_object_new", objectNewRva, ref cs), StringNew = Export("il2cpp_string_new", stringNewRva, ref cs), HandleNew = Export("il2cpp_gchandle_new", handleNewRva, ref cs), HandleGet = Export("il2cpp_gchandle_get_target", handleGetRva, ref cs), HandleFree = Export("il2cpp_gchandle_free", handleFreeRva, ref cs), WriteBarrier = Export("il2cpp_gc_wbarrier_set_field", writeBarrierRva, ref cs), DefaultValue = nativeDefaultValue, ArrayElementClass = parameter, ParameterClass = parameter
				};
				if (configure(1, ref configuration, (uint)Marshal.SizeOf<Configuration>()) != 1) throw new NotSupportedException("Native parameter reflection forwarding could not be configured.");
				committed = true;
				// Both hooks are applied only after the native side holds both trampolines, so a
				// patched entry never reaches an unconfigured forwarder.
				pendingNameHook.Apply();
				pendingParametersHook.Apply();
				namesHook = pendingNameHook;
				parametersHook = pendingParametersHook;
			}
			catch
			{
				if (committed)
				{
					failedNamesHook = pendingNameHook;
					failedParametersHook = pendingParametersHook;
				}
				else
				{
					// Disposed in the reverse order of creation.
					pendingParametersHook?.Dispose();
					pendingNameHook?.Dispose();
				}
				throw;
			}
		}
		/// <summary>
		/// Resolves a runtime export by name and accepts it only at the expected offset from the
		/// module base.
		/// </summary>
		internal static nint Export(string name, int rva, ref ModuleContext cs)
		{
			var address = InjectorHelpers.GetIl2CppExport(name);
			if (address != cs.module.BaseAddress + rva) throw new NotSupportedException($"Native reflection export differs from its inspected address: {name}");
			return address;
		}
		/// <summary>
		/// Reads as many bytes as the hex string encodes, for example 16 bytes for 32 hex digits,
		/// and returns the address only on an exact match.
		/// </summary>
		internal static nint Bind(int rva, string bytes, ref ModuleContext cs)
		{
			byte[] expected = Convert.FromHexString(bytes), actual = new byte[expected.Length];
			var address = cs.module.BaseAddress + rva;
			Marshal.Copy(address, actual, 0, actual.Length);
			if (!actual.AsSpan().SequenceEqual(expected)) throw new NotSupportedException("Native parameter reflection entry was changed or does not match.");
			return address;
		}
	}
	/// <summary>
	/// Count is followed by 4 bytes of padding, so 8 + 4 + 4 + 8 + 8 = 32 bytes, matching the size
	/// check in Binding.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	private struct NativeEntry
	{
		internal nint Method;
		internal uint Count;
		internal nint Names, DefaultValues;
	}
	private static nint AllocateTracked(int size, ref AllocationList a) { var value = Marshal.AllocCoTaskMem(size); Track(value, ref a); return value; }
	/// <summary>
	/// If adding to the list throws, the block has not been recorded yet, so it is freed here to
	/// avoid a leak.
	/// </summary>
	private static void Track(nint value, ref AllocationList a)
	{
		try { a.strings.Add(value); }
		catch { Marshal.FreeCoTaskMem(value); throw; }
	}
	/// <summary>
	/// Builds the shared binding on first use, marshals each Entry into a NativeEntry and registers
	/// them all as one native batch.
	/// </summary>
	internal NativeMethodParameterReflection(IEnumerable<Entry> source)
	{
		var runtime = Il2CppInteropRuntime.Instance;
		var domain = IL2CPP.il2cpp_domain_get();
		if (!runtime.NativeJobsReady || domain == IntPtr.Zero || IL2CPP.il2cpp_thread_current() == IntPtr.Zero) throw new InvalidOperationException("Parameter reflection requires an attached live-domain thread.");
		binding = Shared.Value;
		if (!ReferenceEquals(binding.Runtime, runtime) || binding.Domain != domain) throw new NotSupportedException("Parameter reflection cannot survive runtime or domain replacement.");
		// Materializing the source enumerates it once, and the same array then drives both the
		// NativeEntry count and the loop.
		Entry[] input = source.ToArray();
		if (input.Length == 0) throw new ArgumentException("A method registration cannot be empty.", nameof(source));
		NativeEntry[] entries = new NativeEntry[input.Length];
		AllocationList manualAllocations = new() { strings = [] };
		try
		{
			for (int i = 0; i < input.Length; i++)
			{
				var names = input[i].Names;
				var defaults = input[i].DefaultValues;
				if (defaults is not null && defaults.Length != names.Length) throw new ArgumentException("Parameter defaults must match the method's parameter count.", nameof(source));
				// Defaults are checked per position against the native signature, so the method
				// must exist and its parameter count must equal the name count.
				if (defaults is not null && (input[i].Method == IntPtr.Zero || (int)IL2CPP.il2cpp_method_get_param_count(input[i].Method) != names.Length)) throw new ArgumentException("Parameter defaults require a matching native method signature.", nameof(source));
				// No parameters gives a null pointer array. Otherwise the size is checked; for
				// example, 3 names need 3 × 8 = 24 bytes.
				nint namePointers = names.Length == 0 ? IntPtr.Zero : AllocateTracked(checked(names.Length * IntPtr.Size), ref manualAllocations);
				nint defaultPointers = defaults is null || defaults.Length == 0 ? IntPtr.Zero : AllocateTracked(checked(defaults.Length * IntPtr.Size), ref manualAllocations);
				for (int parameter = 0; parameter < names.Length; parameter++)
				{
					// Names are written as NUL-terminated UTF-8, so an embedded NUL would cut the
					// name short; empty names are refused.
					if (string.IsNullOrEmpty(names[parameter]) || names[parameter].Contains('\0')) throw new ArgumentException("Each parameter needs its complete source name.", nameof(source));
					var encoded = Marshal.StringToCoTaskMemUTF8(names[parameter]);
					Track(encoded, ref manualAllocations);
					Marshal.WriteIntPtr(namePointers, parameter * IntPtr.Size, encoded);
					if (defaults is not null) Marshal.WriteIntPtr(defaultPointers, parameter * IntPtr.Size, DefaultPointer(input[i].Method, parameter, defaults[parameter]));
				}
				entries[i] = new()
				{
					Method = input[i].Method, Count = (uint)names.Length, Names = namePointers, DefaultValues = defaultPointers
				};
			}
			unsafe
			{
				// The entries array is pinned only for the Register call.
				fixed (NativeEntry* first = entries)
					batch = binding.Register(1, first, (uint)entries.Length);
			}
			if (batch == IntPtr.Zero) throw new NotSupportedException("The native parameter reflection registration rejected its descriptors.");
		}
		finally
		{
			// Only raw pointers to the default-value objects were written, so the input array and
			// its wrappers are kept reachable until registration has returned.
			GC.KeepAlive(input);
			// Frees the pointer arrays and every encoded name, newest first, on both success and
			// failure.
			for (int i = manualAllocations.strings.Count - 1; i >= 0; i--) Marshal.FreeCoTaskMem(manualAllocations.strings[i]);
		}
	}
	/// <summary>
	/// Returns the native object pointer to register as a parameter's default, or zero when none
	/// applies. It rejects a value that conflicts with the native parameter type.
	/// </summary>
	private static unsafe nint DefaultPointer(nint method, int index, Il2CppSystem.Object? value)
	{
		nint type = IL2CPP.il2cpp_method_get_param(method, (uint)index);
		var native = Il2CppInterop.Runtime.Runtime.UnityVersionHandler.Wrap((Il2CppInterop.Runtime.Runtime.Il2CppTypeStruct*)type);
		if (native is null) throw new NotSupportedException("A parameter default has no native type.");
		// Without the 0x1000 bit in the parameter type's attributes, only a null value is accepted
		// and zero is recorded.
		if ((native.Attrs & 0x1000) == 0)
		{
			if (value is not null) throw new ArgumentException("A parameter without a default cannot carry a default value.");
			return IntPtr.Zero;
		}
		nint klass = IL2CPP.il2cpp_class_from_type(type);
		if (native.ByRef || klass == IntPtr.Zero) throw new NotSupportedException("A parameter default requires a resolved, by-value native type.");
		// A null default is allowed only for a reference type; a value-type parameter needs a
		// boxed object.
		if (value is null)
		{
			if (IL2CPP.il2cpp_class_is_valuetype(klass)) throw new ArgumentException("A native value-type default must be boxed.");
			return IntPtr.Zero;
		}
		nint pointer = value.Pointer, objectClass = IL2CPP.il2cpp_object_get_class(pointer);
		// The object's class must equal the parameter class or be assignable to it, so a subclass
		// instance is accepted.
		if (objectClass != klass && !IL2CPP.il2cpp_class_is_assignable_from(klass, objectClass)) throw new ArgumentException("A parameter default has an incompatible native type.");
		return pointer;
	}
	public void Dispose()
	{
		// The handle is taken out before unregistering, so a concurrent second Dispose sees zero
		// and returns.
		nint current = Interlocked.Exchange(ref batch, IntPtr.Zero);
		if (current == IntPtr.Zero) return;
		if (binding.Unregister(1, current) != 1)
		{
			// On failure the handle is put back, so the object still counts as registered and a
			// later Dispose can retry.
			Interlocked.Exchange(ref batch, current);
			throw new InvalidOperationException("Native parameter records could not be removed; their method storage must remain alive.");
		}
	}
	/// <summary>
	/// Names fixes the native parameter count; DefaultValues, when present, must have one entry per
	/// name, with null meaning no object.
	/// </summary>
	internal readonly record struct Entry(nint Method, string[] Names, Il2CppSystem.Object[]? DefaultValues = null);
}
