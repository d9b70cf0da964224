using System.Runtime.InteropServices;

namespace Il2CppInterop.Runtime.Runtime;

/// <summary>
/// A managed exception carrying an exception thrown inside IL2CPP; its message is IL2CPP's own
/// formatting of the native exception.
/// </summary>
public class Il2CppException : Exception
{
    private const int MessageSize = 4096;

    public Il2CppException(nint exception) : base(Format(exception))
    {
        NativeException = new Il2CppSystem.Exception(exception);
    }

    public Il2CppSystem.Exception NativeException { get; }

    public static void RaiseExceptionIfNecessary(nint returnedException)
    {
        if (returnedException != 0)
            throw new Il2CppException(returnedException);
    }

    private static unsafe string Format(nint exception)
    {
        byte* message = stackalloc byte[MessageSize];
        message[0] = 0;
        IL2CPP.il2cpp_format_exception(exception, message, MessageSize);
        return Marshal.PtrToStringUTF8((nint)message) ?? "IL2CPP exception";
    }
}
