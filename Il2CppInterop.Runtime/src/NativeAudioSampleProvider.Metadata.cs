/*
 * Builds a scripting class for native audio sample providers and creates its instances. The
 * Metadata constructor derives AudioSampleProvider from System.Object and attaches fields that
 * alias the State block at StateOffset. It then sets the class's sizes and flags by hand and swaps
 * in a finalizer callback. CreateObject allocates objects of that class, fills their State, and
 * only then hands the pointer to the native side. If preparing the class fails, Metadata disposes
 * itself and rethrows.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.Runtime;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.Class;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.MethodInfo;

namespace Il2CppInterop.Runtime.Injection;

public static partial class NativeAudioSampleProvider
{
    /// <summary>
    /// A new scripting object for a native provider: its State is filled in, including the format
    /// the native provider reports, before the native side learns its scripting pointer.
    /// </summary>
    private static unsafe Il2CppSystem.Object CreateObject(Binding active, uint providerId, IntPtr ownerPointer, ushort trackIndex)
    {
        // The format is fetched before anything is allocated, so if this call throws, no object
        // has been created yet.
        active.GetFormat(providerId, out var channels, out var rate);
        var pointer = IL2CPP.il2cpp_object_new(active.Metadata.Class);
        if (pointer == IntPtr.Zero)
        {
            throw new OutOfMemoryException("The native audio provider object could not be allocated.");
        }

        var result = Il2CppObjectPool.Get<Il2CppSystem.Object>(pointer)!;
        // These stores are plain because the track index and format fields hold no managed
        // references; only Owner needs the write barrier below.
        var state = active.Metadata.GetState(pointer);
        state->TrackIndex = trackIndex;
        state->ChannelCount = channels;
        state->SampleRate = rate;
        // The owner is a managed reference inside the object, so the collector hears of it.
        IL2CPP.il2cpp_gc_wbarrier_set_field(pointer, (IntPtr)(&state->Owner), ownerPointer);
        // A release write: any thread that reads this Id with an acquire read also sees the track
        // index, format and owner stored before it.
        Volatile.Write(ref state->Id, providerId);
        // Done last, so native code can reach the object only once its State is complete.
        active.SetScriptingPtr(providerId, pointer);
        return result;
    }

    private sealed partial class Metadata
    {
        /// <summary>
        /// UnityEngine.Experimental.Audio.AudioSampleProvider over System.Object, with State at
        /// StateOffset and the owner typed as ownerClass. Its Finalize slot runs FinalizeNative,
        /// which detaches the native provider when the object is collected.
        /// </summary>
        internal unsafe Metadata(IntPtr ownerClass)
        {
            try
            {
                var parentPointer = Il2CppClassPointerStore<Il2CppSystem.Object>.NativeClassPtr;
                var image = IL2CPP.GetIl2CppImage("UnityEngine.AudioModule.dll");
                // Setup stops unless the parent class, the audio module image and the owner class
                // all resolve. The class edits below also assume the metadata 29 method layout, so
                // any other method handler is rejected.
                if (parentPointer == IntPtr.Zero || image == IntPtr.Zero || ownerClass == IntPtr.Zero ||
                    UnityVersionHandler.methodInfoStructHandler is not NativeMethodInfoStructHandler_29_1)
                {
                    throw new NotSupportedException("The native audio provider class cannot be prepared.");
                }

                // Object is initialised before its wrapper is read, so the finalizer slot search
                // runs on an initialised class.
                InjectorHelpers.InitializeClass((Il2CppClass*)parentPointer);
                var parent = UnityVersionHandler.Wrap((Il2CppClass*)parentPointer)!;
                var slot = FindFinalizerSlot(parent);
                InjectorHelpers.Setup();
                InjectorHelpers.EnablePreparedTypeHandleResolution();
                // The class and the fields attached below take this Metadata's Allocate and
                // String, so their memory comes from its allocator.
                var klass = ClassInjector.DeriveClass(parentPointer, "AudioSampleProvider", "UnityEngine.Experimental.Audio",
                    Il2CppClassAttributes.TYPE_ATTRIBUTE_PUBLIC | Il2CppClassAttributes.TYPE_ATTRIBUTE_BEFORE_FIELD_INIT,
                    Allocate, String);
                klass->image = (Il2CppImage*)image;
                const ushort Private = (ushort)FieldAttributes.Private;
                // These offsets must agree with State, which CreateObject writes through. m_Id is
                // a 4-byte uint at StateOffset, m_TrackIndex and m_ChannelCount take 2 bytes each
                // at +4 and +6, and m_SampleRate is at +8. m_Owner's offset comes from
                // Marshal.OffsetOf, so it follows State's layout.
                ClassInjector.AttachFields(klass,
                [
                    ("m_Id", Il2CppClassPointerStore<uint>.NativeClassPtr, StateOffset, Private),
                    ("m_TrackIndex", Il2CppClassPointerStore<ushort>.NativeClassPtr, StateOffset + 4, Private),
                    ("m_ChannelCount", Il2CppClassPointerStore<ushort>.NativeClassPtr, StateOffset + 6, Private),
                    ("m_SampleRate", Il2CppClassPointerStore<uint>.NativeClassPtr, StateOffset + 8, Private),
                    ("m_Owner", ownerClass, StateOffset + (int)Marshal.OffsetOf<State>(nameof(State.Owner)), Private),
                ], Allocate, String);
                // Instance and actual size are both the bytes before StateOffset plus State
                // itself, because no field lies beyond State.
                klass->instance_size = klass->actualSize = (uint)(StateOffset + sizeof(State));
                // The owner reference is traced conservatively: no GC descriptor describes it.
                klass->gc_desc = IntPtr.Zero;
                // Both flag bytes are assigned whole, so every flag not listed, such as enumtype
                // or is_generic, ends up cleared.
                klass->_bitfield0 = NativeClassStructHandler_29_1.Il2CppClass_29_1.Bitfield0.initialized_and_no_error |
                                    NativeClassStructHandler_29_1.Il2CppClass_29_1.Bitfield0.initialized |
                                    NativeClassStructHandler_29_1.Il2CppClass_29_1.Bitfield0.has_references;
                klass->_bitfield1 = NativeClassStructHandler_29_1.Il2CppClass_29_1.Bitfield1.size_inited |
                                    NativeClassStructHandler_29_1.Il2CppClass_29_1.Bitfield1.has_finalize |
                                    NativeClassStructHandler_29_1.Il2CppClass_29_1.Bitfield1.is_vtable_initialized;
                // The vtable begins at the first byte after the fixed class record.
                var vtable = (VirtualInvokeData*)(klass + 1);
                // Object's Finalize record is copied into new memory rather than edited in place,
                // so Object keeps its own finalizer and only this class's copy is retargeted.
                var finalize = (NativeMethodInfoStructHandler_29_1.Il2CppMethodInfo_29_1*)Allocate(
                    sizeof(NativeMethodInfoStructHandler_29_1.Il2CppMethodInfo_29_1));
                *finalize = *(NativeMethodInfoStructHandler_29_1.Il2CppMethodInfo_29_1*)vtable[slot].method;
                finalize->klass = (Il2CppClass*)klass;
                // The direct and virtual entry points both go to the finalizer callback, and
                // invoker_method goes to the invoker callback, so both direct and invoker-based
                // calls reach managed code.
                finalize->methodPointer = finalize->virtualMethodPointer = Marshal.GetFunctionPointerForDelegate(FinalizerCallback);
                finalize->invoker_method = Marshal.GetFunctionPointerForDelegate(FinalizerInvokerCallback);
                // Replaces the inherited Finalize entry in this class's vtable only, pairing the
                // new entry point with its own record.
                vtable[slot] = new VirtualInvokeData { methodPtr = finalize->methodPointer, method = (Il2CppMethodInfo*)finalize };
                // The token is kept in a field, and SetPreparedType registers the class under it
                // as a reference type.
                token = InjectorHelpers.CreateClassToken((IntPtr)klass);
                ClassInjector.SetPreparedType(klass, token, valueType: false);
                Class = (IntPtr)klass;
            }
            catch
            {
                // Disposes the partly built Metadata before rethrowing the original exception
                // unchanged.
                Dispose();
                throw;
            }
        }
    }
}
