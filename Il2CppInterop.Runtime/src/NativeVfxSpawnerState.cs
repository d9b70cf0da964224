/*
 * Builds and caches a checked binding for creating VFXSpawnerState objects through native code.
 * RuntimeCallLease holds a native job reference on the interop runtime and makes sure the calling
 * thread is attached to the IL2CPP domain for as long as the lease lives. GetBinding builds a
 * single Binding under a lock on first use. Its constructor stops unless the platform, version,
 * file hashes, internal-call addresses, class and field layout, method tokens and vtable entries
 * all match fixed expectations; it then asks a native export for an adapter and builds Method from
 * it. ValidateInstance later checks that a given wrapper and its native object are the exact
 * original type and still untouched.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Security.Cryptography;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.Runtime;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.Class;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.FieldInfo;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.MethodInfo;
using SystemConvert = System.Convert;


namespace Il2CppInterop.Runtime.Injection;

public static partial class NativeVfxSpawnerState
{
    /// <summary>
    /// Frame shared with native code: four pointer-sized slots, a status word and a 256-byte error
    /// buffer; MatchesFrame pins its exact offsets and size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential,Pack=8)] private unsafe struct CreateFrame
    {
        internal nint Create; internal nint Constructor; internal nint ConstructorMethod; internal nint Instance;
        internal uint Status; internal fixed byte Error[256];
    }
    /// <summary>
    /// Holds a native job reference from construction until Dispose, plus a thread attachment that
    /// is made only when the current thread had none.
    /// </summary>
    private readonly struct RuntimeCallLease:IDisposable
    {
        internal readonly Il2CppInterop.Runtime.Startup.Il2CppInteropRuntime Runtime;
        internal readonly nint Domain; private readonly nint thread;
        public RuntimeCallLease()
        {
            Runtime=Il2CppInterop.Runtime.Startup.Il2CppInteropRuntime.Instance;
            // The job reference is taken before any check; the catch releases it again, so a
            // failed constructor leaves the count unchanged.
            Domain=0; thread=0; Runtime.RetainNativeJob();
            try
            {
                Domain=IL2CPP.il2cpp_domain_get();
                if(Domain==0) throw new InvalidOperationException(
                    "No active IL2CPP domain is available.");
                // thread is assigned only on the attach path, so Dispose never detaches a thread
                // that was attached before the lease existed.
                if(IL2CPP.il2cpp_thread_current()==0&&
                    (thread=IL2CPP.il2cpp_thread_attach(Domain))==0)
                    throw new InvalidOperationException(
                        "Could not attach the VFX spawner caller to IL2CPP.");
            }
            catch { Runtime.ReleaseNativeJob(); throw; }
        }
        /// <summary>
        /// Detach comes first, and the finally releases the job reference even if detaching throws.
        /// </summary>
        public void Dispose() {try{if(thread!=0)IL2CPP.il2cpp_thread_detach(thread);}
            finally{Runtime.ReleaseNativeJob();}}
    }
    private sealed partial class Binding
    {
        internal readonly Il2CppInterop.Runtime.Startup.Il2CppInteropRuntime Runtime;
        internal readonly nint Domain, Create, Constructor, ConstructorMethod, Method;
        private readonly nint state,parent,pointer,boolean,result,release,finalizer,dispose,gameBase;
        /// <summary>
        /// Any mismatch throws, so GetBinding only ever caches a Binding whose checks all passed.
        /// </summary>
        internal unsafe Binding(Il2CppInterop.Runtime.Startup.Il2CppInteropRuntime runtime,nint domain)
        {
            Runtime=runtime;Domain=domain;
            // The fieldInfo handler check makes the raw 24_0 field cast in RequireField match the
            // live metadata, and MatchesFrame confirms the CreateFrame layout.
            if(!OperatingSystem.IsWindows()||RuntimeInformation.ProcessArchitecture!=Architecture.X64||
                runtime.UnityVersion!=new Version(2022,2,16)||
                !MatchesFrame()||
                UnityVersionHandler.classStructHandler is not NativeClassStructHandler_29_1||
                UnityVersionHandler.fieldInfoStructHandler is not NativeFieldInfoStructHandler_24_0||
                UnityVersionHandler.methodInfoStructHandler is not NativeMethodInfoStructHandler_29_1||
                UnityVersionHandler.ParameterInfoHasNamePosToken())
                throw new PlatformNotSupportedException(
                    "VFX spawner creation requires the matched Windows x64 Unity 2022.2.16 metadata-29 ABI.");
            using var process=Process.GetCurrentProcess();
            // SingleOrDefault throws InvalidOperationException if more than one loaded module has
            // this name.
            using var module=process.Modules.Cast<ProcessModule>()
                .SingleOrDefault(module=>string.Equals(module.ModuleName,"UnityPlayer.dll",StringComparison.OrdinalIgnoreCase));
            if(module==null||string.IsNullOrEmpty(module.FileName))
                throw new NotSupportedException("The loaded UnityPlayer has no file identity.");
            // Both files are hashed in full on every Binding construction; a mismatch in either
            // stops the constructor before any fixed offset into these images is relied on.
            RequireHash(module.FileName,"DD22770D205DF6125A8BE8F391DC8B55B2E7AE0B7BAABCFCCDDC3945A923EEB6");
            RequireHash(InjectorHelpers.Il2CppModule.FileName,
                "9BEED2673A205A07F9CB00A6911CA7B3372F74F98F8AA05D90A021423980AA9B");
            gameBase=InjectorHelpers.Il2CppModule.BaseAddress;
            Create=IL2CPP.il2cpp_resolve_icall(
                "UnityEngine.VFX.VFXSpawnerState::Internal_Create");
            nint destroy=IL2CPP.il2cpp_resolve_icall(
                "UnityEngine.VFX.VFXSpawnerState::Internal_Destroy");
            // Both internal calls must resolve to fixed offsets inside the player module, so the
            // create and destroy pair is checked together.
            if(Create!=module.BaseAddress+0x2EB930||destroy!=module.BaseAddress+0x2EB9F0)
                throw new NotSupportedException(
                    "VFX spawner creation and destruction differ from the inspected internal-call pair.");
            nint image=IL2CPP.GetIl2CppImage("UnityEngine.VFXModule.dll");
            state=IL2CPP.GetIl2CppClass("UnityEngine.VFXModule.dll",
                "UnityEngine.VFX","VFXSpawnerState");
            nint attribute=IL2CPP.GetIl2CppClass("UnityEngine.VFXModule.dll",
                "UnityEngine.VFX","VFXEventAttribute");
            // IsOriginalDefinition confirms that each class belongs to the VFX module image and is
            // not injected, so neither lookup can land on a substitute class.
            if(image==0||!IsOriginalDefinition(image,state)
                ||!IsOriginalDefinition(image,attribute))
                throw new NotSupportedException(
                    "The original native VFX spawner and event attribute definitions are unavailable.");
            parent=IL2CPP.il2cpp_class_from_name(IL2CPP.il2cpp_get_corlib(),
                "System","Object");
            nint interface_=IL2CPP.il2cpp_class_from_name(IL2CPP.il2cpp_get_corlib(),
                "System","IDisposable");
            // These class pointers are the expected types of m_Ptr and m_Owner and of the
            // constructor's two parameters; result is the Void class used as the return type of
            // every checked method.
            pointer=Il2CppClassPointerStore<nint>.NativeClassPtr;
            boolean=Il2CppClassPointerStore<bool>.NativeClassPtr;
            result=Il2CppClassPointerStore<Il2CppSystem.Void>.NativeClassPtr;
            if(parent==0||interface_==0||pointer==0||boolean==0||result==0)
                throw new NotSupportedException(
                    "The native VFX spawner signature types are unavailable.");
            InjectorHelpers.InitializeClass((Il2CppClass*)state);
            var layout=UnityVersionHandler.Wrap((Il2CppClass*)state);
            // Instance size 40 follows from the fields checked next: m_Ptr at 0x10 and
            // m_WrapEventAttribute at 0x20 are 8 bytes each, so the last one ends at 0x28 = 40.
            // The single IDisposable interface at vtable offset 4, with five slots in all, puts
            // Dispose in slot 4, which ValidateOwnershipMethods checks.
            if(layout.ValueType||layout.EnumType||layout.IsGeneric||
                IL2CPP.il2cpp_class_is_inflated(state)||
                IL2CPP.il2cpp_class_get_type_token(state)!=0x0200000BU||
                IL2CPP.il2cpp_class_get_parent(state)!=parent||
                layout.InstanceSize!=40||
                IL2CPP.il2cpp_class_instance_size(state)!=40||
                layout.FieldCount!=3||
                IL2CPP.il2cpp_class_get_flags(state)!=0x100109||
                layout.InterfaceCount!=1||
                layout.ImplementedInterfaces==null||
                *(nint*)layout.ImplementedInterfaces!=interface_||
                layout.InterfaceOffsetsCount!=1||
                layout.InterfaceOffsets==null||
                (nint)layout.InterfaceOffsets->interfaceType!=interface_||
                layout.InterfaceOffsets->offset!=4||
                layout.VtableCount!=5)
                throw new NotSupportedException(
                    "The native VFX spawner layout or IDisposable contract changed.");
            RequireField("m_Ptr",0x0400001EU,0x10,pointer);
            RequireField("m_Owner",0x0400001FU,0x18,boolean);
            RequireField("m_WrapEventAttribute",0x04000020U,0x20,attribute);
            ConstructorMethod=FindMethod(0x0600003BU);
            // The constructor's entry point is not taken from metadata but fixed relative to the
            // IL2CPP module base; RequireMethod then requires the metadata to point at that same
            // address.
            Constructor=gameBase+0x482B150;
            release=FindMethod(0x0600003FU);
            finalizer=FindMethod(0x06000040U);
            dispose=FindMethod(0x06000041U);
            // This runs only after all four method fields are set, because it reads each of them.
            ValidateOwnershipMethods();
            var entry=Marshal.GetDelegateForFunctionPointer<GetEntry>(
                NativeAnimationCall.GetNativeExport("Il2CppInterop_GetVfxSpawnerEntry"));
            // The export is queried with ABI 1 for entries 0 and 1; a zero from either means the
            // native adapter does not offer this ABI.
            nint payload=entry(1,0),callback=entry(1,1);
            if(payload==0||callback==0)
                throw new NotSupportedException(
                    "The native VFX spawner adapter ABI is unavailable.");
            Method=CreateMethod(payload,callback);
        }
        /// <summary>
        /// Returns the native object pointer only when the managed wrapper, its class pointer
        /// store, the native object's class and the object's three fields all match a fresh
        /// original VFXSpawnerState.
        /// </summary>
        internal unsafe nint ValidateInstance(Il2CppObjectBase value)
        {
            var type=value.GetType();
            if(type.FullName!="UnityEngine.VFX.VFXSpawnerState"||
                type.Assembly.GetName().Name!="UnityEngine.VFXModule"||
                type.IsGenericType||type.Assembly.IsDynamic||type.Assembly.IsCollectible||
                Il2CppClassPointerStore.GetNativeClassPointer(type)!=state)
                throw new ArgumentException(
                    "VFX spawner creation requires the exact generated VFXSpawnerState wrapper.",
                    nameof(value));
            // Reads CreatedTypeRedirect by reflection on the closed Il2CppClassPointerStore<T>; a
            // redirect to any other type rejects the call.
            var redirectField=typeof(Il2CppClassPointerStore<>)
                .MakeGenericType(type).GetField("CreatedTypeRedirect")!;
            if((Type?)redirectField.GetValue(null)is {} redirect&&redirect!=type)
                throw new NotSupportedException(
                    "VFX spawner creation cannot use a redirected wrapper.");
            nint instance=value.Pointer;
            // Checks the live object's class instead of relying on the wrapper's type, and rejects
            // the class if it is registered as injected.
            if(instance==0||IL2CPP.il2cpp_object_get_class(instance)!=state||RuntimeSpecificsStore.IsInjected(state))
                throw new ArgumentException(
                    "VFX spawner creation requires the exact original native class.",nameof(value));
            // The method and vtable checks run again for every instance, so a change made after
            // the binding was cached is still caught.
            ValidateOwnershipMethods();
            // Offsets 0x10, 0x18 and 0x20 are m_Ptr, m_Owner and m_WrapEventAttribute, as
            // confirmed by RequireField; each must still be zero, so an object that already has a
            // resource, an owner or an event attribute is rejected.
            if(*(nint*)((byte*)instance+0x10)!=0||
                ((byte*)instance)[0x18]!=0||*(nint*)((byte*)instance+0x20)!=0)
                throw new ArgumentException(
                    "VFX spawner creation requires a fresh object with no resource, owner or event attribute.",
                    nameof(value));
            return instance;
        }
        /// <summary>
        /// Checks the metadata of the four ownership methods, then that the class vtable still
        /// routes Finalize and Dispose to those metadata entries and to fixed native code.
        /// </summary>
        private unsafe void ValidateOwnershipMethods()
        {
            RequireMethod(ConstructorMethod,".ctor",
                0x0600003BU,Constructor,pointer,boolean);
            RequireMethod(release,"Release",
                0x0600003FU,gameBase+0x482B5A0,Array.Empty<nint>());
            var actual=RequireMethod(finalizer,"Finalize",
                0x06000040U,gameBase+0x482B660,Array.Empty<nint>());
            var overrideDispose=RequireMethod(dispose,"Dispose",
                0x06000041U,gameBase+0x482B6A0,Array.Empty<nint>());
            var type=UnityVersionHandler.Wrap((Il2CppClass*)state);
            var baseMethod=UnityVersionHandler.Wrap(
                (Il2CppMethodInfo*)IL2CPP.il2cpp_class_get_method_from_name(parent,"Finalize",0));
            // Finalize must be virtual and sit in the same slot as System.Object.Finalize, and the
            // vtable at that slot must hold both this MethodInfo and the fixed function. Dispose
            // must be in slot 4, the IDisposable offset checked in the constructor. Each slot is
            // compared with VtableCount before it is indexed.
            if(!type.HasFinalize||!type.IsVtableInitialized||type.VTable==0||
                (actual.Flags&Il2CppMethodFlags.METHOD_ATTRIBUTE_VIRTUAL)==0||
                baseMethod==null||actual.Slot!=baseMethod.Slot||
                actual.Slot>=type.VtableCount||
                (nint)((VirtualInvokeData*)type.VTable)[actual.Slot].method!=(nint)actual.MethodInfoPointer||
                ((VirtualInvokeData*)type.VTable)[actual.Slot].methodPtr!=gameBase+0x482B660||
                overrideDispose.Slot!=4||
                overrideDispose.Slot>=type.VtableCount||
                (nint)((VirtualInvokeData*)type.VTable)[overrideDispose.Slot].method!=(nint)overrideDispose.MethodInfoPointer||
                ((VirtualInvokeData*)type.VTable)[overrideDispose.Slot].methodPtr!=gameBase+0x482B6A0)
                throw new NotSupportedException(
                    "VFX spawner creation requires its original native finalizer and Dispose vtable entries.");
        }
        /// <summary>
        /// Scans every method of the class instead of stopping at the first match, so a duplicated
        /// token is reported rather than one copy being picked.
        /// </summary>
        private nint FindMethod(uint token)
        {
            nint iterator=0,result=0,method;
            while((method=IL2CPP.il2cpp_class_get_methods(state,ref iterator))!=0)
                if(IL2CPP.il2cpp_method_get_token(method)==token)
                {
                    if(result!=0) throw new NotSupportedException(
                        "The native VFX spawner has duplicate method tokens.");
                    result=method;
                }
            if(result==0) throw new NotSupportedException(
                "A required native VFX spawner method is unavailable.");
            return result;
        }
        private unsafe INativeMethodInfoStruct
            RequireMethod(nint address,string name,uint token,nint function,
                params nint[] parameters)
        {
            // The metadata must match on owner, token, name, both the direct and virtual function
            // pointers, a present invoker, a non-generic non-inflated shape, parameter count,
            // instance non-abstract non-pinvoke flags and a Void return.
            var info=UnityVersionHandler.Wrap((Il2CppMethodInfo*)address);
            if((nint)info.Class!=state||info.Token!=token||
                IL2CPP.il2cpp_method_get_name_(address)!=name||info.MethodPointer!=function||
                info.VirtualMethodPointer!=function||info.InvokerMethod==0||
                info.IsGeneric||info.IsInflated||info.ParametersCount!=parameters.Length||
                (info.Flags&(Il2CppMethodFlags.METHOD_ATTRIBUTE_STATIC|
                    Il2CppMethodFlags.METHOD_ATTRIBUTE_ABSTRACT|
                    Il2CppMethodFlags.METHOD_ATTRIBUTE_PINVOKE_IMPL))!=0||
                !IsType((nint)info.ReturnType,result))
                throw new NotSupportedException(
                    "The native VFX spawner "+name+
                    " method changed its owner, token, implementation or signature.");
            // Each parameter type is matched in order; the constructor check passes pointer and
            // boolean, so its first parameter must be nint and its second bool.
            for(int position=0;position<parameters.Length;position++)
                if(!IsType(IL2CPP.il2cpp_method_get_param(address,(uint)position),parameters[position]))
                    throw new NotSupportedException(
                        "The native VFX spawner "+name+" parameter types changed.");
            return info;
        }
        private unsafe void RequireField(string name,uint token,int offset,nint expected)
        {
            // This raw cast matches the live metadata only because the constructor proceeds solely
            // when fieldInfoStructHandler is the 24_0 handler.
            var field=(NativeFieldInfoStructHandler_24_0.Il2CppFieldInfo_24_0*)
                IL2CPP.il2cpp_class_get_field_from_name(state,name);
            // Field offsets here include the object header, which is why m_Ptr is expected at 0x10
            // and not at 0.
            if(field==null||(nint)field->parent!=state||field->token!=token||
                field->offset!=offset||
                (IL2CPP.il2cpp_field_get_flags((nint)field)&(int)FieldAttributes.Static)!=0||
                !IsType((nint)field->type,expected))
                throw new NotSupportedException(
                    "The native VFX spawner "+name+
                    " field changed its owner, token, offset or type.");
        }
        private static unsafe bool IsType(nint address,nint expected)
        {
            // A zero type or a zero expected class never matches, so a failed lookup fails the
            // caller's check instead of comparing two zeros.
            if(address==0||expected==0) return false;
            var type=UnityVersionHandler.Wrap((Il2CppTypeStruct*)address);
            var required=UnityVersionHandler.Wrap(
                (Il2CppTypeStruct*)IL2CPP.il2cpp_class_get_type(expected));
            // Both the type enum and the resolved class must agree, and byref or pinned forms of
            // the right class are rejected. For bool, the field type's enum must equal that of the
            // bool class type, and il2cpp_class_from_type must return the bool class.
            return required!=null&&!type.ByRef&&!type.Pinned&&
                type.Type==required.Type&&IL2CPP.il2cpp_class_from_type(address)==expected;
        }
        private static bool IsOriginalDefinition(nint image,nint type)
        {
            if(type==0||IL2CPP.il2cpp_class_get_image(type)!=image||RuntimeSpecificsStore.IsInjected(type))
                return false;
            // Linear scan of the image's class table; an image with no classes returns false.
            uint count=IL2CPP.il2cpp_image_get_class_count(image);
            for(uint position=0;position<count;position++)
                if(IL2CPP.il2cpp_image_get_class(image,position)==type) return true;
            return false;
        }
        private static void RequireHash(string path,string expected)
        {
            using var stream=File.OpenRead(path);using var sha=SHA256.Create();
            // Convert.ToHexString emits uppercase hex and != compares ordinally, so the expected
            // digest must be written in uppercase.
            if(SystemConvert.ToHexString(sha.ComputeHash(stream))!=expected)
                throw new NotSupportedException(
                    "The loaded native image does not match the inspected VFX spawner ownership contract.");
        }
        /// <summary>
        /// Sequential packing gives offsets 0, 8, 0x10 and 0x18 for the pointers, 0x20 for Status
        /// and 0x24 for Error; 0x24 + 256 = 0x124, rounded up to the 8-byte alignment, gives 0x128.
        /// </summary>
        private static unsafe bool MatchesFrame()
            =>sizeof(CreateFrame)==0x128&&Marshal.OffsetOf<CreateFrame>("Create")==0&&
                Marshal.OffsetOf<CreateFrame>("Constructor")==8&&
                Marshal.OffsetOf<CreateFrame>("ConstructorMethod")==0x10&&
                Marshal.OffsetOf<CreateFrame>("Instance")==0x18&&
                Marshal.OffsetOf<CreateFrame>("Status")==0x20&&
                Marshal.OffsetOf<CreateFrame>("Error")==0x24;
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate nint GetEntry(uint abi,uint entry);
    }
    /// <summary>
    /// Gate serializes creating and reusing the single cached binding.
    /// </summary>
    private static readonly object Gate=new();
    private static Binding? binding;
    private static unsafe Binding GetBinding(RuntimeCallLease lease)
    {
        lock(Gate)
        {
            // A cached binding is tied to the runtime instance and domain it was built with; a
            // later lease with either one changed throws instead of rebuilding.
            if(binding!=null&&(!ReferenceEquals(binding.Runtime,lease.Runtime)||
                binding.Domain!=lease.Domain))
                throw new NotSupportedException(
                    "VFX spawner bindings cannot survive runtime or domain replacement.");
            // If the Binding constructor throws, nothing is assigned, so the next call tries again
            // from scratch.
            return binding??=new Binding(lease.Runtime,lease.Domain);
        }
    }
}
