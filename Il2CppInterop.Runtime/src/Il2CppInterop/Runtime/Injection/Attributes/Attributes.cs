// Imported by NativeAudioTypeMetadata.cs and NativeAudioTypeRegistration.cs; nothing is used from it.
namespace Il2CppInterop.Runtime.Injection.Attributes;
