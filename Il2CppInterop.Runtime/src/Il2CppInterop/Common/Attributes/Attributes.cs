// Imported by InjectorHelpers.cs and NativeTypeNameLookup.cs; nothing is used from it.
namespace Il2CppInterop.Common.Attributes;
