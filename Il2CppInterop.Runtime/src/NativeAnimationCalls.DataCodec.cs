using System;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime.Injection;

public static partial class NativeAnimationCalls {
    private sealed partial class DataCodec<T, TNative> {
        /// <summary>
        /// The payload is copied out of job memory into the frame first, so a failed projection
        /// reads nothing more from native storage.
        /// </summary>
        public unsafe T Read(Binding current, nint handleAddress, Func<Il2CppObjectBase, Exception> exceptionFactory) {
            var frame = new DataFrame<T, TNative> {
                Native = Unsafe.ReadUnaligned<TNative>((void*)GetDataAddress(current, handleAddress, exceptionFactory)),
            };
            if (typeof(T) == typeof(TNative)) return Unsafe.As<TNative, T>(ref frame.Native);
            NativeJobPayloadBinding<T, TNative>.Decode(in frame.Native, out frame.Value);
            return frame.Value;
        }

        /// <summary>
        /// The value is projected in full before the payload address is asked for, so a projection
        /// that throws leaves job memory as it was.
        /// </summary>
        private unsafe void Write(Binding current, nint handleAddress, in T value, Func<Il2CppObjectBase, Exception> exceptionFactory) {
            var frame = new DataFrame<T, TNative> { Value = value };
            if (typeof(T) == typeof(TNative)) frame.Native = Unsafe.As<T, TNative>(ref frame.Value);
            else NativeJobPayloadBinding<T, TNative>.Encode(in frame.Value, out frame.Native);
            Unsafe.WriteUnaligned((void*)GetDataAddress(current, handleAddress, exceptionFactory), frame.Native);
        }
    }
}
