/*
 * Registers managed job callbacks with Unity's native job system through IL2CPP, and maps the
 * returned reflection pointers back to their registrations. GetOrCreate checks the platform,
 * runtime and domain, builds a callback and a payload type, then calls the static five-argument
 * CreateJobReflectionData found by ResolveRegistrationMethod. It records the result in two static
 * tables, one keyed by registration inputs and one by reflection pointer. The first method
 * resolution fixes the runtime and domain, and later lookups and scheduling reject any other pair.
 * Where both locks are taken, the runtime's NativeJobGate is entered before Gate.
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Reflection.Emit;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.Runtime;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.Class;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.MethodInfo;
using Il2CppInterop.Runtime.Startup;

namespace Il2CppInterop.Runtime.Injection;

/// <summary>
/// One managed callback native payload registration.
/// </summary>
public sealed class NativeJobRegistration
{
	private static readonly object Gate = new();
	/// <summary>
	/// Keyed by the registration inputs. An entry whose reflectionData is still 0 is a registration
	/// in progress.
	/// </summary>
	private static readonly Dictionary<RegistrationKey, NativeJobRegistration> Registrations = new();
	/// <summary>
	/// Maps Unity's reflection pointer back to its registration. An entry is added only after
	/// InvokeRegistration returns a non-zero pointer.
	/// </summary>
	private static readonly Dictionary<nint, NativeJobRegistration> ReflectionRegistrations = new();
	private static Il2CppInteropRuntime? registeredRuntime;
	private static nint registeredDomain;
	/// <summary>
	/// Resolved once, together with registeredRuntime and registeredDomain, and stays zero until a
	/// GetOrCreate call reaches resolution.
	/// </summary>
	private static nint registrationMethod;

	private readonly Il2CppInteropRuntime runtime;
	private readonly NativeJobCallback callback;
	/// <summary>
	/// The native type passed as the second registration argument: either the callback's own
	/// payload type or a type injected from the caller's user type.
	/// </summary>
	private readonly Il2CppSystem.Type userType;
	private readonly Delegate producer;
	/// <summary>
	/// The user type if one was given, otherwise the callback's managed payload type.
	/// </summary>
	private readonly Type managedUserType;
	private readonly IReadOnlyDictionary<Type, Type> attributes;
	private readonly NativeJobCallbackKind kind;
	/// <summary>
	/// Created lazily by GetExecutionRegistration and then cached.
	/// </summary>
	private NativeJobRegistration? executionRegistration;
	/// <summary>
	/// Zero until InvokeRegistration returns, and non-zero afterwards.
	/// </summary>
	private nint reflectionData;

	/// <summary>
	/// Gets the payload passed only to the static callback.
	/// </summary>
	public Type ManagedPayloadType => callback.ManagedPayloadType;

	internal Il2CppInteropRuntime Runtime => runtime;
	internal void RecordFailure(Exception error) => callback.RecordFailure(error);

	/// <summary>
	/// Only a scheduled registration whose managed payload type is exactly T gets an execution
	/// registration. The first successful call creates it under NativeJobGate, and later calls
	/// return the cached instance.
	/// </summary>
	internal NativeJobRegistration GetExecutionRegistration<T>() where T : struct
	{
		lock (runtime.NativeJobGate)
		{
			RequireStarted(runtime);
			RequireScheduledKind();
			if (ManagedPayloadType != typeof(T))
				throw new ArgumentException("Execution payload differs from its registered producer.");
			return executionRegistration ??=
				NativeJobExecution.CreateRegistration<T>(this, producer, managedUserType, attributes);
		}
	}

	/// <summary>
	/// Takes no lock. It fails when the active domain is no longer the one recorded at method
	/// resolution, because the stored pointer was produced in that domain.
	/// </summary>
	internal nint RequireSchedulingData()
	{
		RequireStarted(runtime);
		RequireScheduledKind();
		if (IL2CPP.il2cpp_domain_get() != registeredDomain)
			throw new NotSupportedException("Job reflection data cannot survive native domain replacement.");
		return reflectionData;
	}

	private NativeJobRegistration(Il2CppInteropRuntime runtime, NativeJobCallback callback,
		Il2CppSystem.Type userType, Delegate producer, Type managedUserType,
		IReadOnlyDictionary<Type, Type> attributes, NativeJobCallbackKind kind)
	{
		this.runtime = runtime;
		this.callback = callback;
		this.userType = userType;
		this.producer = producer;
		this.managedUserType = managedUserType;
		this.attributes = attributes;
		this.kind = kind;
	}

	private void RequireScheduledKind()
	{
		if (kind != NativeJobCallbackKind.Scheduled)
			throw new InvalidOperationException(
				"Animation registrations require a graph-owned execution and data lifetime.");
	}

	/// <summary>
	/// Attaches the calling thread only when it has no current IL2CPP thread. On disposal it
	/// detaches only a thread it attached itself, so a caller that was already attached stays
	/// attached.
	/// </summary>
	private readonly struct RegistrationThread : IDisposable
	{
		private readonly nint ownedThread;

		internal RegistrationThread(nint domain)
		{
			ownedThread = 0;
			if (IL2CPP.il2cpp_thread_current() != 0) return;
			ownedThread = IL2CPP.il2cpp_thread_attach(domain);
			if (ownedThread == 0)
				throw new InvalidOperationException("Could not attach the registration thread to IL2CPP.");
		}

		public void Dispose()
		{
			if (ownedThread != 0) IL2CPP.il2cpp_thread_detach(ownedThread);
		}
	}

	/// <summary>Returns Unity's non-zero reflection data for the exact IL2CPP payload type.</summary>
	public nint ReflectionData
	{
		get
		{
			RequireStarted(runtime);
			return reflectionData;
		}
	}

	/// <summary>Gets this callback's first failure. This does not prevent scheduling-only use.</summary>
	public Exception? FirstException => callback.FirstException;

	/// <summary>Throws the first callback failure, if any.</summary>
	public void ThrowIfFailed() => callback.ThrowIfFailed();

	/// <summary>Recovers the managed registration for a reflection pointer.</summary>
	public static NativeJobRegistration FromReflectionData(nint reflectionData)
	{
		var current = Il2CppInteropRuntime.Instance;
		lock (current.NativeJobGate)
		{
			RequireStarted(current);
			// Compares against the registration-wide runtime and domain, so after a runtime or
			// domain change every pointer lookup fails, even for a pointer that is still in the
			// table.
			if (!ReferenceEquals(registeredRuntime, current) || IL2CPP.il2cpp_domain_get() != registeredDomain)
				throw new InvalidOperationException(
					"Job reflection data does not belong to the active runtime and domain.");
			lock (Gate)
			{
				// Zero is never stored as a key, so a zero pointer falls through to the exception.
				if (reflectionData != 0 && ReflectionRegistrations.TryGetValue(reflectionData, out var match))
					return match;
				throw new NotSupportedException(
					"The reflection pointer is not an owned managed job registration.");
			}
		}
	}

	internal static NativeJobRegistration? FindAnimationRegistration(nint reflectionData)
	{
		var current = Il2CppInteropRuntime.Instance;
		lock (current.NativeJobGate)
		{
			lock (Gate)
			{
				// The lookup runs before RequireStarted, so an unknown pointer yields null without
				// any runtime check. A known pointer must belong to the current runtime and domain
				// and must be an animation registration.
				if (!ReflectionRegistrations.TryGetValue(reflectionData, out var match)) return null;
				RequireStarted(current);
				if (!ReferenceEquals(match.runtime, current) || IL2CPP.il2cpp_domain_get() != registeredDomain)
					throw new InvalidOperationException(
						"Animation reflection data belongs to a different runtime or domain.");
				if (match.kind != NativeJobCallbackKind.Animation)
					throw new ArgumentException(
						"An animation node requires an animation producer registration.");
				return match;
			}
		}
	}

	/// <summary>
	/// Gets or creates one zero-generic static callback registration for the current IL2CPP domain.
	/// </summary>
	/// <param name="userType">
	/// Optional concrete custom job type whose own contextual attributes supplement the callback definition.
	/// </param>
	public static NativeJobRegistration GetOrCreate(Delegate execute, Type? userType = null,
		IReadOnlyDictionary<Type, Type>? attributeTypes = null)
	{
		return GetOrCreate(execute, NativeJobCallbackKind.Scheduled, userType, attributeTypes);
	}

	/// <summary>
	/// Gets or creates one owned registration for a scheduled job or an animation instance.
	/// </summary>
	/// <param name="userType">
	/// Optional concrete managed job or animation value-node type whose contextual attributes supplement the
	/// callback definition.
	/// </param>
	public static NativeJobRegistration GetOrCreate(Delegate execute, NativeJobCallbackKind kind,
		Type? userType = null, IReadOnlyDictionary<Type, Type>? attributeTypes = null)
	{
		ArgumentNullException.ThrowIfNull(execute);
		NativeJobCallback.ValidateKind(kind);
		// For animation callbacks, the element type of the callback's first parameter must equal
		// the user type. For example, a first parameter of ref Foo yields Foo.
		if (kind == NativeJobCallbackKind.Animation && userType is not null &&
			NativeJobCallback.ValidateSignature(execute.GetType()).GetParameters()[0].ParameterType.GetElementType()
				!= userType)
			throw new ArgumentException(
				"An animation job's user type must be its callback payload type.", nameof(userType));
		var current = Il2CppInteropRuntime.Instance;
		// The key copies attributeTypes, so later changes to the caller's dictionary cannot alter
		// it.
		var key = new RegistrationKey(execute, kind, userType, attributeTypes);
		lock (current.NativeJobGate)
		{
			RequireStarted(current);
			if (!OperatingSystem.IsWindows() ||
				System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture !=
					System.Runtime.InteropServices.Architecture.X64 ||
				current.UnityVersion != new Version(2022, 2, 16))
				throw new NotSupportedException(
					"Native managed-job registration requires Windows x64 Unity 2022.2.16.");
			var domain = IL2CPP.il2cpp_domain_get();
			if (domain == 0) throw new InvalidOperationException("No active IL2CPP domain is available.");
			lock (Gate)
			{
				// Once a runtime and domain are recorded, every later registration must come from
				// that same pair.
				if (registeredRuntime is not null &&
					(!ReferenceEquals(registeredRuntime, current) || registeredDomain != domain))
					throw new NotSupportedException(
						"Native job registrations cannot be reused across runtime or domain replacement.");
				if (Registrations.TryGetValue(key, out var existing))
				{
					// Monitor locks are reentrant, so a nested GetOrCreate for the same key on
					// this thread during InvokeRegistration finds the half-built entry. It is
					// rejected here instead of registering twice.
					if (existing.reflectionData == 0)
						throw new InvalidOperationException(
							"This native job registration is already being created.");
					return existing;
				}
				// Disposed when the lock(Gate) block exits, whether registration succeeds or
				// throws.
				using var registrationThread = new RegistrationThread(domain);
				// Resolution runs inside the attached-thread scope. registeredRuntime and
				// registeredDomain are recorded here even if the later invocation fails.
				if (registrationMethod == 0)
				{
					registrationMethod = ResolveRegistrationMethod();
					registeredRuntime = current;
					registeredDomain = domain;
				}
				var callback = NativeJobCallback.Create(execute, kind, key.Attributes);
				var payloadType = callback.PayloadType;
				// When a user type is given, the payload plan's native type is injected as a value
				// type with the key's attributes. Its IL2CPP type object then becomes the
				// registered user type.
				if (userType is not null)
					payloadType = new Il2CppSystem.Type(IL2CPP.il2cpp_type_get_object(
						IL2CPP.il2cpp_class_get_type(ValueTypeInjector.RegisterDataType(
							NativeJobPayloadPlan.Get(userType).NativeType, key.Attributes))));
				var candidate = new NativeJobRegistration(current, callback, payloadType, execute,
					userType ?? callback.ManagedPayloadType, key.Attributes, kind);
				// Added before invoking so the reentrancy check above can see it. It is removed
				// again on failure so that a later call can retry.
				Registrations.Add(key, candidate);
				try
				{
					candidate.reflectionData = candidate.InvokeRegistration();
					ReflectionRegistrations.Add(candidate.reflectionData, candidate);
					return candidate;
				}
				catch
				{
					Registrations.Remove(key);
					throw;
				}
			}
		}
	}

	/// <summary>
	/// Identifies a registration by delegate equality, kind, user type identity and attribute
	/// mapping. Null and empty attribute maps are both stored as null, so they compare equal. Entry
	/// hashes are XORed, so the hash does not depend on enumeration order.
	/// </summary>
	private sealed class RegistrationKey : IEquatable<RegistrationKey>
	{
		private readonly Delegate execute;
		private readonly Type? userType;
		private readonly NativeJobCallbackKind kind;
		private readonly int hashCode;
		internal IReadOnlyDictionary<Type, Type>? Attributes { get; }

		internal RegistrationKey(Delegate execute, NativeJobCallbackKind kind, Type? userType,
			IReadOnlyDictionary<Type, Type>? attributes)
		{
			this.execute = execute;
			this.userType = userType;
			this.kind = kind;
			var hash = 0;
			if (attributes is { Count: > 0 })
			{
				var copy = new Dictionary<Type, Type>(attributes.Count);
				foreach (var entry in attributes)
				{
					// A null attribute key or value throws before the key exists, so nothing is
					// registered.
					ArgumentNullException.ThrowIfNull(entry.Key);
					ArgumentNullException.ThrowIfNull(entry.Value);
					copy.Add(entry.Key, entry.Value);
					hash ^= HashCode.Combine(entry.Key, entry.Value);
				}
				Attributes = copy;
			}
			hashCode = HashCode.Combine(execute, kind, userType, Attributes?.Count ?? 0, hash);
		}

		public bool Equals(RegistrationKey? other)
		{
			// Counts are compared first, so when counts match a one-sided entry check proves the
			// maps equal. For example, {A→B} and {A→C} both have count 1 but fail on the value
			// comparison.
			if (other is null || !execute.Equals(other.execute) || userType != other.userType ||
				kind != other.kind || (Attributes?.Count ?? 0) != (other.Attributes?.Count ?? 0)) return false;
			if (Attributes is null) return true;
			foreach (var entry in Attributes)
				if (!other.Attributes!.TryGetValue(entry.Key, out var value) || value != entry.Value)
					return false;
			return true;
		}

		public override bool Equals(object? obj) => obj is RegistrationKey key && Equals(key);
		public override int GetHashCode() => hashCode;
	}

	/// <summary>
	/// Passes the callback's payload type, the registered user type, the callback target and two
	/// nulls. This matches the Type, Type, Object, Object, Object signature that
	/// ResolveRegistrationMethod selects.
	/// </summary>
	private unsafe nint InvokeRegistration()
	{
		var arguments = stackalloc void*[5];
		arguments[0] = callback.PayloadType.Pointer.ToPointer();
		arguments[1] = userType.Pointer.ToPointer();
		arguments[2] = callback.Target.Pointer.ToPointer();
		arguments[3] = arguments[4] = null;
		nint exception = 0;
		try
		{
			// The call is static, so the instance argument is 0. A managed exception raised inside
			// IL2CPP is rethrown by RaiseExceptionIfNecessary.
			var result = IL2CPP.il2cpp_runtime_invoke(registrationMethod, 0, arguments, ref exception);
			Il2CppException.RaiseExceptionIfNecessary(exception);
			if (result == 0) throw new InvalidOperationException("Unity returned no boxed job reflection pointer.");
			// The boxed result stays pinned while it is type-checked and unboxed. The handle is
			// freed once the pointer value has been copied out.
			var handle = IL2CPP.il2cpp_gchandle_new(result, pinned: true);
			if (handle == 0)
				throw new InvalidOperationException("Could not retain Unity's job reflection result.");
			try
			{
				if (IL2CPP.il2cpp_object_get_class(result) != Il2CppClassPointerStore<nint>.NativeClassPtr)
					throw new InvalidOperationException("Unity returned an unexpected job reflection result type.");
				var value = IL2CPP.il2cpp_object_unbox(result);
				if (value == 0) throw new InvalidOperationException("Unity's job reflection result has no value storage.");
				// The box holds an IntPtr, and its value is Unity's reflection pointer.
				var reflection = *(nint*)value;
				if (reflection == 0) throw new InvalidOperationException("Unity returned a null job reflection pointer.");
				return reflection;
			}
			finally { IL2CPP.il2cpp_gchandle_free(handle); }
		}
		finally
		{
			// Keeps the managed wrappers of the IL2CPP objects that were passed reachable until
			// the native call and the unboxing have finished.
			GC.KeepAlive(callback);
			GC.KeepAlive(userType);
		}
	}

	/// <summary>
	/// Scans every method of JobsUtility and accepts only a static, non-generic, non-inflated
	/// CreateJobReflectionData with five parameters that returns IntPtr. No parameter or return
	/// type may be by reference. A second match, or a match without a method pointer or invoker,
	/// throws.
	/// </summary>
	private static unsafe nint ResolveRegistrationMethod()
	{
		var jobsUtility = IL2CPP.GetIl2CppClass("UnityEngine.CoreModule.dll", "Unity.Jobs.LowLevel.Unsafe",
			"JobsUtility");
		if (jobsUtility == 0) throw new MissingMethodException("Native JobsUtility is unavailable.");
		// The class is initialized before its methods are enumerated and later invoked.
		InjectorHelpers.InitializeClass((Il2CppClass*)jobsUtility);
		var typeClass = Il2CppClassPointerStore<Il2CppSystem.Type>.NativeClassPtr;
		var objectClass = Il2CppClassPointerStore<Il2CppSystem.Object>.NativeClassPtr;
		var intPtrClass = Il2CppClassPointerStore<nint>.NativeClassPtr;
		if (typeClass == 0 || objectClass == 0 || intPtrClass == 0)
			throw new NotSupportedException(
				"Native job registration argument or result identities are unavailable.");
		nint match = 0;
		nint iter = 0;
		while (true)
		{
			var method = IL2CPP.il2cpp_class_get_methods(jobsUtility, ref iter);
			if (method == 0) break;
			if (IL2CPP.il2cpp_method_get_name_(method) != "CreateJobReflectionData" ||
				IL2CPP.il2cpp_method_is_instance(method) ||
				IL2CPP.il2cpp_method_is_generic(method) ||
				IL2CPP.il2cpp_method_is_inflated(method) ||
				IL2CPP.il2cpp_method_get_param_count(method) != 5)
				continue;
			var result = IL2CPP.il2cpp_method_get_return_type(method);
			if (!IsExactType(result, intPtrClass)) continue;
			var exact = true;
			for (uint i = 0; i < 5; i++)
			{
				var parameter = IL2CPP.il2cpp_method_get_param(method, i);
				// Parameters 0 and 1 must be Type, and parameters 2 to 4 must be Object.
				var expected = i < 2 ? typeClass : objectClass;
				if (IsExactType(parameter, expected)) continue;
				exact = false;
				break;
			}
			if (!exact) continue;
			if (match != 0)
				throw new System.Reflection.AmbiguousMatchException(
					"Native job reflection registration is ambiguous.");
			var candidate = UnityVersionHandler.Wrap((Il2CppMethodInfo*)method);
			if (candidate is null || candidate.MethodPointer == 0 || candidate.InvokerMethod == 0)
				throw new MissingMethodException(
					"Native job reflection registration has no callable implementation.");
			match = method;
		}
		if (match == 0)
			throw new MissingMethodException(
				"The exact static five-argument native job reflection registration method is unavailable.");
		return match;
	}

	private static bool IsExactType(nint type, nint expectedClass)
	{
		return type != 0 && !IL2CPP.il2cpp_type_is_byref(type) &&
			IL2CPP.il2cpp_class_from_type(type) == expectedClass;
	}

	/// <summary>
	/// A runtime counts as started only when its native jobs are ready and it is still the
	/// process-wide Instance.
	/// </summary>
	private static void RequireStarted(Il2CppInteropRuntime current)
	{
		if (!current.NativeJobsReady || !ReferenceEquals(Il2CppInteropRuntime.Instance, current))
			throw new InvalidOperationException(
				"Native job registration requires the active, started IL2CPP runtime.");
	}
}
