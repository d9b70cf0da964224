using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.Startup;

namespace Il2CppInterop.Runtime.Injection;

/// <summary>
/// A managed detour of one native function, installed through the host's detour provider.
/// </summary>
public abstract class Hook<T> where T : Delegate
{
    private readonly object gate = new();
    private T? original;
    private T? detour;
    private IDetour? applied;

    public abstract string TargetMethodName { get; }

    /// <summary>The managed replacement; it stays referenced for as long as the hook is applied.</summary>
    public abstract T GetDetour();

    public abstract nint FindTargetMethod();

    /// <summary>Calls the code the hook replaced.</summary>
    public T Original => original ?? throw new InvalidOperationException($"{TargetMethodName} is not hooked.");

    /// <summary>Installs the hook; later calls do nothing once it is in place.</summary>
    public void ApplyHook()
    {
        lock (gate)
        {
            if (applied != null)
                return;
            nint target = FindTargetMethod();
            if (target == 0)
                throw new NotSupportedException($"{TargetMethodName} was not found.");
            var replacement = GetDetour();
            var hook = Il2CppInteropRuntime.Instance.DetourProvider.Create(target, replacement);
            try
            {
                hook.GenerateTrampoline<T>();
                // Original must work before Apply, since the first diverted call can follow at once.
                original = Marshal.GetDelegateForFunctionPointer<T>(hook.OriginalTrampoline);
                detour = replacement;
                hook.Apply();
            }
            catch
            {
                original = detour = null;
                hook.Dispose();
                throw;
            }
            applied = hook;
        }
    }
}
