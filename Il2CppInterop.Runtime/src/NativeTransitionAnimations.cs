/*
 * Hands out native VisualElement receivers for transition animations only when the process matches
 * one specific native build and the receiver's class chain consists of original UIElements
 * classes. Acquire checks thread attachment, runtime and domain identity, the wrapper type T and
 * the receiver's native class, then returns a Receiver that holds a native job on the runtime
 * until it is disposed. Binding is built lazily once: it checks the platform, the Unity version,
 * the method-info layout and a SHA-256 of the GameAssembly file, records every class in the
 * UIElements image, and resolves VisualElement and ITransitionAnimations. Receiver classes that
 * pass validation are cached under a lock.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Threading;
using Il2CppInterop.Common;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.Runtime;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.MethodInfo;
using Il2CppInterop.Runtime.Startup;

namespace Il2CppInterop.Runtime.Injection;

/// <summary>Stable native VisualElement transition helpers.</summary>
public static class NativeTransitionAnimations
{
    const string AssemblyName = "UnityEngine.UIElementsModule.dll";
    const string Namespace = "UnityEngine.UIElements";

    /// <summary>
    /// In its default thread-safe mode, Lazy caches an exception thrown by the Binding constructor
    /// and rethrows it on every access, so a failed platform check is never retried.
    /// </summary>
    static readonly Lazy<Binding> Shared = new(static () => new Binding());

    /// <summary>Acquires exact native receiver evidence and runtime ownership.</summary>
    public static Receiver<T> Acquire<T>(Il2CppObjectBase receiver) where T : Il2CppObjectBase
    {
        ArgumentNullException.ThrowIfNull(receiver);
        var runtime = Il2CppInteropRuntime.Instance;
        // The job is retained before any check, and the catch block releases it on every failure,
        // so only a returned Receiver owns it.
        runtime.RetainNativeJob();
        T typed = null!;
        try
        {
            nint domain = IL2CPP.il2cpp_domain_get();
            if (domain == IntPtr.Zero || IL2CPP.il2cpp_thread_current() == IntPtr.Zero)
                throw new InvalidOperationException("Transition animations require an attached native-domain thread.");
            Binding binding = Shared.Value;
            // Binding records the runtime instance and domain from its first construction; a later
            // runtime instance or another domain is rejected.
            if (!ReferenceEquals(binding.Runtime, runtime) || binding.Domain != domain)
                throw new InvalidOperationException("Transition animations cannot cross native runtimes or domains.");
            // T must be the non-generic VisualElement wrapper whose class pointer equals the
            // resolved native class, even when the receiver object itself is of a subclass.
            if (typeof(T).FullName != "UnityEngine.UIElements.VisualElement" || typeof(T).Assembly.GetName().Name != "UnityEngine.UIElementsModule" || typeof(T).IsGenericType || Il2CppClassPointerStore<T>.NativeClassPtr != binding.VisualElement)
                throw new ArgumentException("The transition receiver wrapper must have the exact native VisualElement identity.");
            // The object's runtime class may be a subclass; RequireReceiver checks its ancestry.
            binding.RequireReceiver(IL2CPP.il2cpp_object_get_class(receiver.Pointer));
            typed = receiver.Cast<T>();
            return new Receiver<T>(runtime, domain, receiver, typed);
        }
        catch
        {
            try { runtime.ReleaseNativeJob(); }
            finally { GC.KeepAlive(typed); GC.KeepAlive(receiver); }
            throw;
        }
    }

    /// <summary>One exact native VisualElement receiver and its shared execution ownership.</summary>
    public sealed class Receiver<T> : IDisposable where T : Il2CppObjectBase
    {
        readonly Il2CppInteropRuntime runtime;
        readonly nint domain;
        readonly Il2CppObjectBase receiver;
        readonly T value;
        /// <summary>
        /// Holds 0 while live and 1 once disposed, switched atomically by Dispose.
        /// </summary>
        int disposed;

        internal Receiver(Il2CppInteropRuntime runtime, nint domain, Il2CppObjectBase receiver, T value)
        { this.runtime = runtime; this.domain = domain; this.receiver = receiver; this.value = value; }

        /// <summary>Gets the exact native receiver interface.</summary>
        public T Value
        {
            get
            {
                if (Volatile.Read(ref disposed) != 0) throw new ObjectDisposedException(nameof(Receiver<T>));
                // Every read rechecks disposal, the same runtime instance, the same domain and an
                // attached thread.
                if (!ReferenceEquals(runtime, Il2CppInteropRuntime.Instance) || IL2CPP.il2cpp_domain_get() != domain || IL2CPP.il2cpp_thread_current() == IntPtr.Zero)
                    throw new InvalidOperationException("The transition receiver requires its original attached native domain.");
                return value;
            }
        }

        /// <summary>Releases the native execution ownership after no command owns this receiver.</summary>
        public void Dispose()
        {
            // Only the first Dispose call releases the job; later calls see 1 and return.
            if (Interlocked.Exchange(ref disposed, 1) != 0) return;
            try { runtime.ReleaseNativeJob(); }
            finally { GC.KeepAlive(value); GC.KeepAlive(receiver); }
        }
    }

    sealed class Binding
    {
        internal readonly nint VisualElement;
        readonly nint image;
        readonly nint transitions;
        /// <summary>
        /// Contains every class enumerated from the UIElements image at construction; later
        /// validation rejects any non-inflated class that is not in this set.
        /// </summary>
        readonly HashSet<nint> originalDefinitions = [];
        readonly HashSet<nint> validatedReceivers = [];
        readonly object gate = new();

        internal readonly Il2CppInteropRuntime Runtime = Il2CppInteropRuntime.Instance;
        internal readonly nint Domain = IL2CPP.il2cpp_domain_get();

        internal Binding()
        {
            if (!OperatingSystem.IsWindows() || System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture != System.Runtime.InteropServices.Architecture.X64 || Runtime.UnityVersion != new Version(2022, 2, 16) || Domain == IntPtr.Zero || UnityVersionHandler.methodInfoStructHandler is not NativeMethodInfoStructHandler_29_1)
                throw new PlatformNotSupportedException("Transition animations require the inspected Windows x64 metadata-29 ABI.");
            // The module file is hashed with SHA-256 and compared as uppercase hex against a fixed
            // digest; any other file is refused.
            using (var stream = File.OpenRead(InjectorHelpers.Il2CppModule.FileName))
                if (Convert.ToHexString(SHA256.HashData(stream)) != "9BEED2673A205A07F9CB00A6911CA7B3372F74F98F8AA05D90A021423980AA9B")
                    throw new NotSupportedException("Transition animations require the inspected GameAssembly image.");
            image = IL2CPP.GetIl2CppImage(AssemblyName);
            if (image == IntPtr.Zero) throw new NotSupportedException("The native UIElements image is unavailable.");
            uint count = IL2CPP.il2cpp_image_get_class_count(image);
            for (uint index = 0; index < count; index++)
            {
                nint candidate = IL2CPP.il2cpp_image_get_class(image, index);
                // Each index must yield a non-null, non-injected, non-inflated class of this
                // image, and a duplicate fails because HashSet.Add returns false.
                if (candidate == IntPtr.Zero || IL2CPP.il2cpp_class_get_image(candidate) != image || RuntimeSpecificsStore.IsInjected(candidate) || IL2CPP.il2cpp_class_is_inflated(candidate) || !originalDefinitions.Add(candidate))
                    throw new NotSupportedException("The native UIElements image has inconsistent original type definitions.");
            }
            VisualElement = IL2CPP.GetIl2CppClass(AssemblyName, Namespace, "VisualElement");
            transitions = IL2CPP.GetIl2CppClass(AssemblyName, "UnityEngine.UIElements.Experimental", "ITransitionAnimations");
            // VisualElement must be a non-generic class, not an interface or value type, that
            // lists ITransitionAnimations itself, and ITransitionAnimations must be a non-generic
            // interface.
            if (!originalDefinitions.Contains(VisualElement) || !originalDefinitions.Contains(transitions) || IL2CPP.il2cpp_class_is_valuetype(VisualElement) || IL2CPP.il2cpp_class_is_interface(VisualElement) || IL2CPP.il2cpp_class_is_generic(VisualElement) || !IL2CPP.il2cpp_class_is_interface(transitions)
                || IL2CPP.il2cpp_class_is_generic(transitions) || !DeclaresTransitions(VisualElement) || !IL2CPP.il2cpp_class_is_assignable_from(transitions, VisualElement))
                throw new NotSupportedException("The original VisualElement transition animation contract is unavailable.");
            // Pre-validating VisualElement lets RequireReceiver return at once for exact
            // VisualElement instances.
            validatedReceivers.Add(VisualElement);
        }

        internal void RequireReceiver(nint pointer)
        {
            lock (gate)
            {
            // A class is cached only after the full walk succeeds, so a failing class is walked
            // again on each call.
            if (validatedReceivers.Contains(pointer)) return;
            if (pointer == IntPtr.Zero || !IL2CPP.il2cpp_class_is_assignable_from(VisualElement, pointer) || !IL2CPP.il2cpp_class_is_assignable_from(transitions, pointer))
                throw new ArgumentException("The transition receiver must inherit the native VisualElement implementation.");
            var seen = new HashSet<nint>();
            // The walk runs from the receiver class up through its parents and stops before
            // VisualElement. For C : B : VisualElement it checks C and B. A zero parent or a
            // repeated class means the chain never reaches VisualElement.
            for (nint current = pointer; current != VisualElement; current = IL2CPP.il2cpp_class_get_parent(current))
            {
                if (current == IntPtr.Zero || !seen.Add(current)) throw new NotSupportedException("The native transition receiver has an invalid VisualElement ancestry.");
                RequireOriginalDefinition(current);
                // A subclass that lists ITransitionAnimations again among its own interfaces is
                // refused.
                if (DeclaresTransitions(current)) throw new NotSupportedException("The native transition receiver redeclares ITransitionAnimations.");
            }
            validatedReceivers.Add(pointer);
            }
        }

        void RequireOriginalDefinition(nint pointer)
        {
            if (IL2CPP.il2cpp_class_get_image(pointer) != image || RuntimeSpecificsStore.IsInjected(pointer) || IL2CPP.il2cpp_class_is_valuetype(pointer) || IL2CPP.il2cpp_class_is_interface(pointer))
                throw new NotSupportedException("Transition receivers must use original native UIElements classes.");
            // A non-inflated class must be one recorded at construction and must not be an open
            // generic definition.
            if (!IL2CPP.il2cpp_class_is_inflated(pointer))
            {
                if (!originalDefinitions.Contains(pointer) || IL2CPP.il2cpp_class_is_generic(pointer))
                    throw new NotSupportedException("The native transition receiver is not an original closed UIElements type.");
                return;
            }
            // An inflated class must be closed, and its generic type definition must be an
            // original, generic, non-inflated class of this image.
            Il2CppSystem.Type type = Il2CppType.TypeFromPointer(pointer);
            Il2CppSystem.Type? definition = null;
            try
            {
                if (type.ContainsGenericParameters) throw new NotSupportedException("A generic transition receiver must be closed.");
                definition = type.GetGenericTypeDefinition();
                nint definitionPointer = definition is null ? IntPtr.Zero : IL2CPP.il2cpp_class_from_system_type(definition.Pointer);
                if (!originalDefinitions.Contains(definitionPointer) || RuntimeSpecificsStore.IsInjected(definitionPointer) || IL2CPP.il2cpp_class_get_image(definitionPointer) != image || !IL2CPP.il2cpp_class_is_generic(definitionPointer) || IL2CPP.il2cpp_class_is_inflated(definitionPointer))
                    throw new NotSupportedException("The generic transition receiver does not resolve to an original UIElements definition.");
            }
            finally { GC.KeepAlive(definition); GC.KeepAlive(type); }
        }

        bool DeclaresTransitions(nint pointer)
        {
            nint cursor = IntPtr.Zero;
            // The cursor carries the iteration state between calls, and a zero result ends the
            // loop; only the interfaces reported for this class are compared.
            for (nint interfacePointer = IL2CPP.il2cpp_class_get_interfaces(pointer, ref cursor); interfacePointer != IntPtr.Zero; interfacePointer = IL2CPP.il2cpp_class_get_interfaces(pointer, ref cursor))
                if (interfacePointer == transitions) return true;
            return false;
        }
    }
}
