/*
 * Builds a native UnityEngine.WWW class in the owned image on top of CustomYieldInstruction.
 * RequireBase checks the base and returns it; CreateClass derives the class from it with one extra
 * vtable slot and an IDisposable interface; AttachFields and AttachMethods then fill that class
 * with four fields, 47 methods, 18 properties and two vtable entries. AttachMethods writes into
 * the shared arrays methods, bodyTypes, resultClasses and properties, and into the Methods
 * dispatch map, by method index. ValidateInterfaceMethod checks that a declared method matches
 * exact token, flags, arity and return type.
 */
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.Runtime;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.Class;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.MethodInfo;

namespace Il2CppInterop.Runtime.Injection;

internal sealed unsafe partial class NativeWwwMetadata
{
    /// <summary>
    /// Signature name of the response-header dictionary, used as the signatureClasses key for the
    /// _responseHeaders field, the get_responseHeaders result and the headers parameter of
    /// constructor 13.
    /// </summary>
    private const string Headers = "System.Collections.Generic.Dictionary`2<System.String,System.String>";

    /// <summary>
    /// CustomYieldInstruction, the base WWW derives from: a fieldless 16-byte class whose
    /// constructor InitializeBase runs and whose keepWaiting slot WWW overrides.
    /// </summary>
    private INativeClassStruct RequireBase()
    {
        var klass = RequireNativeClass(CoreModule, Namespace, "CustomYieldInstruction");
        // The base must have no fields, because AttachFields places the first WWW field at offset
        // 16, directly after the base.
        ValidateFieldlessLayout(klass);
        var constructor = RequireDeclaredMethod(klass, ".ctor", 0);
        var keepWaiting = RequireDeclaredMethod(klass, "get_keepWaiting", 0);
        // Confirms keepWaiting really occupies its own slot, since AttachMethods reuses this slot
        // for the WWW override.
        ValidateBaseSlot(klass, keepWaiting, keepWaiting.Slot);
        // Both fields are assigned only after every check above has passed, so a failed validation
        // leaves them untouched.
        nativeBase = klass.Pointer;
        baseConstructor = constructor.Pointer;
        return klass;
    }

    /// <summary>
    /// UnityEngine.WWW in the owned image: CustomYieldInstruction's vtable plus one slot for
    /// IDisposable.Dispose. It stays uninitialized until its fields, methods and attributes exist.
    /// </summary>
    private INativeClassStruct CreateClass(INativeClassStruct parent)
    {
        var disposable = RequireDisposable();
        // addedSlots: 1 reserves the vtable entry after the parent's entries, which AttachMethods
        // later fills with Dispose.
        var klass = ClassInjector.DeriveClass(parent.Pointer, "WWW", Namespace,
            Il2CppClassAttributes.TYPE_ATTRIBUTE_PUBLIC | Il2CppClassAttributes.TYPE_ATTRIBUTE_BEFORE_FIELD_INIT,
            Allocate, String, addedSlots: 1);
        klass->image = (Il2CppImage*)Image;
        // A one-element interface list whose only entry is IDisposable.
        klass->implementedInterfaces = (Il2CppClass**)Allocate(nint.Size);
        klass->implementedInterfaces[0] = disposable.ClassPointer;
        klass->interfaces_count = 1;
        // The parent's interface offset pairs are copied, and IDisposable is appended at offset
        // parent.VtableCount. For example, a parent with 2 pairs and 4 slots gives 3 pairs, with
        // IDisposable at offset 4, which is the slot AttachMethods assigns to Dispose.
        var offsets = (Il2CppInterfaceOffsetPair*)Allocate((parent.InterfaceOffsetsCount + 1) * sizeof(Il2CppInterfaceOffsetPair));
        for (int index = 0; index < parent.InterfaceOffsetsCount; index++) offsets[index] = parent.InterfaceOffsets[index];
        offsets[parent.InterfaceOffsetsCount] = new Il2CppInterfaceOffsetPair { interfaceType = disposable.ClassPointer, offset = parent.VtableCount };
        klass->interfaceOffsets = offsets;
        // Must equal the number of pairs written above: the parent's count plus the appended
        // IDisposable pair.
        klass->interface_offsets_count = (ushort)(parent.InterfaceOffsetsCount + 1);
        // Clears every flag bit set so far; AttachFields later ORs has_references back in rather
        // than assigning the bitfield.
        klass->_bitfield0 = 0;
        klass->_bitfield1 = 0;
        // The by-value type and the this-argument type both carry the same class token as their
        // data.
        classToken = InjectorHelpers.CreateClassToken((nint)klass);
        klass->byval_arg.data = klass->this_arg.data = (nint)classToken;
        return UnityVersionHandler.Wrap((Il2CppClass*)klass)!;
    }

