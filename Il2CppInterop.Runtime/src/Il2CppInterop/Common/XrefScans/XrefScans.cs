// Imported by InjectorHelpers.cs and NativeJobInjector.cs; nothing is used from it.
namespace Il2CppInterop.Common.XrefScans;
