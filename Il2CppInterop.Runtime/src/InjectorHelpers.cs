using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using Il2CppInterop.Common;
using Il2CppInterop.Runtime.Injection.Hooks;
using Il2CppInterop.Runtime.Runtime;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.Class;
using Il2CppInterop.Runtime.Startup;
using Microsoft.Extensions.Logging;

namespace Il2CppInterop.Runtime.Injection;

/// <summary>
/// Shared services of class injection: the GameAssembly module and its exports, Class::Init, and
/// the tokens and hooks through which IL2CPP resolves classes that this runtime prepares.
/// </summary>
internal static unsafe class InjectorHelpers
{
	/// <summary>
	/// Prepared classes by their negative type token. A class type's data normally holds a metadata
	/// handle; prepared classes have none, so the type-handle hook resolves these tokens instead.
	/// </summary>
	internal static readonly ConcurrentDictionary<long, nint> s_InjectedClasses = new();

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	internal delegate byte ClassInitDelegate(Il2CppClass* klass);

	/// <summary>IL2CPP's Class::Init, as the host handed it in; set by Setup.</summary>
	internal static ClassInitDelegate? ClassInit;

	private static readonly object Gate = new();
	private static readonly MetadataCache_GetTypeInfoFromTypeHandle_Hook TypeHandleHook = new();
	private static ProcessModule? il2cppModule;
	private static Il2CppInteropRuntime? setUpFor;
	private static Class_FromName_Hook? ownedNameHook;
	private static long lastClassToken = -1;

	/// <summary>The loaded GameAssembly; every fixed address is an offset from its base.</summary>
	internal static ProcessModule Il2CppModule
	{
		get
		{
			lock (Gate)
			{
				if (il2cppModule != null)
					return il2cppModule;
				using var process = Process.GetCurrentProcess();
				return il2cppModule = process.Modules.Cast<ProcessModule>().SingleOrDefault(module =>
						string.Equals(module.ModuleName, "GameAssembly.dll", StringComparison.OrdinalIgnoreCase))
					?? throw new NotSupportedException("GameAssembly is not loaded in this process.");
			}
		}
	}

	/// <summary>
	/// Binds Class::Init for the current runtime. Safe to call again; it only rebinds after the
	/// runtime was replaced.
	/// </summary>
	internal static void Setup()
	{
		lock (Gate)
		{
			Il2CppInteropRuntime runtime = Il2CppInteropRuntime.Instance;
			if (ReferenceEquals(setUpFor, runtime))
				return;
			ProcessModule module = Il2CppModule;
			nint classInit = runtime.ClassInitEntry;
			// The entry must be code inside GameAssembly; any other pointer would be called blindly.
			if (classInit == 0 || classInit < module.BaseAddress || classInit >= module.BaseAddress + module.ModuleMemorySize)
				throw new NotSupportedException("The host supplied no Class::Init inside GameAssembly.");
			ClassInit = Marshal.GetDelegateForFunctionPointer<ClassInitDelegate>(classInit);
			setUpFor = runtime;
		}
	}

	/// <summary>Runs Class::Init, so sizes, fields, methods and the vtable can be read.</summary>
	internal static void InitializeClass(Il2CppClass* klass)
	{
		if (klass == null)
			throw new ArgumentNullException(nameof(klass));
		(ClassInit ?? throw new InvalidOperationException("Class injection has not been set up."))(klass);
	}

	internal static nint GetIl2CppExport(string name) => NativeLibrary.GetExport(Il2CppModule.BaseAddress, name);

	/// <summary>
	/// Records a prepared class under a new negative token, starting at -2, for its type's data.
	/// </summary>
	internal static long CreateClassToken(nint classPointer)
	{
		long token = Interlocked.Decrement(ref lastClassToken);
		s_InjectedClasses[token] = classPointer;
		return token;
	}

	/// <summary>Lets IL2CPP resolve the types of prepared classes; applied once.</summary>
	internal static void EnablePreparedTypeHandleResolution() => TypeHandleHook.ApplyHook();

	/// <summary>
	/// Hooks the image class-name resolver so that owned images answer first; applied once.
	/// </summary>
	internal static void EnableOwnedImageNameResolution(nint resolver)
	{
		lock (Gate)
		{
			ownedNameHook ??= new Class_FromName_Hook(resolver);
			if (ownedNameHook.Target != resolver)
				throw new InvalidOperationException("Owned image names are already resolved through another entry.");
		}
		ownedNameHook.ApplyHook();
	}

	/// <summary>
	/// Makes prepared classes findable by name in their image. The lookup is prepared first, then
	/// commit runs, then the names are published; a throw anywhere releases the lookup unpublished.
	/// A published lookup stays alive, as native lookups keep reading it.
	/// </summary>
	internal static void AddPreparedTypesToLookup(string namespaze, nint image,
		IReadOnlyList<(string Name, nint Class)> types, Action commit)
	{
		var lookup = new NativeTypeNameLookup(namespaze, image, types);
		try
		{
			commit();
			lookup.Publish();
		}
		catch
		{
			lookup.Dispose();
			throw;
		}
		lock (PublishedLookups)
			PublishedLookups.Add(lookup);
	}

	private static readonly List<NativeTypeNameLookup> PublishedLookups = [];
}