    /// <summary>
    /// The four instance fields after the 16-byte base, in declaration order and aligned to their
    /// size. Their references are traced conservatively, as no GC descriptor describes them.
    /// </summary>
    private void AttachFields(INativeClassStruct klass)
    {
        // Reads the class through the 29.1 struct layout, which this method and AttachMethods both
        // assume.
        var raw = (NativeClassStructHandler_29_1.Il2CppClass_29_1*)klass.Pointer;
        const ushort privateField = (ushort)FieldAttributes.Private;
        // Each field is 8-byte aligned. The 4-byte threadPriority at 16 is followed by the first
        // reference at 24, leaving 4 bytes of padding.
        ClassInjector.AttachFields(raw,
        [
            ("<threadPriority>k__BackingField", signatureClasses["UnityEngine.ThreadPriority"], 16, privateField),
            ("_uwr", signatureClasses["UnityEngine.Networking.UnityWebRequest"], 24, privateField),
            ("_assetBundle", signatureClasses["UnityEngine.AssetBundle"], 32, privateField),
            ("_responseHeaders", signatureClasses[Headers], 40, privateField),
        ], Allocate, String);
        // 48 is the last field offset, 40, plus an 8-byte reference.
        raw->instance_size = raw->actualSize = 48;
        raw->gc_desc = nint.Zero;
        raw->_bitfield0 |= NativeClassStructHandler_29_1.Il2CppClass_29_1.Bitfield0.has_references;
    }

