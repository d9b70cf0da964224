/*
 * Exposes Unity's main-window display query, main-window move and display-layout query to managed
 * callers by running native adapter bodies inside the IL2CPP runtime. Each public call first takes
 * a CallLease, which holds a native job and attaches the thread when needed. It then gets a lazily
 * built Binding, which checks the platform, Unity version, struct sizes, the player file's hash
 * and internal-call addresses before resolving exports and creating an invocable method. The call
 * fills a fixed-layout frame with function pointers and inputs, passes it through
 * il2cpp_runtime_invoke, and reads results and GC handles back from the same frame. Retained
 * handles are released in finally blocks, and layout results are written directly into a List<T>'s
 * private storage.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.Runtime;
using Il2CppInterop.Runtime.Startup;

namespace Il2CppInterop.Runtime.Injection;

/// <summary>Private UnityEngine.Screen bindings with stable Il2Cpp object identity.</summary>
public static partial class NativeScreenCalls
{
    /// <summary>
    /// Uppercase hex SHA-256 of the UnityPlayer.dll file on disk; Convert.ToHexString also yields
    /// uppercase, so the constructor can compare with plain string equality.
    /// </summary>
    private const string PlayerHash = "DD22770D205DF6125A8BE8F391DC8B55B2E7AE0B7BAABCFCCDDC3945A923EEB6";

    /// <summary>
    /// Computed once per T by the static initializer. T must be the non-generic
    /// UnityEngine.AsyncOperation from UnityEngine.CoreModule and have an IntPtr constructor;
    /// MoveMainWindow requires this before it wraps a returned object as T.
    /// </summary>
    private static class OperationContract<T> where T : Il2CppObjectBase
    {
        internal static readonly bool Matches = typeof(T).FullName == "UnityEngine.AsyncOperation"
            && typeof(T).Assembly.GetName().Name == "UnityEngine.CoreModule"
            && !typeof(T).IsGenericType
            && typeof(T).GetConstructor(new[] { typeof(IntPtr) }) != null;
    }

    private sealed partial class Binding
    {
        /// <summary>
        /// Runtime and Domain record what the binding was built against; GetBinding refuses to
        /// reuse it once either differs from the current lease.
        /// </summary>
        internal readonly Il2CppInteropRuntime Runtime;
        internal readonly IntPtr Domain;
        internal readonly IntPtr PlayerBase;
        /// <summary>
        /// Internal-call addresses that are checked against fixed offsets from PlayerBase and then
        /// placed in the frame's Call slot for the adapter to run.
        /// </summary>
        internal readonly IntPtr GetDisplay;
        internal readonly IntPtr MoveWindow;
        /// <summary>
        /// GameAssembly exports handed to native code through the frame, so the adapter can pin
        /// results in GC handles and build IL2CPP strings.
        /// </summary>
        internal readonly IntPtr CreateHandle;
        internal readonly IntPtr FreeHandle;
        internal readonly IntPtr NewString;
        /// <summary>
        /// Class pointers that Target uses to confirm the class of the object behind each returned
        /// handle.
        /// </summary>
        internal readonly IntPtr String;
        internal readonly IntPtr Operation;
        /// <summary>
        /// The invocable method built from the Screen class and the adapter's body and resolver;
        /// Invoke runs it for both screen calls.
        /// </summary>
        internal readonly IntPtr Method;

        /// <summary>
        /// Runs under Gate from GetBinding. Any failed check throws before binding is assigned, so
        /// a later call attempts the whole construction again.
        /// </summary>
        internal unsafe Binding(Il2CppInteropRuntime runtime, IntPtr domain)
        {
            Runtime = runtime;
            Domain = domain;
            // The size checks pin the managed layouts the adapter reads. For DisplayFields: 8 + 8
            // × 4 = 40. For ScreenFrame: four pointers (32), two 4-byte fields (40), DisplayFields
            // (80), X and Y (88), two handles (104) and Status (108), padded to 112 by Pack = 8.
            if (!OperatingSystem.IsWindows()
                || RuntimeInformation.ProcessArchitecture != Architecture.X64
                || runtime.UnityVersion != new Version(2022, 2, 16)
                || sizeof(DisplayFields) != 40
                || sizeof(ScreenFrame) != 112
                || !UnityVersionHandler.IsMetadataV29OrHigher
                || UnityVersionHandler.ParameterInfoHasNamePosToken())
            {
                throw new PlatformNotSupportedException("Screen calls require the matched Windows x64 Unity 2022.2.16 ABI.");
            }

            using Process process = Process.GetCurrentProcess();
            using ProcessModule player = process.Modules.Cast<ProcessModule>().SingleOrDefault(module =>
                string.Equals(module.ModuleName, "UnityPlayer.dll", StringComparison.OrdinalIgnoreCase));
            // SingleOrDefault yields null when no UnityPlayer.dll module is loaded, and throws if
            // more than one is.
            if (player is null || string.IsNullOrEmpty(player.FileName))
            {
                throw new NotSupportedException("The loaded UnityPlayer has no file identity.");
            }

            // Hashes the whole image file, so any byte difference from the expected player rejects
            // the binding.
            using (FileStream file = File.OpenRead(player.FileName))
            using (SHA256 sha = SHA256.Create())
            {
                if (Convert.ToHexString(sha.ComputeHash(file)) != PlayerHash)
                {
                    throw new NotSupportedException("UnityPlayer does not match the inspected Screen ABI.");
                }
            }

            PlayerBase = player.BaseAddress;
            GetDisplay = IL2CPP.il2cpp_resolve_icall("UnityEngine.Screen::GetMainWindowDisplayInfo_Injected");
            MoveWindow = IL2CPP.il2cpp_resolve_icall("UnityEngine.Screen::MoveMainWindowImpl_Injected");
            // Both resolved addresses must equal fixed offsets from the player's base address,
            // tying the internal calls to the hashed image.
            if (GetDisplay != player.BaseAddress + 0x801B0
                || MoveWindow != player.BaseAddress + 0x80270)
            {
                throw new NotSupportedException("The Screen internal calls do not match their inspected bindings.");
            }

            // Unlike the player module this one is not in a using statement; the finally block
            // below disposes it on every path.
            ProcessModule game = process.Modules.Cast<ProcessModule>().SingleOrDefault(module =>
                string.Equals(module.ModuleName, "GameAssembly.dll", StringComparison.OrdinalIgnoreCase));
            try
            {
                if (game is null)
                {
                    throw new NotSupportedException("GameAssembly is not loaded.");
                }

                // NativeLibrary.GetExport throws when an export is absent, so these three are
                // never left zero on success.
                CreateHandle = NativeLibrary.GetExport(game.BaseAddress, "il2cpp_gchandle_new");
                FreeHandle = NativeLibrary.GetExport(game.BaseAddress, "il2cpp_gchandle_free");
                NewString = NativeLibrary.GetExport(game.BaseAddress, "il2cpp_string_new_utf16");
                IntPtr screen = IL2CPP.GetIl2CppClass("UnityEngine.CoreModule.dll", "UnityEngine", "Screen");
                Operation = IL2CPP.GetIl2CppClass("UnityEngine.CoreModule.dll", "UnityEngine", "AsyncOperation");
                // The class pointer registered for managed string, used to check name handles
                // before converting them.
                String = Il2CppClassPointerStore<string>.NativeClassPtr;
                if (screen == IntPtr.Zero || Operation == IntPtr.Zero || String == IntPtr.Zero)
                {
                    throw new NotSupportedException("Native Screen call identities are unavailable.");
                }

                // Both classes are initialized before the value-type check and before the method
                // is created from Screen.
                InjectorHelpers.InitializeClass((Il2CppClass*)screen);
                InjectorHelpers.InitializeClass((Il2CppClass*)Operation);
                if (IL2CPP.il2cpp_class_is_valuetype(Operation))
                {
                    throw new NotSupportedException("Native AsyncOperation is not a reference type.");
                }

                // The entry function takes an ABI number (1 here) and an index; index 0 returns
                // the adapter body and index 1 its resolver, and either may come back zero.
                GetEntry entry = Marshal.GetDelegateForFunctionPointer<GetEntry>(NativeAnimationCall.GetNativeExport("Il2CppInterop_GetScreenEntry"));
                IntPtr body = entry(1, 0);
                IntPtr resolver = entry(1, 1);
                if (body == IntPtr.Zero || resolver == IntPtr.Zero)
                {
                    throw new NotSupportedException("The native Screen adapter ABI is unavailable.");
                }

                Method = CreateMethod(screen, body, resolver);
            }
            finally
            {
                game?.Dispose();
            }
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate IntPtr GetEntry(uint abi, uint entry);
    }

    /// <summary>
    /// Guards creation of both binding and layoutBinding, so each is built at most once.
    /// </summary>
    private static readonly object Gate = new();
    private static Binding? binding;

    /// <summary>
    /// Scopes one native call. The constructor retains a native job, reads the domain and attaches
    /// the thread if IL2CPP does not know it. If any step fails, the job is released before
    /// rethrowing. Dispose detaches only a thread this lease attached, then always releases the
    /// job.
    /// </summary>
    private readonly struct CallLease : IDisposable
    {
        internal readonly Il2CppInteropRuntime Runtime;
        internal readonly IntPtr Domain;
        private readonly IntPtr thread;

        public CallLease()
        {
            Runtime = Il2CppInteropRuntime.Instance;
            Domain = IntPtr.Zero;
            thread = IntPtr.Zero;
            Runtime.RetainNativeJob();
            try
            {
                Domain = IL2CPP.il2cpp_domain_get();
                if (Domain == IntPtr.Zero)
                {
                    throw new InvalidOperationException("No active IL2CPP domain is available.");
                }

                // Threads already attached leave thread zero, so Dispose never detaches a thread
                // that something else attached.
                if (IL2CPP.il2cpp_thread_current() == IntPtr.Zero)
                {
                    thread = IL2CPP.il2cpp_thread_attach(Domain);
                    if (thread == IntPtr.Zero)
                    {
                        throw new InvalidOperationException("Could not attach the Screen call thread.");
                    }
                }
            }
            catch
            {
                Runtime.ReleaseNativeJob();
                throw;
            }
        }

        public void Dispose()
        {
            try
            {
                if (thread != IntPtr.Zero)
                {
                    IL2CPP.il2cpp_thread_detach(thread);
                }
            }
            finally
            {
                Runtime.ReleaseNativeJob();
            }
        }
    }

    /// <summary>Gets the display that holds the main UnityEngine window.</summary>
    public static unsafe NativeScreenInfo GetMainWindowDisplayInfo(Func<Il2CppObjectBase, Exception> exceptionFactory)
    {
        // Takes the lease first so binding creation and the native call both run with an active
        // domain and an attached thread.
        ArgumentNullException.ThrowIfNull(exceptionFactory);
        using CallLease lease = new();
        Binding current = GetBinding(lease);
        // Mode stays 0 and no name is supplied; the adapter fills Display, NameHandle and Status.
        ScreenFrame frame = new() { Call = current.GetDisplay, CreateHandle = current.CreateHandle };
        try
        {
            Invoke(&frame, current, exceptionFactory);
            // A zero NameHandle yields a null Name. Otherwise Target checks that the handle
            // resolves to a string before conversion.
            string? name = frame.NameHandle == IntPtr.Zero
                ? null
                : IL2CPP.Il2CppStringToManaged(Target(frame.NameHandle, current.String));
            return new NativeScreenInfo
            {
                Handle = frame.Display.Handle,
                Width = frame.Display.Width,
                Height = frame.Display.Height,
                RefreshNumerator = frame.Display.RefreshNumerator,
                RefreshDenominator = frame.Display.RefreshDenominator,
                WorkX = frame.Display.WorkX,
                WorkY = frame.Display.WorkY,
                WorkWidth = frame.Display.WorkWidth,
                WorkHeight = frame.Display.WorkHeight,
                Name = name
            };
        }
        finally
        {
            // Frees any retained handle even when Invoke or the string conversion throws.
            Release(ref frame);
        }
    }

    /// <summary>Moves the main UnityEngine.Screen window.</summary>
    public static unsafe T MoveMainWindow<T>(
        NativeScreenInfo display,
        int x,
        int y,
        Func<Il2CppObjectBase, Exception> exceptionFactory)
        where T : Il2CppObjectBase
    {
        ArgumentNullException.ThrowIfNull(exceptionFactory);
        using CallLease lease = new();
        Binding current = GetBinding(lease);
        // Besides the static contract, the class pointer registered for T must equal the native
        // AsyncOperation class, and any created-type redirect must be T itself.
        if (!OperationContract<T>.Matches || Il2CppClassPointerStore<T>.NativeClassPtr != current.Operation
            || Il2CppClassPointerStore<T>.CreatedTypeRedirect is { } wrapperType && wrapperType != typeof(T))
        {
            throw new NotSupportedException("Screen moves require the matching generated UnityEngine.AsyncOperation identity.");
        }

        // Mode 1 selects the move path. The caller's display info is copied field by field into
        // the native layout.
        ScreenFrame frame = new()
        {
            Call = current.MoveWindow,
            CreateHandle = current.CreateHandle,
            NewString = current.NewString,
            Mode = 1,
            Display = new DisplayFields
            {
                Handle = display.Handle,
                Width = display.Width,
                Height = display.Height,
                RefreshNumerator = display.RefreshNumerator,
                RefreshDenominator = display.RefreshDenominator,
                WorkX = display.WorkX,
                WorkY = display.WorkY,
                WorkWidth = display.WorkWidth,
                WorkHeight = display.WorkHeight
            },
            X = x,
            Y = y
        };
        try
        {
            // fixed on a null string gives a null pointer, and NameLength becomes 0. A 5-character
            // name gives length 5. The pointer is valid only inside this block, which is why
            // Invoke runs here.
            fixed (char* name = display.Name)
            {
                frame.NameChars = name;
                frame.NameLength = display.Name?.Length ?? 0;
                Invoke(&frame, current, exceptionFactory);
            }

            // The adapter may succeed without producing an operation, and that case is returned as
            // null.
            if (frame.OperationHandle == IntPtr.Zero)
            {
                return null!;
            }

            // Target checks that the handle's object is of the native AsyncOperation class before
            // it is wrapped.
            IntPtr operation = Target(frame.OperationHandle, current.Operation);
            // The wrapper must point at the same native object, or the call throws instead of
            // returning a mismatched wrapper.
            T wrapper = Il2CppObjectPool.Get<T>(operation);
            if (wrapper is null || wrapper.Pointer != operation)
            {
                throw new InvalidOperationException("Could not retain the Screen operation wrapper.");
            }

            return wrapper;
        }
        finally
        {
            Release(ref frame);
        }
    }

    /// <summary>
    /// Shared by both screen calls. It runs the static method with the frame, turns any IL2CPP
    /// exception into the caller's exception, and requires Status 2 afterwards.
    /// </summary>
    private static unsafe void Invoke(ScreenFrame* frame, Binding current, Func<Il2CppObjectBase, Exception> exceptionFactory)
    {
        void** args = stackalloc void*[1];
        // Stores the address of the frame pointer, so the method's single argument is a pointer to
        // ScreenFrame*, matching how GetDisplayLayout passes its frame.
        args[0] = &frame;
        IntPtr exception = IntPtr.Zero;
        IL2CPP.il2cpp_runtime_invoke(current.Method, IntPtr.Zero, args, ref exception);
        if (exception != IntPtr.Zero)
        {
            // The raw exception is wrapped so the caller's factory can translate it. A null
            // factory result becomes an InvalidOperationException, and KeepAlive holds the wrapper
            // until the throw.
            Il2CppObjectBase exceptionObject = new(exception);
            try
            {
                throw exceptionFactory(exceptionObject) ?? new InvalidOperationException("The native Screen exception factory returned no exception.");
            }
            finally
            {
                GC.KeepAlive(exceptionObject);
            }
        }
        // Any status other than 2 is treated as failure, even when no managed exception was
        // raised.
        if (frame->Status != 2)
        {
            throw new InvalidOperationException("Could not retain the native Screen call data.");
        }
    }

    /// <summary>
    /// Resolves a GC handle and checks the target's class. For example, a handle to an
    /// AsyncOperation checked against the String class throws.
    /// </summary>
    private static IntPtr Target(IntPtr handle, IntPtr expectedClass)
    {
        IntPtr target = IL2CPP.il2cpp_gchandle_get_target(handle);
        if (target == IntPtr.Zero || IL2CPP.il2cpp_object_get_class(target) != expectedClass)
        {
            throw new InvalidOperationException("Unity returned an unexpected Screen object identity.");
        }

        return target;
    }

    /// <summary>
    /// Frees only handles that the adapter set, leaving zero slots alone, so it is safe to call
    /// after a partly completed call.
    /// </summary>
    private static void Release(ref ScreenFrame frame)
    {
        if (frame.NameHandle != IntPtr.Zero)
        {
            IL2CPP.il2cpp_gchandle_free(frame.NameHandle);
        }
        if (frame.OperationHandle != IntPtr.Zero)
        {
            IL2CPP.il2cpp_gchandle_free(frame.OperationHandle);
        }
    }

    /// <summary>
    /// Builds the binding once under Gate. After that, a lease from a different runtime instance or
    /// domain throws instead of reusing pointers bound to the old one.
    /// </summary>
    private static Binding GetBinding(CallLease lease)
    {
        lock (Gate)
        {
            if (binding is not null && (!ReferenceEquals(binding.Runtime, lease.Runtime) || binding.Domain != lease.Domain))
            {
                throw new NotSupportedException("Screen bindings cannot survive runtime or domain replacement.");
            }

            return binding ??= new Binding(lease.Runtime, lease.Domain);
        }
    }

    /// <summary>
    /// Holds the addresses and adapter entries for the display-layout query. It is built from an
    /// existing Binding so it shares PlayerBase and FreeHandle.
    /// </summary>
    private sealed class LayoutBinding
    {
        internal readonly IntPtr GetDisplays;
        internal readonly IntPtr Convert;
        internal readonly IntPtr FreeHandle;
        internal readonly IntPtr ManagerSlot;
        internal readonly ReleaseLayout Release;
        internal readonly IntPtr Method;

        /// <summary>
        /// The offset checks match the layout the adapter expects. LayoutEntry is 40 + 8 = 48
        /// bytes, and LayoutFrame has five pointers at 0–32, Entries at 40, Count at 48, Retained
        /// at 52 and Status at 56, padded to 64.
        /// </summary>
        internal unsafe LayoutBinding(Binding current)
        {
            if (sizeof(LayoutEntry) != 48
                || sizeof(LayoutFrame) != 64
                || Marshal.OffsetOf<LayoutEntry>("NameHandle").ToInt64() != 40
                || Marshal.OffsetOf<LayoutFrame>("ManagerSlot").ToInt64() != 32
                || Marshal.OffsetOf<LayoutFrame>("Entries").ToInt64() != 40
                || Marshal.OffsetOf<LayoutFrame>("Count").ToInt64() != 48
                || Marshal.OffsetOf<LayoutFrame>("Retained").ToInt64() != 52
                || Marshal.OffsetOf<LayoutFrame>("Status").ToInt64() != 56
                || IL2CPP.il2cpp_resolve_icall("UnityEngine.Screen::GetDisplayLayoutImpl") != current.PlayerBase + 0x80230)
            {
                throw new NotSupportedException("The display layout adapter does not match the inspected Screen ABI.");
            }

            // Fixed offsets within the hashed player image, passed to the adapter through the
            // frame.
            GetDisplays = current.PlayerBase + 0x1058660;
            Convert = current.PlayerBase + 0x4A77B0;
            ManagerSlot = current.PlayerBase + 0x1C834A0;
            GetEntry entry = Marshal.GetDelegateForFunctionPointer<GetEntry>(NativeAnimationCall.GetNativeExport(
                "Il2CppInterop_GetScreenLayoutEntry"));
            IntPtr body = entry(1, 0);
            IntPtr resolver = entry(1, 1);
            // Index 2 returns the release routine that frees whatever the adapter retained in the
            // frame.
            IntPtr release = entry(1, 2);
            if (body == IntPtr.Zero || resolver == IntPtr.Zero || release == IntPtr.Zero)
            {
                throw new NotSupportedException("The native Screen layout adapter ABI is unavailable.");
            }

            FreeHandle = current.FreeHandle;
            Release = Marshal.GetDelegateForFunctionPointer<ReleaseLayout>(release);
            IntPtr screen = IL2CPP.GetIl2CppClass("UnityEngine.CoreModule.dll", "UnityEngine", "Screen");
            if (screen == IntPtr.Zero)
            {
                throw new NotSupportedException("The native Screen identity is unavailable.");
            }

            Method = Binding.CreateMethod(screen, body, resolver);
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate IntPtr GetEntry(uint abi, uint entry);
    }

    /// <summary>
    /// Created lazily under Gate by GetDisplayLayout, and only after GetBinding has succeeded.
    /// </summary>
    private static LayoutBinding? layoutBinding;

    /// <summary>Refreshes a cached array-backed CLR list through Unity's display-layout query.</summary>
    public static unsafe void GetDisplayLayout<T>(
        List<T> list,
        Func<NativeScreenInfo, T> convert,
        Func<Il2CppObjectBase, Exception> exceptionFactory) where T : struct
    {
        if (list is null)
        {
            throw new ArgumentNullException();
        }
        ArgumentNullException.ThrowIfNull(convert);
        ArgumentNullException.ThrowIfNull(exceptionFactory);
        // The list's version is captured before any native work. Replace later rejects the write
        // if the list changed meanwhile, including changes made by the convert callback.
        int expectedVersion = LayoutList<T>.Version(list);
        using CallLease lease = new();
        Binding current = GetBinding(lease);
        LayoutBinding layout;
        lock (Gate)
        {
            // Gate is taken again here; a constructor failure leaves layoutBinding null so a later
            // call retries.
            layout = layoutBinding ??= new LayoutBinding(current);
        }
        LayoutFrame frame = new()
        {
            GetDisplays = layout.GetDisplays,
            Convert = layout.Convert,
            CreateHandle = current.CreateHandle,
            FreeHandle = layout.FreeHandle,
            ManagerSlot = layout.ManagerSlot
        };
        try
        {
            LayoutFrame* framePointer = &frame;
            void** args = stackalloc void*[1];
            // As in Invoke, the argument is the address of a frame pointer.
            args[0] = &framePointer;
            IntPtr exception = IntPtr.Zero;
            IL2CPP.il2cpp_runtime_invoke(layout.Method, IntPtr.Zero, args, ref exception);
            if (exception != IntPtr.Zero)
            {
                Il2CppObjectBase exceptionObject = new(exception);
                try
                {
                    throw exceptionFactory(exceptionObject) ?? new InvalidOperationException("The native Screen exception factory returned no exception.");
                }
                finally
                {
                    GC.KeepAlive(exceptionObject);
                }
            }

            // Every reported entry must have been retained. For example, Count 3 with Retained 2
            // throws, and a positive Count with a null Entries pointer throws.
            if (frame.Status != 2
                || frame.Count < 0
                || frame.Retained != frame.Count
                || (frame.Count != 0 && (nuint)frame.Entries == 0))
            {
                throw new InvalidOperationException("Could not capture the complete native display layout.");
            }

            // A zero count uses the shared empty array, which Replace turns into an empty list.
            T[] values = frame.Count == 0 ? Array.Empty<T>() : new T[frame.Count];
            for (int index = 0; index < values.Length; index++)
            {
                // Entries are read straight from native memory; name handles are checked as
                // strings and converted before release.
                LayoutEntry entry = frame.Entries[index];
                values[index] = convert(new NativeScreenInfo
                {
                    Handle = entry.Fields.Handle,
                    Width = entry.Fields.Width,
                    Height = entry.Fields.Height,
                    RefreshNumerator = entry.Fields.RefreshNumerator,
                    RefreshDenominator = entry.Fields.RefreshDenominator,
                    WorkX = entry.Fields.WorkX,
                    WorkY = entry.Fields.WorkY,
                    WorkWidth = entry.Fields.WorkWidth,
                    WorkHeight = entry.Fields.WorkHeight,
                    Name = entry.NameHandle == IntPtr.Zero
                        ? null
                        : IL2CPP.Il2CppStringToManaged(Target(entry.NameHandle, current.String))
                });
            }
            // The list is written only after every entry has converted without throwing.
            LayoutList<T>.Replace(list, values, expectedVersion);
        }
        finally
        {
            // The adapter's release routine runs even when validation or conversion throws, so
            // retained entries and handles are not left held.
            layout.Release(&frame);
        }
    }

    /// <summary>
    /// Reads and writes List&lt;T&gt;'s private _items, _size and _version through emitted by-ref
    /// accessors, replacing its contents without calling its public methods.
    /// </summary>
    private static class LayoutList<T> where T : struct
    {
        private static readonly FieldRef<T[]> Items = Bind<T[]>("_items");
        private static readonly FieldRef<int> Size = Bind<int>("_size");
        private static readonly FieldRef<int> Change = Bind<int>("_version");

        internal static int Version(List<T> list) => Change(list);

        /// <summary>
        /// Reuses the existing array when it is large enough. For example, with an 8-slot array,
        /// size 5 and 3 new values, slots 3–4 are cleared, size becomes 3 and the values are copied
        /// in. A 2-slot array with 4 values adopts the values array directly.
        /// </summary>
        internal static void Replace(List<T> list, T[] values, int expectedVersion)
        {
            ref T[]? items = ref Items(list);
            ref int size = ref Size(list);
            ref int version = ref Change(list);
            if (version != expectedVersion)
            {
                throw new InvalidOperationException("The display layout list changed during conversion.");
            }
            // Guards against list storage that does not satisfy 0 ≤ size ≤ items.Length.
            if (items is null || size < 0 || size > items.Length)
            {
                throw new InvalidOperationException("The display layout list has invalid storage.");
            }
            if (items.Length < values.Length)
            {
                items = values;
            }
            else if (size > values.Length)
            {
                Array.Clear(items, values.Length, size - values.Length);
            }
            size = values.Length;
            if (!ReferenceEquals(items, values))
            {
                values.AsSpan().CopyTo(items.AsSpan());
            }
            // Bumping the version makes enumerators already running over the list fail on their
            // next step, as List<T> normally does after a change.
            version++;
        }

        /// <summary>
        /// Requires an instance field declared on List&lt;T&gt; itself, not readonly, and of
        /// exactly TField. A failure throws while the static fields initialize, so it surfaces
        /// wrapped in a TypeInitializationException.
        /// </summary>
        private static FieldRef<TField> Bind<TField>(string name)
        {
            FieldInfo? field = typeof(List<T>).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
            if (field is null || field.DeclaringType != typeof(List<T>) || field.IsStatic || field.IsInitOnly
                || field.FieldType != typeof(TField))
            {
                throw new NotSupportedException("The CLR list does not expose the required display layout storage contract.");
            }

            // skipVisibility is true so the emitted ldflda can reach the private field. The method
            // returns the field's address as a ref.
            DynamicMethod accessor = new("ScreenLayout" + name, typeof(TField).MakeByRefType(), new[] { typeof(List<T>) }, typeof(NativeScreenCalls).Module, true);
            ILGenerator code = accessor.GetILGenerator();
            code.Emit(OpCodes.Ldarg_0);
            code.Emit(OpCodes.Ldflda, field);
            code.Emit(OpCodes.Ret);
            return (FieldRef<TField>)accessor.CreateDelegate(typeof(FieldRef<TField>));
        }

        private delegate ref TField FieldRef<TField>(List<T> list);
    }

    /// <summary>
    /// Nine fields in native order: an 8-byte handle followed by eight 4-byte values, 40 bytes in
    /// total.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    private struct DisplayFields
    {
        internal ulong Handle;
        internal int Width;
        internal int Height;
        internal uint RefreshNumerator;
        internal uint RefreshDenominator;
        internal int WorkX;
        internal int WorkY;
        internal int WorkWidth;
        internal int WorkHeight;
    }

    /// <summary>
    /// A display record followed by the GC handle of its name string, which may be zero.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    private struct LayoutEntry
    {
        internal DisplayFields Fields;
        internal IntPtr NameHandle;
    }

    /// <summary>
    /// Inputs occupy the first five pointer slots. The adapter writes Entries, Count, Retained and
    /// Status.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    private unsafe struct LayoutFrame
    {
        internal IntPtr GetDisplays;
        internal IntPtr Convert;
        internal IntPtr CreateHandle;
        internal IntPtr FreeHandle;
        internal IntPtr ManagerSlot;
        internal LayoutEntry* Entries;
        internal int Count;
        internal int Retained;
        internal uint Status;
    }

    /// <summary>
    /// Cdecl routine from adapter index 2 that frees the frame's retained data.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private unsafe delegate void ReleaseLayout(LayoutFrame* frame);

    /// <summary>
    /// Caller-supplied pointers and inputs come first; NameHandle, OperationHandle and Status are
    /// written by the adapter and read back after Invoke.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    private unsafe struct ScreenFrame
    {
        internal IntPtr Call;
        internal IntPtr CreateHandle;
        internal IntPtr NewString;
        internal char* NameChars;
        internal int NameLength;
        internal uint Mode;
        internal DisplayFields Display;
        internal int X;
        internal int Y;
        internal IntPtr NameHandle;
        internal IntPtr OperationHandle;
        internal uint Status;
    }
}
