// Imported by InjectorHelpers.cs and NativeCallbackAbi.cs; nothing is used from it.
namespace Il2CppInterop.Runtime.Attributes;