    /// <summary>
    /// The 47 source methods in token order, each served by the callback target of its shape and
    /// dispatched by its record to the bound body of that index, then the 18 properties, the
    /// keepWaiting override and Dispose's IDisposable slot.
    /// </summary>
    private void AttachMethods(INativeClassStruct klass)
    {
        // Loads the managed CoreModule assembly to find the proxy types for Hash128 and
        // CachedAssetBundle. These are passed as valueType for methods 6, 7, 8 and 14;
        // throwOnError makes a missing type fail here instead of later.
        var core = System.Reflection.Assembly.Load(new AssemblyName("UnityEngine.CoreModule"));
        hashProxyType = core.GetType("UnityEngine.Hash128", throwOnError: true);
        cachedBundleProxyType = core.GetType("UnityEngine.CachedAssetBundle", throwOnError: true);
        // Collects parameter names, and optional defaults, only for methods that take parameters.
        var names = new List<NativeMethodParameterReflection.Entry>(methods.Length);
        // Native array of method pointers indexed by method index; after the last Add it becomes
        // the class's methods table.
        var table = (Il2CppMethodInfo**)Allocate(methods.Length * nint.Size);
        const Il2CppMethodFlags publicMethod = Il2CppMethodFlags.METHOD_ATTRIBUTE_PUBLIC | Il2CppMethodFlags.METHOD_ATTRIBUTE_HIDE_BY_SIG;
        const Il2CppMethodFlags staticMethod = publicMethod | Il2CppMethodFlags.METHOD_ATTRIBUTE_STATIC;
        // Constructors carry both special-name bits; getters carry only SPECIAL_NAME.
        const Il2CppMethodFlags constructor = publicMethod | Il2CppMethodFlags.METHOD_ATTRIBUTE_SPECIAL_NAME | Il2CppMethodFlags.METHOD_ATTRIBUTE_RT_SPECIAL_NAME;
        const Il2CppMethodFlags getter = publicMethod | Il2CppMethodFlags.METHOD_ATTRIBUTE_SPECIAL_NAME;
        const Il2CppMethodFlags privateMethod = Il2CppMethodFlags.METHOD_ATTRIBUTE_PRIVATE | Il2CppMethodFlags.METHOD_ATTRIBUTE_HIDE_BY_SIG;
        // Private and FamANDAssem together are the metadata encoding of internal access.
        const Il2CppMethodFlags internalMethod = privateMethod | Il2CppMethodFlags.METHOD_ATTRIBUTE_FAM_AND_ASSEM;
        // Boxed zero of UInt32, used as the default value of the optional crc parameter of method
        // 8.
        var crcDefault = 0u;
        var noCrc = new Il2CppSystem.Object(IL2CPP.il2cpp_value_box(signatureClasses["System.UInt32"], (nint)(&crcDefault)));

        // Wraps the entry pair in a CallbackEntries value and passes it by ref to
        // CallbackTargetFor, together with the trampoline.
        CallbackTarget Target<TDelegate>(nint trampoline, (nint, nint) entries) where TDelegate : Delegate
        {
            var captured = new CallbackEntries { entries = entries };
            return CallbackTargetFor<TDelegate>(trampoline, ref captured);
        }
        // Looks up the source callback by the same token that Add assigns, 0x0600_0001 plus the
        // index. For example, index 4 gives 0x0600_0005. Methods without a value-type parameter
        // pass a null valueType.
        CallbackTarget Source<TDelegate>(int index, nint trampoline, Type? valueType = null) where TDelegate : Delegate =>
            Target<TDelegate>(trampoline, NativeWwwCallbacks.GetTarget(0x0600_0001 + index, valueType!));
        WwwParameter Value(string name, string type) => new(name, type);
        // Builds one native method and records it under its index in table, methods, bodyTypes,
        // resultClasses and the Methods dispatch map. Parameters with attributes use ParameterType
        // so that their attribute bits are kept.
        void Add(int index, string name, Il2CppMethodFlags flags, string result, CallbackTarget target, params WwwParameter[] parameters)
        {
            var types = Array.ConvertAll(parameters, parameter => parameter.Attributes == ParameterAttributes.None
                ? (nint)MethodSignature(parameter.Type)
                : ClassInjector.ParameterType(signatureClasses[parameter.Type], false, (ushort)parameter.Attributes, Allocate));
            var method = NativeCallbackExceptions.CreateTargetMethod(klass.ClassPointer, String(name), flags,
                (nint)MethodSignature(result), types, target.Entries, target.Trampoline, Allocate);
            // Index 0 gets 0x0600_0001 and index 46 gets 0x0600_002F, matching the tokens Source
            // uses.
            method->token = 0x0600_0001 + (uint)index;
            table[index] = (Il2CppMethodInfo*)method;
            methods[index] = (nint)method;
            bodyTypes[index] = target.BodyType;
            // Read only by bodies that return a reference, which must be of this class.
            resultClasses[index] = signatureClasses[result];
            // Maps the native method pointer to its dispatch record, so a call through that
            // pointer reaches the body bound to this index.
            Methods[(nint)method] = new Dispatch(this, index);
            // Defaults are attached only when some parameter has attributes, with noCrc at those
            // positions and null elsewhere. For method 8 this gives names url, cachedBundle, crc
            // and defaults null, null, noCrc.
            if (parameters.Length != 0)
                names.Add(new NativeMethodParameterReflection.Entry((nint)method, Array.ConvertAll(parameters, parameter => parameter.Name),
                    parameters.Any(parameter => parameter.Attributes != ParameterAttributes.None)
                        ? Array.ConvertAll(parameters, parameter => parameter.Attributes == ParameterAttributes.None ? null! : noCrc) : null));
        }

        // Shared targets for accessors and simple methods, each pairing a trampoline with entries
        // that suit its return or argument shape. A reference or a string uses the reference
        // factory, while an int or float uses a scalar target.
        var readReference = Target<Func<nint, Il2CppObjectBase?>>((nint)(delegate* unmanaged[Cdecl]<nint, nint, nint>)&ReadReference,
            NativeCallbackExceptions.GetReferenceFactoryTarget());
        var readString = Target<Func<nint, string>>((nint)(delegate* unmanaged[Cdecl]<nint, nint, nint>)&ReadString,
            NativeCallbackExceptions.GetReferenceFactoryTarget());
        var readInt32 = Target<Func<nint, int>>((nint)(delegate* unmanaged[Cdecl]<nint, nint, int>)&ReadInt32,
            NativeCallbackExceptions.GetScalarTarget(NativeCallbackExceptions.GetScalarKind(typeof(int))!.Value));
        var readBoolean = Target<Func<nint, bool>>((nint)(delegate* unmanaged[Cdecl]<nint, nint, byte>)&ReadBoolean,
            NativeCallbackExceptions.GetBooleanTarget());
        var readSingle = Target<Func<nint, float>>((nint)(delegate* unmanaged[Cdecl]<nint, nint, float>)&ReadSingle,
            NativeCallbackExceptions.GetScalarTarget(NativeCallbackExceptions.GetScalarKind(typeof(float))!.Value));
        var referenceAction = Target<Action<nint, nint>>((nint)(delegate* unmanaged[Cdecl]<nint, nint, nint, void>)&InvokeReferenceAction,
            NativeCallbackExceptions.GetReferenceArgumentTarget(false));
        var referencePair = Target<Action<nint, nint, nint>>((nint)(delegate* unmanaged[Cdecl]<nint, nint, nint, nint, void>)&InvokeReferencePairAction,
            NativeCallbackExceptions.GetScalarTarget(NativeCallbackExceptions.GetReferencePairKind(null, true, false)!.Value));
        var referenceTriple = Target<Action<nint, nint, nint, nint>>((nint)(delegate* unmanaged[Cdecl]<nint, nint, nint, nint, nint, void>)&InvokeReferenceTripleAction,
            NativeCallbackExceptions.GetScalarTarget(NativeCallbackExceptions.GetTripleKind(null!, null!, null!, false)!.Value));
        // Bare trampolines for Source methods, whose entries come from NativeWwwCallbacks instead
        // of the shared factories.
        var staticString = (nint)(delegate* unmanaged[Cdecl]<nint, nint, nint>)&InvokeStaticString;
        var staticStringPair = (nint)(delegate* unmanaged[Cdecl]<nint, nint, nint, nint>)&InvokeStaticStringPair;
        var booleanReference = (nint)(delegate* unmanaged[Cdecl]<nint, byte, nint, nint>)&InvokeBooleanReference;
        var url = Value("url", "System.String");

        // Indices 0 to 8 are the static members; each gets its own source callback because the
        // argument shapes differ.
        Add(0, "EscapeURL", staticMethod, "System.String", Source<Func<nint, string>>(0, staticString), Value("s", "System.String"));
        Add(1, "EscapeURL", staticMethod, "System.String", Source<Func<nint, nint, string>>(1, staticStringPair),
            Value("s", "System.String"), Value("e", "System.Text.Encoding"));
        Add(2, "UnEscapeURL", staticMethod, "System.String", Source<Func<nint, string>>(2, staticString), Value("s", "System.String"));
        Add(3, "UnEscapeURL", staticMethod, "System.String", Source<Func<nint, nint, string>>(3, staticStringPair),
            Value("s", "System.String"), Value("e", "System.Text.Encoding"));
        Add(4, "LoadFromCacheOrDownload", staticMethod, "UnityEngine.WWW", Source<Func<nint, int, Il2CppObjectBase?>>(4,
            (nint)(delegate* unmanaged[Cdecl]<nint, int, nint, nint>)&InvokeStaticVersion), url, Value("version", "System.Int32"));
        Add(5, "LoadFromCacheOrDownload", staticMethod, "UnityEngine.WWW", Source<Func<nint, int, uint, Il2CppObjectBase?>>(5,
            (nint)(delegate* unmanaged[Cdecl]<nint, int, uint, nint, nint>)&InvokeStaticVersionCrc), url,
            Value("version", "System.Int32"), Value("crc", "System.UInt32"));
        // Hash128 is passed to the trampoline by value as a Hash128Value, with the managed proxy
        // type as valueType.
        Add(6, "LoadFromCacheOrDownload", staticMethod, "UnityEngine.WWW", Source<Func<nint, nint, Il2CppObjectBase?>>(6,
            (nint)(delegate* unmanaged[Cdecl]<nint, Hash128Value, nint, nint>)&InvokeStaticHash, hashProxyType), url,
            Value("hash", "UnityEngine.Hash128"));
        Add(7, "LoadFromCacheOrDownload", staticMethod, "UnityEngine.WWW", Source<Func<nint, nint, uint, Il2CppObjectBase?>>(7,
            (nint)(delegate* unmanaged[Cdecl]<nint, Hash128Value, uint, nint, nint>)&InvokeStaticHashCrc, hashProxyType), url,
            Value("hash", "UnityEngine.Hash128"), Value("crc", "System.UInt32"));
        // The only parameter with attributes, which makes method 8 the only one with a default
        // value.
        Add(8, "LoadFromCacheOrDownload", staticMethod, "UnityEngine.WWW", Source<Func<nint, nint, uint, Il2CppObjectBase?>>(8,
            (nint)(delegate* unmanaged[Cdecl]<nint, nint, uint, nint, nint>)&InvokeStaticCachedBundle, cachedBundleProxyType), url,
            Value("cachedBundle", "UnityEngine.CachedAssetBundle"),
            new WwwParameter("crc", "System.UInt32", ParameterAttributes.Optional | ParameterAttributes.HasDefault));
        // Constructors 9 to 13 share targets by arity: referenceAction for one argument,
        // referencePair for two and referenceTriple for three.
        Add(9, ".ctor", constructor, "System.Void", referenceAction, url);
        Add(10, ".ctor", constructor, "System.Void", referencePair, url, Value("form", "UnityEngine.WWWForm"));
        Add(11, ".ctor", constructor, "System.Void", referencePair, url, Value("postData", "System.Byte[]"));
        Add(12, ".ctor", constructor, "System.Void", referenceTriple, url, Value("postData", "System.Byte[]"),
            Value("headers", "System.Collections.Hashtable"));
        Add(13, ".ctor", constructor, "System.Void", referenceTriple, url, Value("postData", "System.Byte[]"), Value("headers", Headers));
        // The internal constructor needs its own source callback because it takes a Hash128 by
        // value and a UInt32.
        Add(14, ".ctor", internalMethod | Il2CppMethodFlags.METHOD_ATTRIBUTE_SPECIAL_NAME | Il2CppMethodFlags.METHOD_ATTRIBUTE_RT_SPECIAL_NAME,
            "System.Void", Source<Action<nint, nint, nint, nint, uint>>(14,
                (nint)(delegate* unmanaged[Cdecl]<nint, nint, nint, Hash128Value, uint, nint, void>)&InvokeHashConstructor, hashProxyType),
            url, Value("name", "System.String"), Value("hash", "UnityEngine.Hash128"), Value("crc", "System.UInt32"));
        // Getters 15 to 26 reuse the read target that matches their result kind; every reference
        // result shares readReference.
        Add(15, "get_assetBundle", getter, "UnityEngine.AssetBundle", readReference);
        Add(16, "get_audioClip", getter, "UnityEngine.AudioClip", readReference);
        Add(17, "get_bytes", getter, "System.Byte[]", readReference);
        Add(18, "get_movie", getter, "UnityEngine.MovieTexture", readReference);
        Add(19, "get_size", getter, "System.Int32", readInt32);
        Add(20, "get_bytesDownloaded", getter, "System.Int32", readInt32);
        Add(21, "get_error", getter, "System.String", readString);
        Add(22, "get_isDone", getter, "System.Boolean", readBoolean);
        Add(23, "get_progress", getter, "System.Single", readSingle);
        Add(24, "get_responseHeaders", getter, Headers, readReference);
        Add(25, "get_data", getter, "System.String", readString);
        Add(26, "get_text", getter, "System.String", readString);
        Add(27, "CreateTextureFromDownloadedData", privateMethod, "UnityEngine.Texture2D",
            Source<Func<nint, byte, Il2CppObjectBase?>>(27, booleanReference), Value("markNonReadable", "System.Boolean"));
        Add(28, "get_texture", getter, "UnityEngine.Texture2D", readReference);
        Add(29, "get_textureNonReadable", getter, "UnityEngine.Texture2D", readReference);
        Add(30, "LoadImageIntoTexture", publicMethod, "System.Void", referenceAction, Value("texture", "UnityEngine.Texture2D"));
        Add(31, "get_threadPriority", getter, "UnityEngine.ThreadPriority", readInt32);
        // The setter uses the getter flags, which are the public, hide-by-sig, special-name bits
        // it also needs; its int argument goes through a scalar-argument target.
        Add(32, "set_threadPriority", getter, "System.Void", Target<Action<nint, int>>((nint)(delegate* unmanaged[Cdecl]<nint, int, nint, void>)&WriteInt32,
            NativeCallbackExceptions.GetScalarTarget(NativeCallbackExceptions.GetScalarArgumentKind(typeof(int), false)!.Value)),
            Value("value", "UnityEngine.ThreadPriority"));
        Add(33, "get_uploadProgress", getter, "System.Single", readSingle);
        Add(34, "get_url", getter, "System.String", readString);
        // VIRTUAL lets this method take over the base's keepWaiting slot later in this method.
        Add(35, "get_keepWaiting", getter | Il2CppMethodFlags.METHOD_ATTRIBUTE_VIRTUAL, "System.Boolean", readBoolean);
        // Final, virtual and a new slot: the implementation of IDisposable.Dispose.
        Add(36, "Dispose", publicMethod | Il2CppMethodFlags.METHOD_ATTRIBUTE_VIRTUAL | Il2CppMethodFlags.METHOD_ATTRIBUTE_NEW_SLOT |
            (Il2CppMethodFlags)0x0020, "System.Void", Target<Action<nint>>((nint)(delegate* unmanaged[Cdecl]<nint, nint, void>)&InvokeAction,
            NativeCallbackExceptions.GetDirectTarget(0)));
        // Internal method with three booleans and an int, each passed to the trampoline as its own
        // argument.
        Add(37, "GetAudioClipInternal", internalMethod, "UnityEngine.Object", Source<Func<nint, byte, byte, byte, int, Il2CppObjectBase?>>(37,
                (nint)(delegate* unmanaged[Cdecl]<nint, byte, byte, byte, int, nint, nint>)&InvokeAudioClipInternal),
            Value("threeD", "System.Boolean"), Value("stream", "System.Boolean"), Value("compressed", "System.Boolean"),
            Value("audioType", "UnityEngine.AudioType"));
        // Parameterless overloads reuse readReference like the getters do.
        Add(38, "GetAudioClip", publicMethod, "UnityEngine.AudioClip", readReference);
        Add(39, "GetAudioClip", publicMethod, "UnityEngine.AudioClip", Source<Func<nint, byte, Il2CppObjectBase?>>(39, booleanReference),
            Value("threeD", "System.Boolean"));
        Add(40, "GetAudioClip", publicMethod, "UnityEngine.AudioClip", Source<Func<nint, byte, byte, Il2CppObjectBase?>>(40,
                (nint)(delegate* unmanaged[Cdecl]<nint, byte, byte, nint, nint>)&InvokeBooleanPairReference),
            Value("threeD", "System.Boolean"), Value("stream", "System.Boolean"));
        Add(41, "GetAudioClip", publicMethod, "UnityEngine.AudioClip", Source<Func<nint, byte, byte, int, Il2CppObjectBase?>>(41,
                (nint)(delegate* unmanaged[Cdecl]<nint, byte, byte, int, nint, nint>)&InvokeBooleanPairInt32Reference),
            Value("threeD", "System.Boolean"), Value("stream", "System.Boolean"), Value("audioType", "UnityEngine.AudioType"));
        Add(42, "GetAudioClipCompressed", publicMethod, "UnityEngine.AudioClip", readReference);
        Add(43, "GetAudioClipCompressed", publicMethod, "UnityEngine.AudioClip", Source<Func<nint, byte, Il2CppObjectBase?>>(43, booleanReference),
            Value("threeD", "System.Boolean"));
        Add(44, "GetAudioClipCompressed", publicMethod, "UnityEngine.AudioClip", Source<Func<nint, byte, int, Il2CppObjectBase?>>(44,
                (nint)(delegate* unmanaged[Cdecl]<nint, byte, int, nint, nint>)&InvokeBooleanInt32Reference),
            Value("threeD", "System.Boolean"), Value("audioType", "UnityEngine.AudioType"));
        Add(45, "GetMovieTexture", publicMethod, "UnityEngine.MovieTexture", readReference);
        Add(46, "WaitUntilDoneIfPossible", privateMethod, "System.Boolean", readBoolean);
        // Keeps the boxed default reachable until every Add has stored it in names.
        GC.KeepAlive(noCrc);

        var raw = (NativeClassStructHandler_29_1.Il2CppClass_29_1*)klass.Pointer;
        // The table holds exactly methods.Length entries, so method_count and methods stay
        // consistent.
        raw->methods = table;
        raw->method_count = (ushort)methods.Length;
        // Each property names its getter, and threadPriority its setter too.
        var accessors = new (string Name, int Get, int Set)[]
        {
            ("assetBundle", 15, -1), ("audioClip", 16, -1), ("bytes", 17, -1), ("movie", 18, -1), ("size", 19, -1),
            ("bytesDownloaded", 20, -1), ("error", 21, -1), ("isDone", 22, -1), ("progress", 23, -1),
            ("responseHeaders", 24, -1), ("data", 25, -1), ("text", 26, -1), ("texture", 28, -1),
            ("textureNonReadable", 29, -1), ("threadPriority", 31, 32), ("uploadProgress", 33, -1), ("url", 34, -1),
            ("keepWaiting", 35, -1),
        };
        // A property without a setter (Set -1) is passed 0. The records come back contiguous, so
        // each property pointer is records + index.
        var records = ClassInjector.AttachProperties(raw, Array.ConvertAll(accessors, accessor => (accessor.Name,
            (nint)table[accessor.Get], accessor.Set < 0 ? 0 : (nint)table[accessor.Set])), Allocate, String);
        for (int index = 0; index < accessors.Length; index++) properties[index] = (nint)(records + index);

        // keepWaiting replaces the base's slot; Dispose fills the slot after the base's vtable.
        var parent = UnityVersionHandler.Wrap(klass.Parent)!;
        var vtable = (VirtualInvokeData*)klass.VTable;
        var keepWaiting = (NativeMethodInfoStructHandler_29_1.Il2CppMethodInfo_29_1*)table[35];
        var dispose = (NativeMethodInfoStructHandler_29_1.Il2CppMethodInfo_29_1*)table[36];
        // Reusing the parent's slot number makes keepWaiting an override instead of a new slot.
        keepWaiting->slot = RequireDeclaredMethod(parent, "get_keepWaiting", 0).Slot;
        // Matches the IDisposable offset that CreateClass appended, so Dispose is the interface's
        // entry.
        dispose->slot = (ushort)parent.VtableCount;
        foreach (var method in new[] { keepWaiting, dispose })
            vtable[method->slot] = new VirtualInvokeData { methodPtr = method->virtualMethodPointer, method = (Il2CppMethodInfo*)method };
        // Built only after every Add has run, so it covers every method that has parameters.
        parameterReflection = new NativeMethodParameterReflection(names);
    }

    /// <summary>
    /// An interface method with exactly this token, flags, parameter count and return type.
    /// </summary>
    private void ValidateInterfaceMethod(INativeClassStruct klass, string name, uint token, ushort flags, int parameters,
        string returnType, Il2CppTypeEnum returnKind)
    {
        // Generic or inflated methods are rejected, and the flags are compared as the raw ushort.
        var method = RequireDeclaredMethod(klass, name, parameters);
        if (method.Token != token || (ushort)method.Flags != flags || method.IsGeneric || method.IsInflated ||
            !IsType(method.ReturnType, signatureClasses[returnType], returnKind))
            throw new NotSupportedException("WWW requires the exact native interface method: " + name);
    }
}
